/*
 * Builds a dialog page for the editor by loading the named text template and filling it with path
 * and size settings from the style found in the configuration's style document. Upload-related
 * paths are placed under the current portal's folder and then converted according to the style's
 * S_BaseUrl value. The response is marked uncacheable and uses the request's encoding. A private
 * pair of helpers lists a directory's image files as script calls, keeping only extensions from a
 * '|'-separated list.
 */
using System;
using System.Web;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	class HtmlHandler
	{
		internal static void HtmlDialogContent(HttpContext context)
		{
		
			string configfile = Helper.Context.Server.UrlDecode(context.Request.QueryString["configfile"]);
			string sStyleName = context.Request.QueryString["style"];
		
			string htmpagefilename = null;
			if(context.Request["filename"] == null)
				throw new ArgumentNullException("filename");
			htmpagefilename = context.Request["filename"];

			// A '?' inside filename means extra parameters were folded into it. Turning each '?'
			// into '&' and redirecting splits them out: filename "insert.htm?mode=1" redirects to
			// HtmlHandler.aspx?filename=insert.htm&mode=1&configfile=...&style=..., and the next
			// request sees filename "insert.htm".
			if (htmpagefilename.IndexOf("?") != -1)
			{
				htmpagefilename = htmpagefilename.Replace("?","&");
				context.Response.Redirect("HtmlHandler.aspx?filename=" + htmpagefilename + "&configfile=" + configfile +"&style=" + sStyleName,true);
				return;
			}
			StringBuilder strBuilder = Helper.GetResx(htmpagefilename.ToLower()) ;
			Hashtable ht = (Hashtable)context.Application[configfile];
			XmlDocument xdStyle = (XmlDocument)ht["Style"];

			// S_BaseUrl "1" sends paths through Helper.RelativePath2RootPath, "2" sends them
			// through Helper.RootPath2DomainPath, and any other value leaves them as configured.
			string sBaseUrl = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_BaseUrl").InnerText ;

			strBuilder.Replace("{configfile}",HttpUtility.HtmlEncode(configfile));
			strBuilder.Replace("{sStyleName}",HttpUtility.HtmlEncode(sStyleName));

			string uploadimgpath = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_UpLoadImagesPath").InnerText ;
			// The path is lower-cased and every "upload" gains the portal ID, e.g.
			// "/Upload/Images/" with PortalID 3 becomes "/upload/3/images/".
			uploadimgpath = uploadimgpath.ToLower().Replace("upload","upload/" + Lanlato.Data.Library.HtmlEditor.Core.Public.PortalID);
			if (sBaseUrl=="1")
				uploadimgpath = Helper.RelativePath2RootPath(uploadimgpath);
			else if (sBaseUrl=="2")
				uploadimgpath = Helper.RootPath2DomainPath(uploadimgpath);
			strBuilder.Replace("{sUpLoadImgPath}",uploadimgpath);

			string emotimgpath = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_EmotImagesPath").InnerText ;
			emotimgpath = emotimgpath.ToLower().Replace("upload","upload/" + Lanlato.Data.Library.HtmlEditor.Core.Public.PortalID);
			if (sBaseUrl=="1")
				emotimgpath = Helper.RelativePath2RootPath(emotimgpath);
			else if (sBaseUrl=="2")
				emotimgpath = Helper.RootPath2DomainPath(emotimgpath);
			strBuilder.Replace("{sEmotImgPath}",emotimgpath);

			// Background and button image paths are converted but not placed under the portal
			// folder.
			string bgimagepath = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_BackgroundImagesPath").InnerText ;
			if (sBaseUrl=="1")
				bgimagepath = Helper.RelativePath2RootPath(bgimagepath);
			else if (sBaseUrl=="2")
				bgimagepath = Helper.RootPath2DomainPath(bgimagepath);
			strBuilder.Replace("{sBgImgPath}",bgimagepath);

			string buttonimgpath = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_ButtonImagesPath").InnerText ;
			if (sBaseUrl=="1")
				buttonimgpath = Helper.RelativePath2RootPath(buttonimgpath);
			else if (sBaseUrl=="2")
				buttonimgpath = Helper.RootPath2DomainPath(buttonimgpath);
			string imgExtList = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_ImageExt").InnerText ;
			string directoryLabel = xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_UploadDir").InnerText ;
			directoryLabel = directoryLabel.ToLower().Replace("upload","upload/" + Lanlato.Data.Library.HtmlEditor.Core.Public.PortalID);
			// The directory label always goes through RelativePath2RootPath, whatever S_BaseUrl
			// says.
			strBuilder.Replace("{DirectoryLabel}",Helper.RelativePath2RootPath(directoryLabel));
			strBuilder.Replace("{MaxImageSize}",xdStyle.SelectSingleNode("/Root/Style/S_Name[text()='" + sStyleName + "']").ParentNode.SelectSingleNode("S_ImageSize").InnerText );
			
			context.Response.Clear();
			// Expires 0 and NoCache make the browser fetch the dialog each time instead of reusing
			// a stored copy.
			context.Response.Expires = 0;
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.ContentEncoding = context.Request.ContentEncoding;
			context.Response.Write(strBuilder.ToString());
		}

		private static string GetImageList(string filePath, string imgExtList)
		{
			HttpContext context = Helper.Context;

			string currentDirectory = context.Server.MapPath(filePath);
			StringBuilder imgList = new StringBuilder();
			imgList.Append(@"<script>");
			string [] fileList = Directory.GetFiles(currentDirectory);
			foreach(string file in fileList)
			{
				FileInfo fi = new FileInfo(file);
				if( !fi.Exists )
					continue;

				string name = fi.Name;
				// The extension is the lower-cased text after the last dot, so "photo.JPG" gives
				// "jpg"; a name with no dot yields the whole name.
				string ext = name.Substring(name.LastIndexOf(".") + 1).ToLower();
				if ( !CheckValidExt(ext, imgExtList) )
					continue;

				string sLength = Helper.GetFormatFileLengthString(fi.Length);

				string trulyPath =  Helper.RelativePath2RootPath(filePath);

				// Each kept file becomes an Images.Add call with the root-relative path (one '/'
				// before the name) and the formatted size text.
				imgList.Append("Images.Add('" + ( trulyPath.EndsWith("/") ? trulyPath : trulyPath + "/" ) + name + "', '" + sLength + "');");
			}
			imgList.Append(@"</script>");

			return imgList.ToString();
		}

		/// <summary>
		/// Case-insensitive exact match against each entry, so "jpg|gif" accepts "JPG" but not
		/// "jpeg".
		/// </summary>
		private static bool CheckValidExt(string sExt, string fileExtList)
		{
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
