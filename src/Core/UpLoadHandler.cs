/*
 * Handles an editor upload request. InitPara first reads the type and style from the query string
 * and copies the limits, directories and watermark settings of that style into instance fields.
 * initSystem then branches on "action". "remote" downloads files linked from the posted HTML and
 * rewrites their URLs. "save" writes the form and then stores the first posted file. Anything else
 * only writes the form. Stored files go under a date-based subdirectory of the upload directory
 * with a timestamp name. Images may get text and image watermarks and a thumbnail, and the
 * resulting names are reported to the parent page through script.
 */
using System;
using System.Xml;
using System.Net;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;
using Lanlato.Drawing;
using ICSharpCode.SharpZipLib.Zip;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	internal class UpLoadHandler
	{
		#region string
		private string sType;
		private string sStyleName;
		private string sBaseUrl;
		private string nAutoDir;
		/// <summary>
		/// After InitPara this is lowercased, has "upload/" plus the PortalID inserted after each
		/// "upload", and always ends with "/".
		/// </summary>
		private string sUploadDir;
		private string sThumbnailImageWidth;
		private string sImageWaterMarkText;
		private string sWaterMarkImagePath;
		private string sWaterMarkAlign;
		/// <summary>
		/// The URL prefix used in the paths returned to the page. It comes from S_ContentPath, or
		/// is derived from sUploadDir when S_BaseUrl is "1" or "2".
		/// </summary>
		private string sContentPath;
		private string sAllowExt;
		/// <summary>
		/// A limit in kilobytes, kept as text and parsed with int.Parse at each check.
		/// </summary>
		private string nAllowSize;
		/// <summary>
		/// A subdirectory relative to sUploadDir, set per upload. It is either empty or ends with
		/// "/", so it can be concatenated directly between the upload directory and a file name.
		/// </summary>
		private string Path;
		private string sFileExt;
		private string sOriginalFileName;
		private string sSaveFileName;
		/// <summary>
		/// In remote mode this and the two fields above hold pipe-separated lists, one entry per
		/// saved file.
		/// </summary>
		private string sPathFileName;	
		#endregion

		public void initSystem(HttpContext context)
		{
			// Every branch reads the fields InitPara sets. On a missing type or unknown style,
			// InitPara's error output ends the response.
			InitPara(context);
			if (context.Request.QueryString["action"] != null) 
			{
				// "remote" is matched after trimming and ignoring case, while "save" must match
				// exactly.
				if (context.Request.QueryString["action"].Trim().ToUpper() == "REMOTE") 
				{
					//因为在页面中要采集远程图片化或文件化，所以如果有这个参数存在的化就响应这个动作
					DoRemote(context);
				}
				else if (context.Request.QueryString["action"] == "save") 
				{
					//执行上传或下面程序
					//先调用SHOWFORM显示出表单以命令DOSHAVE执行时不会出现原HTML情形
					this.ShowForm(context);
					// The response carries the form followed by the script that DoSave writes.
					this.DoSave(context);
				} 
				else 
				{
					this.ShowForm(context);					
				}
			} 
			else 
			{
				this.ShowForm(context);
			}
		}
		/// <summary>
		/// 输出当前上传表单
		/// </summary>
		/// <param name="context">输出表单</param>
		private void ShowForm(HttpContext context) 
		{
			//防止和在IE下执行的JS冲突
			if (context.Request.QueryString["action"] != null && context.Request.QueryString["action"].ToLower().Equals("remote")) 
			{
				return;
			}
			// The template placeholders are HTML-encoded except sAllowExt, which is inserted as
			// configured.
			StringBuilder strBuilder					= Helper.GetResx("UpLoad.txt");
			string sConfigFile							= context.Request.QueryString["configfile"];
			//加上被Encode的Style Name
			strBuilder.Replace("{configfile}",			HttpUtility.HtmlEncode(sConfigFile));
			strBuilder.Replace("{sType}",				HttpUtility.HtmlEncode(sType));
			strBuilder.Replace("{sStyleName}",			HttpUtility.HtmlEncode(sStyleName));
			strBuilder.Replace("{sAllowExt}",			sAllowExt);
			// sType was uppercased in InitPara, so "image" in any case selects the light-blue
			// background.
			if (sType.Equals("IMAGE")) 
			{
				//此处用于把原设定导入图象的底色为浅蓝色
				strBuilder.Replace("{CssStyle}",		"<style type=\"text/css\">" + "body, a, table, div, span, td, th, input, select{font:9pt;font-family: \"宋体\", Verdana, Arial, Helvetica, sans-serif;}" + "body {padding:0px;margin:0px;background-color: #D3E5FA;}" + "input{border: 1px solid #2E74CF;}" + "</style>");
			} 
			else 
			{
				strBuilder.Replace("{CssStyle}",		"<style type=\"text/css\">" + "body, a, table, div, span, td, th, input, select{font:9pt;font-family: \"宋体\", Verdana, Arial, Helvetica, sans-serif;}" + "body {padding:0px;margin:0px;}" + "</style>");
			}
			context.Response.Clear(); 
			context.Response.Expires=0;
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.ContentEncoding = context.Request.ContentEncoding;
			context.Response.Write(strBuilder.ToString());
			strBuilder.Remove(0,strBuilder.Length);
		}

		/// <summary>
		/// 下载远程文件
		/// </summary>
		/// <param name="context"></param>
		private void DoRemote(HttpContext context) 
		{
			string sHTML				= context.Request.Form["ElnoLio_HtmlEditor_UploadText"];
			// An empty extension list leaves the HTML unchanged and saves nothing.
			if (!this.sAllowExt.Equals(string.Empty)) sHTML = this.ReplaceRemoteUrl(sHTML, this.sAllowExt);
			// The "&" is escaped first so that the entities added by the later replacements are
			// not escaped a second time.
			context.Response.Write("<HTML><HEAD><TITLE>远程上传</TITLE></head><body>" + 
				"<input type=hidden id=UploadText value=\"" + sHTML.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;") + "\">" +
				"</body></html>"
				);
			// The three pipe-separated lists go to parent.addUploadFile. Only the original names
			// are JavaScript-encoded.
			this.OutScriptNoBack("parent.setHTML(UploadText.value);" +
				"try{parent.addUploadFile('" + HttpUtility.JavaScriptStringEncode(sOriginalFileName) + "', '" + sSaveFileName + "', '" + sPathFileName +"');} catch(e){} parent.remoteUploadOK();"
				);
		}

		/// <summary>
		/// 替换远程文件路径
		/// </summary>
		/// <param name="sHTML"></param>
		/// <param name="sExt"></param>
		/// <returns></returns>
		private string ReplaceRemoteUrl(string sHTML, string sExt) 
		{
			string strResult							= sHTML;
			string sPatternUrl		 				= @"((http|https|ftp|rtsp|mms):(\/\/|\\\\){1}(([A-Za-z0-9_-])+[.]){1,}(net|com|cn|org|cc|tv|[0-9]{1,3})(\S*\/)((\S)+[.]{1}(" + sExt + @")))";
			MatchCollection myMatchColl				= Regex.Matches(sHTML, sPatternUrl, RegexOptions.IgnoreCase);
			string[] myStrings						= new string[myMatchColl.Count];
			for (int i = 0; i < myMatchColl.Count; i++) 
			{
				myStrings[i] = myMatchColl[i].Groups[0].ToString();
			}
			//创建URL格式
			Path									= Helper.CreateDateTimeDirectory(this.nAutoDir);
			Path									= (Path.Trim().Equals(String.Empty)) ? String.Empty : Path + "/";
			if (!Directory.Exists(System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir), Path))) 
			{
				Directory.CreateDirectory(System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir), Path));
			}
			// The fields start null on a fresh instance, so each one becomes "|" here. With one
			// saved file a.gif, sOriginalFileName ends as "|a.gif"; with none, it becomes an empty
			// string after the trim below.
			sOriginalFileName							= sOriginalFileName + "|";
			sSaveFileName								= sSaveFileName + "|";
			sPathFileName								= sPathFileName + "|";
			foreach (string myString in myStrings) 
			{
				// The extension is taken from after the last dot and lowercased, so the saved copy
				// keeps the remote file's type.
				string sExt2							= myString.Substring(myString.LastIndexOf(".") + 1).ToLower();
				string sNewFileName						= GetRndFileName(sExt2);
				// A URL whose download is refused or fails keeps its original address in the HTML.
				if (SaveRemoteFile(sNewFileName, myString)) 
				{
					this.sOriginalFileName				= this.sOriginalFileName + myString.Substring(myString.LastIndexOf("/") + 1) + "|";
					this.sSaveFileName					= this.sSaveFileName + sNewFileName + "|";
					this.sPathFileName					= this.sPathFileName + this.sContentPath + this.Path + sNewFileName + "|";
					// String.Replace rewrites every occurrence of that URL, so repeated links all
					// point to the one saved copy.
					strResult							= strResult.Replace(myString, this.sContentPath + this.Path + sNewFileName);
				}

			}
			// This drops the trailing "|" left by the last append.
			this.sOriginalFileName						= this.sOriginalFileName.Substring(0, this.sOriginalFileName.Length - 1);
			this.sSaveFileName							= this.sSaveFileName.Substring(0, this.sSaveFileName.Length - 1);
			this.sPathFileName							= this.sPathFileName.Substring(0, this.sPathFileName.Length - 1);
			return strResult;
		}

		/// <summary>
		/// 保存下载的远程文件
		/// </summary>
		/// <param name="s_LocalFileName"></param>
		/// <param name="s_RemoteFileUrl"></param>
		/// <returns></returns>
		bool SaveRemoteFile(string s_LocalFileName, string s_RemoteFileUrl) 
		{
			//下载远程文件：内部地址（本机、局域网、链路本地）上的与取不到的文件不下载，保留原地址
			byte[] myData;
			try
			{
				// Every address the host resolves to is checked before anything is downloaded. One
				// address in an excluded range is enough to refuse the whole URL.
				foreach (IPAddress myAddress in Dns.GetHostAddresses(new Uri(s_RemoteFileUrl).Host))
				{
					// An IPv4-mapped IPv6 address is converted so the IPv4 range test below
					// applies to it.
					byte[] b							= (myAddress.IsIPv4MappedToIPv6 ? myAddress.MapToIPv4() : myAddress).GetAddressBytes();
					// For IPv4, these are 0/8, 10/8, 127/8, 169.254/16, 172.16/12 and 192.168/16.
					// For IPv6, they are loopback, the unspecified address, link-local, site-local
					// and fc00::/7.
					if (b.Length == 4 ? (b[0] == 0 || b[0] == 10 || b[0] == 127 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168))
						: (IPAddress.IsLoopback(myAddress) || myAddress.Equals(IPAddress.IPv6Any) || myAddress.IsIPv6LinkLocal || myAddress.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC)) return false;
				}
				using (System.Net.WebClient myWebClient	= new System.Net.WebClient())
				{
					myData								= myWebClient.DownloadData(s_RemoteFileUrl);
				}
			}
			catch (WebException) { return false; }
			catch (System.Net.Sockets.SocketException) { return false; }
			if (myData.Length == 0) return false;
            // Sizes are compared in whole kilobytes by integer division. With a limit of "100",
            // 103,000 bytes gives 100 and is kept, while 103,424 bytes gives 101 and is refused.
            if (myData.Length/1024 > int.Parse(nAllowSize)) return false;
			//把文件保存到新的目录下
			using(FileStream fs = new FileStream(Helper.Context.Server.MapPath(sUploadDir + Path + s_LocalFileName), FileMode.Create, FileAccess.Write))
			{
				fs.Write(myData, 0, myData.Length);
				fs.Close();
			}			
			//进行图片水印
			string sImagePattern						= ".jpe|.jpeg|.jpg|.png|.tif|.tiff|.bmp|.gif";
			// Here sFileExt includes the dot (".gif"), unlike in UploadFile. The pattern test
			// works either way because it is a substring search in the pipe string.
			this.sFileExt							= s_RemoteFileUrl.Substring(s_RemoteFileUrl.LastIndexOf("."));
			if (sImagePattern.IndexOf(this.sFileExt.ToLower()) != -1) 
			{
				//做图片操作
				ImageWaterMark myImageWaterMark		= new ImageWaterMark();
				//加设文字图片
				if (!sImageWaterMarkText.Trim().Equals(string.Empty)) 
				{
					// ImageWaterMark is given the virtual path (upload directory + Path + name),
					// not a mapped disk path.
					myImageWaterMark.SourceImagePath	= this.sUploadDir + Path + s_LocalFileName;
					myImageWaterMark.WaterMarkText		= sImageWaterMarkText.Trim();
					myImageWaterMark.ToWaterMark();
				}
				if (sWaterMarkImagePath != null && !sWaterMarkImagePath.Trim().Equals(string.Empty)) 
				{
					myImageWaterMark.SourceImagePath	= this.sUploadDir + Path + s_LocalFileName;
					myImageWaterMark.WaterMarkImagePath	= this.sWaterMarkImagePath;
					// Any alignment value not listed falls back to RightTop.
					switch (sWaterMarkAlign.ToLower()) 
					{
						case "lefttop":		myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.LeftTop; break;
						case "leftbottom":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.LeftBottom; break;
						case "rightbottom":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.RightBottom; break;
						case "center":		myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.Center; break;
						case "centerbottom":myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.CenterBottom; break;
						case "centertop":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.CenterTop; break;
						default:			myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.RightTop; break;
					}
					myImageWaterMark.ToWaterMark();
				}
				//生成缩略图片
				if (!Convert.ToInt32(sThumbnailImageWidth).Equals(0)) 
				{
					// The image is opened only to read its width.
					Image myImage						= Image.FromFile(Helper.Context.Server.MapPath(this.sUploadDir + Path + s_LocalFileName));
					// Images narrower than the configured width are left without a thumbnail.
					if (myImage.Width < Convert.ToInt32(sThumbnailImageWidth)) 
					{
						myImage.Dispose();
					} 
					else 
					{
						// Image.FromFile keeps the file locked until disposal, so disposing first
						// releases it before the thumbnail step works on the same file.
						myImage.Dispose();
						myImageWaterMark.SourceImagePath	= this.sUploadDir + Path + s_LocalFileName;
						myImageWaterMark.ThumbnailImageWidth	= Convert.ToInt32(sThumbnailImageWidth);
						myImageWaterMark.ToThumbnailImage();
					}
				}

			}
			return true;
		}

		/// <summary>
		/// 上传文件
		/// </summary>
		/// <param name="postedFile"></param>
		/// <returns></returns>
		private bool UploadFile(HttpPostedFile postedFile) 
		{
			// OutPutError ends the response, so the returns after it are not reached in a normal
			// request.
			if (postedFile.ContentLength <= 0) 
			{
				this.OutPutError("请选择有效的上传文件！", Helper.Context);
				return false;
			} 
			else if (postedFile.ContentLength / 1024 > int.Parse(this.nAllowSize)) 
			{
				this.OutPutError("你上传的文件总大小超出了最大限制（" + this.nAllowSize + "KB）！", Helper.Context);
				return false;
			} 
			else 
			{
				// This strips any client-side directory, for browsers that send a full Windows
				// path.
				sOriginalFileName					= postedFile.FileName.Substring(postedFile.FileName.LastIndexOf("\\") + 1);
				// A name without a dot makes LastIndexOf return -1, so the whole lowercased name
				// becomes the extension: "report" gives "report".
				sFileExt							= sOriginalFileName.Substring(sOriginalFileName.LastIndexOf(".") + 1).ToLower();
				sSaveFileName						= GetRndFileName(sFileExt);	
				// CheckValidExt tests the sFileExt field that was just set.
				if (!CheckValidExt(sFileExt)) 
				{
					return false;
				}
				Path								= Helper.CreateDateTimeDirectory(nAutoDir);
				Path								= (Path.Trim().Equals(String.Empty)) ? String.Empty : Path + "/";

				if (!Directory.Exists(System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir),Path))) 
				{
					Directory.CreateDirectory(System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir), Path));
				}

				// A temporary zip with its own timestamp name is written in the same target
				// directory and deleted after extraction.
				string zipPathName = System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir),Path) + "\\" + this.GetRndFileName("zip");

				FileStream fs = File.Create(zipPathName);
				ZipOutputStream zipstream = new ZipOutputStream(fs);

				// The upload is stored as one entry with a fixed name, compressed at level 6.
				ZipEntry zipentry = new ZipEntry("Lanlato.Data.Library.HtmlEditor.File");
				zipstream.PutNextEntry(zipentry);
				zipstream.SetLevel(6);

				byte[] buffer = new byte[4096];
				// The first block is read before the loop. The loop then runs until the running
				// count reaches the stream's Length.
				int readed = postedFile.InputStream.Read(buffer,0,buffer.Length);
				zipstream.Write(buffer,0,readed);
				try
				{
					while (readed<postedFile.InputStream.Length)
					{
						int readcount = postedFile.InputStream.Read(buffer,0,buffer.Length);
						zipstream.Write(buffer,0,readcount);
					
						readed+=readcount;
					}
				}
				catch(Exception ee)
				{
					zipstream.Close();
					File.Delete(zipPathName);
					// The exception message is JavaScript-encoded because OutPutError places it
					// inside a script string literal.
					this.OutPutError(HttpUtility.JavaScriptStringEncode(ee.Message),Helper.Context);
					return false;
				}
				zipstream.Finish();
				zipstream.Close();
				postedFile.InputStream.Close();

				//解压缩文件
				ZipInputStream unZipstream = new ZipInputStream(File.OpenRead(zipPathName));
				ZipEntry unZipEntry;
				// Each entry is written to the same sSaveFileName. With the single entry above,
				// the saved file holds the uploaded bytes under the generated name.
				while((unZipEntry=unZipstream.GetNextEntry())!=null)
				{

					FileStream unFile = File.Create(System.IO.Path.Combine(Helper.Context.Server.MapPath(sUploadDir),Path) + "\\" + sSaveFileName);
    
					int size = 2048;
					byte[] data = new byte[2048];
					while(true)
					{
						size = unZipstream.Read(data,0,data.Length);
						if(size>0)
						{
							unFile.Write(data,0,size);
						}
						else
						{
							break;
						}
					}
					unFile.Close();
				}
				unZipstream.Close();

				//删除压缩文件
				File.Delete(zipPathName);
				
				//进行图片水印
				string sImagePattern				= ".jpe|.jpeg|.jpg|.png|.tif|.tiff|.bmp|.gif";
				// Here sFileExt has no dot, so "gif" is found as a substring of the pattern.
				if (sImagePattern.IndexOf(this.sFileExt.ToLower()) != -1) 
				{
					//做图片操作
					ImageWaterMark myImageWaterMark	= new ImageWaterMark();
					//加设文字图片
					if (!this.sImageWaterMarkText.Trim().Equals(String.Empty)) 
					{
						myImageWaterMark.SourceImagePath	= sUploadDir + Path + sSaveFileName;
						myImageWaterMark.WaterMarkText		= this.sImageWaterMarkText.Trim();
						myImageWaterMark.ToWaterMark();
					}
					if (sWaterMarkImagePath != null && !sWaterMarkImagePath.Trim().Equals(String.Empty)) 
					{
						myImageWaterMark.SourceImagePath	= sUploadDir + Path + sSaveFileName;
						myImageWaterMark.WaterMarkImagePath	= this.sWaterMarkImagePath;
						switch (sWaterMarkAlign.ToLower()) 
						{
							case "lefttop":		myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.LeftTop; break;
							case "leftbottom":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.LeftBottom; break;
							case "rightbottom":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.RightBottom; break;
							case "center":		myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.Center; break;
							case "centerbottom":myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.CenterBottom; break;
							case "centertop":	myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.CenterTop; break;
							default:			myImageWaterMark.WaterMarkAlign =	ImageWaterMark.ImageAlign.RightTop; break;
						}
						myImageWaterMark.ToWaterMark();
					}
					//生成缩略图片
					if (!Convert.ToInt32(sThumbnailImageWidth).Equals(0)) 
					{
						Image myImage				= Image.FromFile(Helper.Context.Server.MapPath(sUploadDir + Path + sSaveFileName));
						if (myImage.Width < Convert.ToInt32(sThumbnailImageWidth)) 
						{
							myImage.Dispose();
						} 
						else 
						{
							myImage.Dispose();
							myImageWaterMark.SourceImagePath	= sUploadDir + Path + sSaveFileName;
							myImageWaterMark.ThumbnailImageWidth	= Convert.ToInt32(sThumbnailImageWidth);
							myImageWaterMark.ToThumbnailImage();
						}
					}
				}
				// This ensures a single trailing slash, so the returned path is prefix + date
				// directory + file name.
				sContentPath				= (sContentPath.EndsWith("/")) ? sContentPath : sContentPath + "/";
				sPathFileName				= sContentPath + Path + sSaveFileName;
				return true;
			}
		}

		/// <summary>
		/// 执行文件上传操作
		/// </summary>
		/// <param name="context"></param>
		private void DoSave(HttpContext context) 
		{
			// Only the first posted file is processed.
			HttpFileCollection hfc				= context.Request.Files;
			if (hfc.Count == 0) 
			{
				this.OutPutError("请选择有效的上传文件！", context);
			} 
			else if (this.UploadFile(hfc[0])) 
			{
				// OutScript appends history.back() after these calls.
				OutScript("parent.UploadSaved('" + this.sPathFileName + "');" + 
					"var obj=parent.dialogArguments.dialogArguments;if (!obj) obj=parent.dialogArguments;" + 
					"try{obj.addUploadFile('" + HttpUtility.JavaScriptStringEncode(this.sOriginalFileName) + "', '" + this.sSaveFileName + "', '" + this.sPathFileName + "');} catch(e){}", context);
			}
		}

		/// <summary>
		/// 初始化参数
		/// </summary>
		/// <param name="context"></param>
		/// <remarks>把所有参数封装在一起，以方便调用级变更</remarks>
		private void InitPara(HttpContext context) 
		{
			if (context.Request.QueryString["type"] != null) 
			{
				// The type is uppercased so the switch below and ShowForm compare against
				// upper-case names.
				this.sType					= context.Request.QueryString["type"].ToUpper();
			} 
			else 
			{
				this.OutPutError("无效的类型ID号，请通过页面上的链接进行操作！", context);
				return;
			}
			// Without a style parameter, the style named "standard" is used.
			this.sStyleName					= (context.Request.QueryString["style"] != null) ? context.Request.QueryString["style"] : "standard";
			if (Helper.GetStyleNode(this.sStyleName) != null) 
			{
				XmlNode myStyleNode			= Helper.GetStyleNode(this.sStyleName);
				sBaseUrl					= myStyleNode.SelectSingleNode("S_BaseUrl").InnerText;
				nAutoDir					= myStyleNode.SelectSingleNode("S_AutoDir").InnerText;
                sUploadDir                  = myStyleNode.SelectSingleNode("S_UploadDir").InnerText;
                // Lowercasing happens before the replace, so "/UpLoad/" also becomes "/upload/"
                // followed by the PortalID and "/".
                sUploadDir                  = sUploadDir.ToLower().Replace("upload", "upload/" + Public.PortalID);
				sUploadDir					= (sUploadDir.EndsWith("/")) ? sUploadDir : sUploadDir + "/";
				sThumbnailImageWidth		= myStyleNode.SelectSingleNode("S_ThumbnailImageWidth").InnerText;
				sImageWaterMarkText			= myStyleNode.SelectSingleNode("S_ImageWaterMarkText").InnerText;
				// Only the watermark image node is optional. The other nodes are read without a
				// null check, so they must exist in the style.
				if (myStyleNode.SelectSingleNode("S_WaterMarkImagePath") != null) 
					sWaterMarkImagePath		= myStyleNode.SelectSingleNode("S_WaterMarkImagePath").InnerText;
				sWaterMarkAlign				= myStyleNode.SelectSingleNode("S_WaterMarkAlign").InnerText;
				sContentPath				= myStyleNode.SelectSingleNode("S_ContentPath").InnerText;
				// "1" and "2" derive the content path from the upload directory through Helper.
				// Any other value keeps the configured S_ContentPath.
				if (sBaseUrl == "1") 
				{
					sContentPath			= Helper.RelativePath2RootPath(sUploadDir);
				} 
				else if (sBaseUrl == "2") 
				{
					sContentPath			= Helper.RootPath2DomainPath(sUploadDir);
				}
				// "IMAGE" and any unrecognised type fall to the default and use the image limits.
				switch(sType) 
				{
					case "REMOTE":
						sAllowExt			= myStyleNode.SelectSingleNode("S_RemoteExt").InnerText;
						nAllowSize			= myStyleNode.SelectSingleNode("S_RemoteSize").InnerText;
						break;
					case "FILE":
						sAllowExt			= myStyleNode.SelectSingleNode("S_FileExt").InnerText;
						nAllowSize			= myStyleNode.SelectSingleNode("S_FileSize").InnerText;
						break;
					case "MEDIA":
						sAllowExt			= myStyleNode.SelectSingleNode("S_MediaExt").InnerText;
						nAllowSize			= myStyleNode.SelectSingleNode("S_MediaSize").InnerText;
						break;
					case "FLASH":
						sAllowExt			= myStyleNode.SelectSingleNode("S_FlashExt").InnerText;
						nAllowSize			= myStyleNode.SelectSingleNode("S_FlashSize").InnerText;
						break;
					default:
						sAllowExt			= myStyleNode.SelectSingleNode("S_ImageExt").InnerText;
						nAllowSize			= myStyleNode.SelectSingleNode("S_ImageSize").InnerText;
						break;
				}
			} 
			else 
			{
				this.OutPutError("无效的样式ID号，请通过页面上的链接进行操作！", context);
			}
		}

		/// <summary>
		/// 输出脚本，然后返回上页
		/// </summary>
		/// <param name="msg">脚本语句</param>
		/// <param name="context">页面对象</param>
		private void OutScript(string msg, HttpContext context)
		{
			// The message is followed by ";", so callers may pass statements with or without a
			// trailing semicolon.
			context.Response.Write("<script language=javascript>" + msg + ";" + "history.back()" + "</script>");
		}

		/// <summary>
		/// 输出脚本，不返回上页
		/// </summary>
		/// <param name="msg"></param>
		private void OutScriptNoBack(string msg)
		{
			Helper.Context.Response.Write("<script language=javascript>" + msg  + "</script>");
		}

		/// <summary>
		/// 输出错误信息并退出
		/// </summary>
		/// <param name="msg">错误信息</param>
		/// <param name="context">页面对象</param>
		private void OutPutError(string msg, HttpContext context)
		{
			// Response.End stops the request, so no code after a call to this method runs for the
			// request.
			context.Response.Write("<script lanuage=\"javascript\"> alert(\"" + msg + "\");" + "window.close();" + "</script>");
			context.Response.End();
		}

		/// <summary>
		/// 输出错误信息并退出
		/// </summary>
		private void OutPutErrorNoBack(string msg) 
		{
			Helper.Context.Response.Write("<script lanuage=\"javascript\"> alert(\"" + msg + "\");" + "window.close();" + "</script>");
			Helper.Context.Response.End();
		}

		/// <summary>
		/// 取得随机文件名
		/// </summary>
		/// <param name="sExt">文件后缀名</param>
		/// <returns>返回文件名</returns>
		private string GetRndFileName(string sExt) 
		{
			// The name is a 14-digit timestamp (year, month, day, hour, minute, second,
			// zero-padded), then the value of Helper.GetRandomNext(4), then the extension.
			return DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00")
				+ DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00")
				+ Helper.GetRandomNext(4) + "." + sExt;
		}

		/// <summary>
		/// 检查文件后缀名是否可以被支持
		/// </summary>
		/// <param name="sExt"></param>
		/// <returns></returns>
		private bool CheckValidExt(string sExt) 
		{
			// The check splits the configured list on "|" and compares each entry, lowercased,
			// with the sFileExt field rather than the sExt argument.
			string[] myStrings							= sAllowExt.Split('|');
			bool myReturn								= false;
			foreach (String myString in myStrings) 
			{
				if (myString.ToLower() == this.sFileExt)
				{
					myReturn							= true;
					break;
				}
			}

			if (!myReturn) 
			{
				// A rejected extension shows the allowed list in an alert and ends the response.
				this.OutPutError("提示：\\n\\n请选择一个有效的文件，\\n支持的格式有（" + this.sAllowExt + "）！", Helper.Context);
			}
			return myReturn;
		}
	}
}
