/*
 * Serves a script resource named by the "filename" request value after filling its placeholders.
 * It fills in the config file name, the URL-decoded style name, and the button image path of the
 * style whose S_Name matches, read from the style XML cached in application state under that
 * config file name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.Xml;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	internal class ScriptHandler
	{

		internal static void ScriptContent(HttpContext context)
		{
			string sConfigFile = context.Request.QueryString["configfile"];

            string sStyleName = Helper.Context.Server.UrlDecode(context.Request.QueryString["style"]);

			string sScript = context.Request["filename"];
			if (sScript == null) throw new ArgumentNullException("filename");

			StringBuilder strBuilder					=	Helper.GetResx(sScript.ToLower());
			Hashtable myAppConfig						=	(Hashtable)context.Application[sConfigFile];
			XmlDocument myStyleXml						=	(XmlDocument)myAppConfig["Style"];
			XmlNode myStyleNameNode						=	null;
			// The first S_Name whose text exactly equals the decoded style value is the one
			// chosen.
			foreach (XmlNode myNameNode in myStyleXml.SelectNodes("/Root/Style/S_Name"))
			{
				if (myNameNode.InnerText == sStyleName)
				{
					myStyleNameNode = myNameNode;
					break;
				}
			}
			strBuilder.Replace("{configfile}",				sConfigFile);
			strBuilder.Replace("{sStyleName}",				sStyleName);
			// This requires a matching style. The path comes from the S_ButtonImagesPath sibling
			// under the same Style element as the matched S_Name.
			strBuilder.Replace("{sButtonImgPath}",			myStyleNameNode.ParentNode.SelectSingleNode("S_ButtonImagesPath").InnerText);
			context.Response.Clear(); 
			context.Response.Expires=0;
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.ContentEncoding = context.Request.ContentEncoding;
			context.Response.Write(strBuilder.ToString());
			strBuilder.Remove(0,strBuilder.Length);
		}
	}
}
