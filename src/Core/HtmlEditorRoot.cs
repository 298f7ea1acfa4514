/*
 * Serves the editor's HTTP endpoints: one handler picks a routine by the last segment of the
 * request path and, for the editor page, fills a text template with the selected style's settings
 * and a toolbar built from button definitions. On that path InitPara reads query values and style
 * settings into fields, InitButtonArray turns the button XML held in application state into HTML
 * fragments keyed by code, and GetToolBar assembles toolbar rows from those fragments. All of this
 * state lives in instance fields, one set per request.
 */
using System;
using System.Web;
using System.Drawing.Imaging;
using System.Collections;
using System.Text;
using System.Security.Cryptography;
using System.Xml;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	class HtmlEditor:IHttpHandler         
	{
		/// <summary>
		/// The file name is upper-cased so matching ignores case, e.g. "/editor/HtmlEditor.aspx"
		/// reduces to "HTMLEDITOR.ASPX". sConfigFile is stored first because the editor page path
		/// reads it later. Any other name ends in an HttpException with status 500.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			sConfigFile = context.Request.QueryString["configfile"];
			string strFilePath = context.Request.FilePath;
			strFilePath = strFilePath.Substring(strFilePath.LastIndexOf("/") + 1).ToUpper() ;
			
			bool bHttpException = false;
			if (strFilePath.Equals("HTMLEDITOR.ASPX"))
				initSystem();
			else if (strFilePath.Equals("HTMLHANDLER.ASPX"))
				HtmlHandler.HtmlDialogContent(context);
			else if (strFilePath.Equals("IMAGEHANDLER.ASPX"))
				ImageHandler.ImageContent(context);
			else if (strFilePath.Equals("SCRIPTHANDLER.ASPX"))
				ScriptHandler.ScriptContent(context);
			else if (strFilePath.Equals("UPLOAD.ASPX"))
			{
				UpLoadHandler uploadfrm = new UpLoadHandler();
				uploadfrm.initSystem(context);
			}
			else if (strFilePath.Equals("IMAGEACTION.ASPX"))
				ImageAction.Initialize_Page();
			else
				bHttpException = true;
			
			if (bHttpException)
				throw new HttpException(500,"unknown request");
		}
		/// <summary>
		/// Returning false makes ASP.NET create a fresh handler for each request, which the
		/// per-request values kept in instance fields rely on.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Call order matters: InitPara sets sStyleName and the style values, and InitButtonArray
		/// fills aButton; GetToolBar, called during the replacements, needs both.
		/// </summary>
		internal void initSystem()
		{
			HttpContext context = Helper.Context;
			InitPara();
			InitButtonArray();
			

			StringBuilder sb = Helper.GetResx("Htmleditor.txt") ;
			// Only the exact value "1" splices in the State.txt template; any other value removes
			// the placeholder.
			if (nStateFlag.Equals("1"))
				sb.Replace("{nStateFlag}",Helper.GetResx("State.txt").ToString());
			else
				sb.Replace("{nStateFlag}","");

			sb.Replace("{sContentID}",HttpUtility.JavaScriptStringEncode(sContentID));
			sb.Replace("{sStyleName}",sStyleName);
			sb.Replace("{originalfilename}",HttpUtility.HtmlEncode(originalfilename));
			sb.Replace("{savepathfilename}",HttpUtility.HtmlEncode(savepathfilename));
			sb.Replace("{savefilename}",HttpUtility.HtmlEncode(savefilename));
			sb.Replace("{configfile}",HttpUtility.HtmlEncode(sConfigFile));
			sb.Replace("{sVersion}",sVersion);
			sb.Replace("{sReleaseDate}",sReleaseDate);
			sb.Replace("{sLicense}",sLicense);
			sb.Replace("{sStyleCSS}",sStyleCSS);
			sb.Replace("{sStyleDir}",sStyleDir);
			sb.Replace("{sStyleUploadDir}",sStyleUploadDir);
			sb.Replace("{sInitMode}",sInitMode);
			sb.Replace("{sDetectFromWord}",sDetectFromWord);
			sb.Replace("{sBaseUrl}",sBaseUrl);
			sb.Replace("{sBaseHref}",sBaseHref);
			// {sToolBar} must be replaced before {sButtonImgPath}, because the button fragments
			// carry that placeholder in their image sources and the later replacement fills them
			// too. Swapping the two lines would leave the raw placeholder in every toolbar image.
			sb.Replace("{sToolBar}",GetToolBar().ToString());
			sb.Replace("{sAutoRemote}",sAutoRemote);
			sb.Replace("{sShowBorder}",sShowBorder);
			sb.Replace("{sButtonImgPath}",sButtonImgPath);
			
			context.Response.ContentType="text/html";
			context.Response.Output.Write(sb.ToString());
			sb.Remove(0,sb.Length);
		}

		//初始化参数
		private void InitPara()
		{
			HttpContext context = Helper.Context;
			// Defaults to "0"; GetToolBar reacts only to "1".
			sFullScreen = context.Request.QueryString["fullscreen"]!=null?context.Request.QueryString["fullscreen"]:"0";
			if (context.Request.QueryString["ID"]!=null)
				sContentID = context.Request.QueryString["ID"];
			else
			{
				// Without an ID the request ends here with a plain message, so no style or toolbar
				// work follows.
				context.Response.Clear();
				context.Response.Output.WriteLine("请传入调用参数ID，即隐藏的内容表单项ID！");
				context.Response.End();
				return ;
			}
			originalfilename = context.Request.QueryString["originalfilename"];
			savepathfilename = context.Request.QueryString["savepathfilename"];
			savefilename = context.Request.QueryString["savefilename"];
			// The name is URL-decoded and defaults to "standard"; the matched node's S_Name then
			// replaces it, so later lookups use the stored name.
			sStyleName = context.Request.QueryString["style"]!=null?Helper.Context.Server.UrlDecode(context.Request.QueryString["style"]):"standard" ;
		
			XmlNode n = Helper.GetStyleNode(sStyleName);
			if (n!=null)
			{
				sStyleName = n.SelectSingleNode("S_Name").InnerText;
				sStyleDir = n.SelectSingleNode("S_Dir").InnerText;
				sStyleCSS = n.SelectSingleNode("S_CSS").InnerText;
				sStyleUploadDir = n.SelectSingleNode("S_UploadDir").InnerText;
				// Ensures one trailing slash: "/upload/files" becomes "/upload/files/", while
				// "/upload/files/" stays as is.
				sStyleUploadDir = sStyleUploadDir.EndsWith("/")?sStyleUploadDir:sStyleUploadDir + "/";
				nStateFlag = n.SelectSingleNode("S_StateFlag").InnerText;
				sDetectFromWord = n.SelectSingleNode("S_DetectFromWord").InnerText;
				sInitMode = n.SelectSingleNode("S_InitMode").InnerText;
				sBaseUrl = n.SelectSingleNode("S_BaseUrl").InnerText;
				sBaseHref = n.SelectSingleNode("S_BaseHref").InnerText;
				sAutoRemote = n.SelectSingleNode("S_AutoRemote").InnerText;
				sShowBorder = n.SelectSingleNode("S_ShowBorder").InnerText;
				sButtonImgPath =  n.SelectSingleNode("S_ButtonImagesPath").InnerText;
			}
			else
			{
				context.Response.Clear();
				context.Response.Output.WriteLine("无效的样式Style参数传入，如果要使用默认值，请留空！");
				context.Response.End();
			}
			
		}
		private void InitButtonArray()
		{
			HttpContext context = Helper.Context;
			// Hashtable.Add throws if two buttons share a B_Code, so codes in the button document
			// must be unique.
			aButton = new Hashtable();
			
			// The application-state entry keyed by the config file name is cast to a Hashtable
			// whose "Button" entry holds the button XmlDocument.
			Hashtable ht = (Hashtable)context.Application[sConfigFile];
			XmlDocument xd = ( XmlDocument)ht["Button"];
			
			XmlNodeList nl = xd.SelectNodes("/Root/Button");
			
			foreach (XmlNode n in nl)
			{
				// Type "0" builds a clickable icon (class Btn also gets mouse-state handlers), "1"
				// builds a drop-down with B_HTML as its options, and "2" builds a DIV wrapping
				// B_HTML. Any other type adds nothing.
				switch (n["B_Type"].InnerText)
				{
					case "0":
						if (n["B_Class"].InnerText.Equals("Btn"))
							aButton.Add(n["B_Code"].InnerText,@"<DIV onmouseover=""BtnMouseOver()"" onmouseout=""BtnMouseOut()"" onmousedown=""BtnMouseDown()"" onmouseup=""BtnMouseUp()"" ondragstart=""YCancelEvent()"" onselectstart=""YCancelEvent()"" onselect=""YCancelEvent()"" YINITIALIZED=""true"" CLASS=""" + n["B_Class"].InnerText + @""" TITLE=""" + n["B_Title"].InnerText + @""" onclick=""" + n["B_Event"].InnerText + @"""><IMG CLASS=""Ico"" SRC=""{sButtonImgPath}" + n["B_Image"].InnerText+ @"""></DIV>");
						else
							aButton.Add(n["B_Code"].InnerText,@"<DIV CLASS=""" + n["B_Class"].InnerText + @""" TITLE=""" + n["B_Title"].InnerText + @""" onclick=""" + n["B_Event"].InnerText + @"""><IMG CLASS=""Ico"" SRC=""{sButtonImgPath}" + n["B_Image"].InnerText+ @"""></DIV>");
						break;
					case "1":
						aButton.Add(n["B_Code"].InnerText,@"<SELECT CLASS=""" + n["B_Class"].InnerText + @""" onchange=""" + n["B_Event"].InnerText + @""">" + n["B_HTML"].InnerText + @"</SELECT>");
						break;
					case "2":
						aButton.Add(n["B_Code"].InnerText,@"<DIV CLASS=""" + n["B_Class"].InnerText + @""">" + n["B_HTML"].InnerText + @"</DIV>");
						break;
				}
				
			}

		}
		
		private StringBuilder GetToolBar()
		{
			HttpContext context = Helper.Context;
			XmlNodeList nl = Helper.GetToolBarNodeList(sStyleName);
			
			if ( nl.Count.Equals(0))
			{
				context.Response.Clear();
				context.Response.Output.WriteLine("对应样式没有设置工具栏！");
				context.Response.End();
				return null;
			}

			StringBuilder sb = new StringBuilder();
			
			sb.Append(@"<table border=0 cellpadding=0 cellspacing=0 width='100%' class='Toolbar' id='ElnoLio_Editor_Toolbar'>");
			// Each node yields one table row. Its parent's T_Button text is a '|'-separated list
			// of codes looked up in aButton, e.g. "Bold|Italic" appends two fragments in that
			// order.
			foreach (XmlNode n in nl)
			{
				sb.Append("<tr><td><div class=yToolbar>");
				string[] btns = n.ParentNode["T_Button"].InnerText.Split('|');

				foreach (string str in btns)
				{
					// In full-screen mode the Minimize fragment goes just before Maximize; the
					// code is upper-cased, so "maximize" also matches.
					if (sFullScreen=="1" && str.ToUpper() == "MAXIMIZE")
						sb.Append(aButton["Minimize"].ToString().Trim());

					//去掉空格
					sb.Append(aButton[str].ToString().Trim());
				}
				sb.Append("</div></td></tr>");
			}
			sb.Append("</table>");
			return sb;
		}
#region 成员变量
        string sVersion=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        string sReleaseDate="2004-08-08";
        string sLicense=string.Empty;
		string sStyleName;
		string sStyleDir;
		string sStyleCSS;
		string sStyleUploadDir;
		string nStateFlag;
		string sDetectFromWord;
		string sInitMode;
		string sBaseUrl;
		string sBaseHref;
		string sAutoRemote;
		string sShowBorder;
		string sButtonImgPath;
		string sContentID;
		string sFullScreen;
		string originalfilename;
		string savepathfilename;
		string savefilename;
		string sConfigFile;
		/// <summary>
		/// Filled by InitButtonArray and read by GetToolBar.
		/// </summary>
		Hashtable aButton;
#endregion
	}
}
