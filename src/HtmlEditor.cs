/*
 * Renders an HTML editor: after the two Helper setup calls, writes a hidden input holding the
 * HTML-encoded Text, then an iframe that loads the editor page with the control's id, config file
 * and style in its query. On postback, LoadPostData reads that input back into Text.
 */
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

namespace Lanlato.Data.Library.HtmlEditor
{
	/// <summary>
	/// 编辑器服务器控件：写出配置文件，输出隐藏的内容表单项与编辑器框架
	/// </summary>
	public class HtmlEditor:Control,IPostBackDataHandler
	{
		public string Text { get; set; }
		public string ConfigFile { get; set; }
		public string Style { get; set; } = "standard";

		protected override void Render(HtmlTextWriter writer)
		{
			Helper.InitResources();
			Helper.InitConfigFile(ConfigFile);
			writer.Write("<input type=\"hidden\" id=\"{0}\" name=\"{1}\" value=\"{2}\" /><iframe src=\"{3}?ID={0}&amp;configfile={4}&amp;style={5}\" width=\"100%\" height=\"320\" frameborder=\"0\"></iframe>",
				ClientID, UniqueID, HttpUtility.HtmlEncode(Text), Helper.ResolvePath("/HtmlEditor.aspx"), HttpUtility.UrlEncode(ConfigFile), HttpUtility.UrlEncode(Style));
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			// The input is named with UniqueID, which is the key ASP.NET passes here as
			// postDataKey.
			Text = postCollection[postDataKey];
			return false;
		}

		public void RaisePostDataChangedEvent()
		{
		}
	}
}
