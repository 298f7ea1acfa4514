/*
 * Integration tests that request pages from the running example site over HTTP. They cover the
 * rendered control, postback into Text, the editor page's toolbar and script variables, the script
 * and image handlers, and refused requests. All tests share one site through the "site"
 * collection, so they see the same files and configuration.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Lanlato.Data.Library.HtmlEditor.Tests
{
	[Collection("site")]
	public class EditorTests
	{
		readonly Site site;
		public EditorTests(Site site) { this.site = site; }

		[Fact]
		public void ControlWritesTheConfigurationAndRendersTheFieldAndTheEditorFrame()
		{
			string page = site.Get("/Default.aspx");
			// With nothing posted, the value is empty, and both id and name come out as Editor.
			Assert.Contains("<input type=\"hidden\" id=\"Editor\" name=\"Editor\" value=\"\" />", page);
			// The config path /config/ is URL-encoded as %2fconfig%2f, and the query separators
			// are written as &amp; inside the attribute.
			Assert.Contains("<iframe src=\"/client_scripts/E3.HtmlEditor/HtmlEditor.aspx?ID=Editor&amp;configfile=%2fconfig%2f&amp;style=standard\"", page);
			// Checks that the three configuration files and the editor folder's web.config exist
			// under the site root.
			foreach (string file in new[] { "config/Button.xml", "config/Style.xml", "config/ToolBar.xml", "client_scripts/E3.HtmlEditor/web.config" })
				Assert.True(File.Exists(Path.Combine(site.Root, file)), file);
		}

		[Fact]
		public void PostBackTakesTheFieldIntoText()
		{
			// Fields reuses the hidden fields of a freshly fetched page and sets Editor to raw
			// HTML, as the browser's form would post it.
			string page = site.Post("/Default.aspx", Site.Fields(site.Get("/Default.aspx"), "Editor", "<p><b>Hello</b></p>"));
			// The posted HTML comes back encoded twice: once in the Posted element and once in the
			// re-rendered hidden input, which shows that LoadPostData filled Text.
			Assert.Contains("<pre id=\"Posted\">&lt;p&gt;&lt;b&gt;Hello&lt;/b&gt;&lt;/p&gt;</pre>", page);
			Assert.Contains("name=\"Editor\" value=\"&lt;p&gt;&lt;b&gt;Hello&lt;/b&gt;&lt;/p&gt;\"", page);
		}

		[Fact]
		public void EditorPageShowsTheToolbarOfTheStyleAndTheStateBar()
		{
			string page = site.Get(Site.Editor + "HtmlEditor.aspx?ID=Editor&" + Site.Query + "standard");
			// The standard style's buttons appear in order: bold, two more format buttons, a
			// separator, the font size list, the image dialog and full screen. Icons are served
			// through ImageHandler.aspx.
			Assert.Matches("TITLE=\"粗体\" onclick=\"format\\('bold'\\)\"><IMG CLASS=\"Ico\" SRC=\"ImageHandler.aspx\\?filename=buttonimages/bold.gif\">.*TITLE=\"斜体\".*TITLE=\"下划线\".*<DIV CLASS=\"TBSep\"><span>\\|</span></DIV><SELECT CLASS=\"TBGen\" onchange=\"format\\('fontsize',this.value\\)\"><option.*TITLE=\"插入图片\" onclick=\"ShowDialog\\('img.htm'\\)\".*TITLE=\"全屏编辑\"", page);
			// Without fullscreen=1 the page has no minimize button.
			Assert.DoesNotContain("Minimize()", page);
			Assert.Contains("<div class=\"StateBar\">", page);
			Assert.Contains("var sContentID = \"Editor\", sInitMode = \"EDIT\", sAutoRemote = \"1\";", page);
			// A quote in the ID is backslash-escaped inside the script string.
			Assert.Contains("var sContentID = \"a\\\"b\",", site.Get(Site.Editor + "HtmlEditor.aspx?ID=a\"b&" + Site.Query + "standard"));
			Assert.Contains("<script src=\"ScriptHandler.aspx?filename=editor.js&amp;configfile=/config/&amp;style=standard\">", page);
			// With fullscreen=1, a minimize button appears before the maximize button.
			Assert.Matches("onclick=\"Minimize\\(\\)\">.*onclick=\"Maximize\\(\\)\">", site.Get(Site.Editor + "HtmlEditor.aspx?ID=Editor&fullscreen=1&" + Site.Query + "standard"));
		}

		[Fact]
		public void ConcurrentEditorPagesEachShowTheirOwnId()
		{
			// Starts all 200 requests before waiting on any of them. If state were shared between
			// requests, a page would carry another request's ID.
			var pages = Enumerable.Range(0, 200).Select(i => site.Http.GetStringAsync(site.Url + Site.Editor + "HtmlEditor.aspx?ID=F" + i + "&" + Site.Query + "standard")).ToArray();
			for (int i = 0; i < pages.Length; i++)
				Assert.Contains("var sContentID = \"F" + i + "\",", pages[i].Result);
		}

		[Fact]
		public void EditorPageRefusesAMissingIdAnUnknownStyleAndAStyleWithoutToolbar()
		{
			// Each refusal is a message at the start of the body: no ID, a style missing from
			// Style.xml, and the fixture's test style, which has no toolbar.
			Assert.StartsWith("请传入调用参数ID", site.Get(Site.Editor + "HtmlEditor.aspx?" + Site.Query + "standard"));
			Assert.StartsWith("无效的样式Style参数传入", site.Get(Site.Editor + "HtmlEditor.aspx?ID=Editor&" + Site.Query + "none"));
			Assert.StartsWith("对应样式没有设置工具栏！", site.Get(Site.Editor + "HtmlEditor.aspx?ID=Editor&" + Site.Query + "test"));
		}

		[Fact]
		public void ScriptHandlerFillsTheConfigurationAndStyle()
		{
			string script = site.Get(Site.Editor + "ScriptHandler.aspx?filename=editor.js&" + Site.Query + "standard");
			Assert.Contains("var sConfigFile = \"/config/\", sStyle = \"standard\",", script);
			Assert.Contains("function Init()", script);
		}

		[Fact]
		public void ImageHandlerAnswersAButtonImage()
		{
			byte[] image = site.Http.GetByteArrayAsync(site.Url + Site.Editor + "ImageHandler.aspx?filename=buttonimages/bold.gif").Result;
			// A GIF file starts with the ASCII bytes GIF.
			Assert.Equal("GIF", Encoding.ASCII.GetString(image, 0, 3));
		}

		[Fact]
		public void AnUnknownPageInTheEditorFolderIsRefused()
		{
			// A page in the editor folder that is not one of its handlers fails with status 500.
			Assert.Equal(HttpStatusCode.InternalServerError, site.Http.GetAsync(site.Url + Site.Editor + "Other.aspx?" + Site.Query + "standard").Result.StatusCode);
		}
	}
}
