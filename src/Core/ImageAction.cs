/*
 * Drives a page for browsing and deleting images in the current style's upload folder.
 * Initialize_Page picks an action from the posted ID_Action field: list a child or parent
 * directory, delete a file, or, when no action is posted, build the first page from the style's
 * settings. Every listing page is a form whose hidden fields carry the listed directory, the root
 * directory, the extension list and the content path into the next post; ID_Action and
 * ID_DeleteFilePath are left empty for client script to fill. Init_ImageList writes script calling
 * parent.Images.Add for each entry. Both it and DeleteFile stay within the physical upload
 * directory computed by GetUploadDirectory.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Text;
using System.Xml;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	public class ImageAction
	{
		
		public static void Initialize_Page()
		{
			HttpContext context = Helper.Context;
			// The action is trimmed and compared case-sensitively; a missing or unrecognized value
			// falls through to the initial page.
			if ( context.Request.Form["ID_Action"] != null && context.Request.Form["ID_Action"].Trim().Equals("GetDirectoryChild") )
				GetDirectoryChildImageList();
			else if ( context.Request.Form["ID_Action"] != null && context.Request.Form["ID_Action"].Trim().Equals("GetDirectoryParent") )
				GetDirectoryParentImageList();
			else if ( context.Request.Form["ID_Action"] != null && context.Request.Form["ID_Action"].Trim().Equals("DeleteFile")  )
				DeleteFile();
			else
				Init_BasicInfo();
		}

		private static void DeleteFile()
		{
			HttpContext context = Helper.Context;
			if ( context.Request.Form["ID_DeleteFilePath"] != null) 
			{
				FileInfo fi = new FileInfo(context.Server.MapPath(context.Request.Form["ID_DeleteFilePath"]));
				// The posted path is mapped to a physical file and removed only when it exists and
				// its full path begins with the upload directory. No response body is written.
				if ( fi.Exists && fi.FullName.StartsWith(GetUploadDirectory()) )
					fi.Delete();
			}
		}

		/// <summary>
		/// Parent and child navigation build the same page. Either way the client posts the target
		/// directory in ID_Directory, taking the parent path from the 'Up One Level' entry.
		/// </summary>
		private static void GetDirectoryParentImageList()
		{
			HttpContext context = Helper.Context;
			if ( context.Request.Form["ID_Directory"] == null)
				return;
			StringBuilder sb = new StringBuilder();
			string filePath = context.Request.Form["ID_Directory"];
			string imgExtList = context.Request.Form["ID_ImgExtList"];
			string currPath = context.Request.Form["ID_CurrDirectory"];
			string trulyPath = context.Request.Form["ID_ContentPath"];

			// deletePath is the part of filePath after currPath's root path, prefixed by the
			// content path. If RelativePath2RootPath(currPath) returns "/upload/3/", filePath is
			// "/upload/3/a/" and ID_ContentPath is "/content", the remainder "a/" gives
			// "/content/a/". Init_ImageList uses this as the base of each file's content address.
			string deletePath = filePath.Substring(filePath.IndexOf(Helper.RelativePath2RootPath(currPath)) + Helper.RelativePath2RootPath(currPath).Length);
			if ( trulyPath.EndsWith("/") )
				deletePath = trulyPath + deletePath;
			else
				deletePath = trulyPath + "/" + deletePath;

			sb.Append("<HTML><HEAD><TITLE>图片操作</TITLE></head><body><form id=\"myform\" name=\"myform\" method=\"post\">");
			sb.Append(Init_ImageList(currPath, filePath, imgExtList, deletePath));
			// Posted values are HTML-encoded when echoed back into the hidden fields.
			sb.Append("<input type=\"hidden\" id=\"ID_Directory\" name=\"ID_Directory\" value=\"" + HttpUtility.HtmlEncode(filePath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_CurrDirectory\" name=\"ID_CurrDirectory\" value=\"" + HttpUtility.HtmlEncode(currPath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_Action\" name=\"ID_Action\" value=\"\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ImgExtList\" name=\"ID_ImgExtList\" value=\"" + HttpUtility.HtmlEncode(imgExtList) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ContentPath\" name=\"ID_ContentPath\" value=\"" + HttpUtility.HtmlEncode(trulyPath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_DeleteFilePath\" name=\"ID_DeleteFilePath\" value=\"\" />");
			sb.Append("</form></body></html>");
			context.Response.Write(sb.ToString());
		}

		private static void GetDirectoryChildImageList()
		{
			HttpContext context = Helper.Context;
			if ( context.Request.Form["ID_Directory"] == null)
				return;
			StringBuilder sb = new StringBuilder();
			string filePath = context.Request.Form["ID_Directory"];
			string imgExtList = context.Request.Form["ID_ImgExtList"];
			string currPath = context.Request.Form["ID_CurrDirectory"];
			string trulyPath = context.Request.Form["ID_ContentPath"];

			// Same derivation as in GetDirectoryParentImageList.
			string deletePath = filePath.Substring(filePath.IndexOf(Helper.RelativePath2RootPath(currPath)) + Helper.RelativePath2RootPath(currPath).Length);
			if ( trulyPath.EndsWith("/") )
				deletePath = trulyPath + deletePath;
			else
				deletePath = trulyPath + "/" + deletePath;

			sb.Append("<HTML><HEAD><TITLE>图片操作</TITLE></head><body><form id=\"myform\" name=\"myform\" method=\"post\">");
			sb.Append(Init_ImageList(currPath, filePath, imgExtList, deletePath));
			sb.Append("<input type=\"hidden\" id=\"ID_Directory\" name=\"ID_Directory\" value=\"" + HttpUtility.HtmlEncode(filePath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_CurrDirectory\" name=\"ID_CurrDirectory\" value=\"" + HttpUtility.HtmlEncode(currPath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_Action\" name=\"ID_Action\" value=\"\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ImgExtList\" name=\"ID_ImgExtList\" value=\"" + HttpUtility.HtmlEncode(imgExtList) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ContentPath\" name=\"ID_ContentPath\" value=\"" + HttpUtility.HtmlEncode(trulyPath) + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_DeleteFilePath\" name=\"ID_DeleteFilePath\" value=\"\" />");
			sb.Append("</form></body></html>");
			context.Response.Write(sb.ToString());
		}

		private static void Init_BasicInfo()
		{
			HttpContext context = Helper.Context;
			string sStyleName = context.Request.QueryString["style"] ;
			string configfile = Helper.Context.Server.UrlDecode(context.Request.QueryString["configfile"]);

			Hashtable ht = (Hashtable)context.Application[configfile];
			XmlDocument xdStyle = (XmlDocument)ht["Style"];

			// The style is found by its S_Name text, and the upload directory gets the portal ID
			// like the other upload paths.
			XmlNode n = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode;
			string imgExtList = n.SelectSingleNode("S_ImageExt").InnerText;
			string filePath = n.SelectSingleNode("S_UploadDir").InnerText;
			filePath = filePath.ToLower().Replace("upload","upload/" + Lanlato.Data.Library.HtmlEditor.Core.Public.PortalID);
			string baseUrl = n.SelectSingleNode("S_BaseUrl").InnerText ;
			string trulyPath = n.SelectSingleNode("S_ContentPath").InnerText ;
			// With S_BaseUrl "1" or "2", the content path comes from the upload directory instead
			// of S_ContentPath.
			if (baseUrl=="1")
				trulyPath = Helper.RelativePath2RootPath(filePath);
			else if (baseUrl=="2")
				trulyPath = Helper.RootPath2DomainPath(filePath);

			StringBuilder sb = new StringBuilder();
			sb.Append("<HTML><HEAD><TITLE>图片操作</TITLE></head><body><form id=\"myform\" name=\"myform\" method=\"post\">");
			// filePath is passed as both the root and the listed directory, so the first page has
			// no 'Up One Level' entry.
			sb.Append(Init_ImageList(filePath, filePath, imgExtList, trulyPath));
			sb.Append("<input type=\"hidden\" id=\"ID_Directory\" name=\"ID_Directory\" value=\"" + filePath + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_CurrDirectory\" name=\"ID_CurrDirectory\" value=\"" + filePath + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_Action\" name=\"ID_Action\" value=\"\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ImgExtList\" name=\"ID_ImgExtList\" value=\"" + imgExtList + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_ContentPath\" name=\"ID_ContentPath\" value=\"" + trulyPath + "\" />");
			sb.Append("<input type=\"hidden\" id=\"ID_DeleteFilePath\" name=\"ID_DeleteFilePath\" value=\"\" />");
			sb.Append("</form></body></html>");
			context.Response.Write(sb.ToString());
		}

		private static string Init_ImageList(string currPath, string filePath, string imgExtList, string trulyPath)
		{
			HttpContext context = Helper.Context;

			string currentDirectory = context.Server.MapPath(filePath);
			//只浏览上传目录之内的目录
			if ( !(Path.GetFullPath(currentDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(GetUploadDirectory()) )
				return "<script></script>";

			// JavaScript-encoded because it is placed inside single-quoted script strings.
			string currHtmlPath = HttpUtility.JavaScriptStringEncode(Helper.RelativePath2RootPath(filePath));
			
			StringBuilder imgList = new StringBuilder();
			imgList.Append("<script>");

			//如果当前没有这个目录，则创建
			if ( !Directory.Exists(currentDirectory) )
				Directory.CreateDirectory(currentDirectory);

			// Below the root, an entry points to the parent directory: "/upload/3/a/b/" is trimmed
			// to "/upload/3/a/b" and cut after its last '/', giving "/upload/3/a/".
			if ( !(context.Server.MapPath(currPath).Equals(context.Server.MapPath(filePath))) )
			{
				string sParentPath = currHtmlPath.EndsWith("/")?currHtmlPath.Substring(0,currHtmlPath.Length - 1):currHtmlPath;
				sParentPath = sParentPath.Substring( 0, sParentPath.LastIndexOf("/") + 1 );
				imgList.Append("parent.Images.Add('" + sParentPath + "', 'Up One Level', 'directorySize', 'GetDirectoryParent');");
			}

			//记录目录
			string [] dirList = Directory.GetDirectories(currentDirectory);
			foreach(string dir in dirList)
			{
				DirectoryInfo di = new DirectoryInfo(dir);
				if ( !di.Exists )
					continue;
				string name = di.Name;
				// Subdirectory entries end with '/' and carry the GetDirectoryChild action for the
				// client to post back.
				imgList.Append("parent.Images.Add('" + ( currHtmlPath.EndsWith("/") ? currHtmlPath : currHtmlPath + "/" ) + name + "/', '" + name + "', 'directorySize', 'GetDirectoryChild');");
			}

			//记录图片
			string [] fileList = Directory.GetFiles(currentDirectory);
			foreach(string fil in fileList)
			{
				FileInfo fi = new FileInfo(fil);
				if( !fi.Exists )
					continue;
				string name = fi.Name;
				string ext = name.Substring(name.LastIndexOf(".") + 1).ToLower();

				if ( !CheckValidExt(ext, imgExtList) )
					continue;

				string sLength = Helper.GetFormatFileLengthString(fi.Length);
				// The content path gains its trailing slash at the first kept file and keeps it
				// for the rest of the loop.
				if ( !trulyPath.EndsWith("/") )
					trulyPath = trulyPath + "/";
				// File entries pass the root-relative path, name, size text, a null action and the
				// encoded content address.
				imgList.Append("parent.Images.Add('" + ( currHtmlPath.EndsWith("/") ? currHtmlPath : currHtmlPath + "/" ) + name + "', '" + name + "', '" + sLength + "', null,'" + HttpUtility.JavaScriptStringEncode(trulyPath + name) + "');");
			}

			imgList.Append(@"</script>");

			return imgList.ToString();
		}

		//当前样式的上传目录的完整物理路径
		private static string GetUploadDirectory()
		{
			HttpContext context = Helper.Context;
			string filePath = Helper.GetStyleNode(context.Request.QueryString["style"]).SelectSingleNode("S_UploadDir").InnerText;
			filePath = filePath.ToLower().Replace("upload","upload/" + Lanlato.Data.Library.HtmlEditor.Core.Public.PortalID);
			return Path.GetFullPath(context.Server.MapPath(filePath)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		}

		private static bool CheckValidExt(string sExt, string fileExtList)
		{
			// Same rule as in HtmlHandler: case-insensitive exact match against '|'-separated
			// entries.
			string[] imgExtEnabled = fileExtList.Split('|');
			bool isValid = false;
			foreach (string str in imgExtEnabled)
			{
				if ( str.ToLower() == sExt.ToLower() ) {
					isValid = true;
					break;
				}
			}
			return isValid;
		}
	}
}
