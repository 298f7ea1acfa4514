/*
 * Integration tests for the editor's upload side: file uploads to Upload.aspx, downloads of remote
 * images named in posted HTML, the ImageAction.aspx image browser and the HtmlHandler.aspx dialog
 * page. Upload posts a multipart form with action=save, and the tests read the stored URL out of
 * the answer script. The standard style stores images under /upload/-1/images/. The fixture's test
 * style adds a dated folder, watermarks, a thumbnail and a 100 KB limit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Lanlato.Data.Library.HtmlEditor.Tests
{
	[Collection("site")]
	public class UploadTests
	{
		readonly Site site;
		public UploadTests(Site site) { this.site = site; }

		string Upload(string query, string filename, byte[] content)
		{
			var form = new MultipartFormDataContent();
			// The third argument sets the multipart filename, which the answer script echoes back.
			form.Add(new ByteArrayContent(content), "UploadFile", filename);
			return site.Post(Site.Editor + "Upload.aspx?action=save&" + query, form);
		}

		[Fact]
		public void UploadStoresTheImageAndAnswersItsUrl()
		{
			byte[] image = Site.Bmp(60, 30);
			string answer = Upload("type=image&" + Site.Query + "standard", "it's.bmp", image);
			// The stored file is renamed to digits and keeps its extension. An empty Value means
			// the answer held no UploadSaved call.
			string url = Regex.Match(answer, @"parent\.UploadSaved\('(/upload/-1/images/\d+\.bmp)'\)").Groups[1].Value;
			Assert.NotEqual("", url);
			// The stored bytes, read both from disk and over HTTP, equal the upload, so the
			// standard style leaves the image unchanged.
			Assert.Equal(image, File.ReadAllBytes(site.Root + url));
			Assert.Equal(image, site.Http.GetByteArrayAsync(site.Url + url).Result);
			Assert.Contains("obj.addUploadFile('it\\u0027s.bmp', ", answer);
			// The type value comes back upper-cased and HTML-encoded in the upload page's form
			// action, so a"b becomes A&quot;B.
			Assert.Contains("action=save&amp;type=A&quot;B&amp;style=standard", site.Get(Site.Editor + "Upload.aspx?type=a\"b&" + Site.Query + "standard"));
		}

		[Fact]
		public void UploadUsesTheDatedFolderAndAddsTheWatermarkAndThumbnailOfTheStyle()
		{
			string answer = Upload("type=image&" + Site.Query + "test", "red.bmp", Site.Bmp(200, 100));
			// The test style stores under /upload/-1/test/ in a folder named for the current year
			// and month.
			string url = Regex.Match(answer, @"parent\.UploadSaved\('(/upload/-1/test/" + DateTime.Now.ToString("yyyy-MM") + @"/\d+)\.bmp'\)").Groups[1].Value;
			Assert.NotEqual("", url);
			byte[] image = File.ReadAllBytes(site.Root + url + ".bmp");
			// Bmp gives a single colour. OtherPixels starts at the first stored row, which is the
			// bottom row of a bottom-up BMP. Exactly 100 changed pixels in both the bottom 10 and
			// bottom 50 rows matches the 10x10 mark image, and more pixels change higher up.
			Assert.Equal(100, Site.OtherPixels(image, 10));
			Assert.Equal(100, Site.OtherPixels(image, 50));
			Assert.True(Site.OtherPixels(image, 100) > 100);
			// The 200x100 upload becomes a 40x20 thumbnail, keeping the 2:1 ratio. Header offsets
			// 18 and 22 hold the width and height.
			byte[] thumbnail = File.ReadAllBytes(site.Root + url + "_thumb.bmp");
			Assert.Equal(40, BitConverter.ToInt32(thumbnail, 18));
			Assert.Equal(20, BitConverter.ToInt32(thumbnail, 22));
		}

		[Fact]
		public void RefusedUploadsAlertAndStoreNothing()
		{
			string upload = Path.Combine(site.Root, "upload");
			// Counts the files under the upload folder beforehand, to prove afterwards that no
			// refused upload wrote anything.
			int files = Directory.GetFiles(upload, "*", SearchOption.AllDirectories).Length;
			Assert.Contains("\\n支持的格式有（gif|jpg|jpeg|bmp|png）", Upload("type=image&" + Site.Query + "standard", "notes.txt", Encoding.ASCII.GetBytes("notes")));
			// A 200x200 24-bit BMP is 54 + 600*200 = 120054 bytes, which is over the test style's
			// 102400-byte limit.
			Assert.Contains("你上传的文件总大小超出了最大限制（100KB）", Upload("type=image&" + Site.Query + "test", "big.bmp", Site.Bmp(200, 200)));
			// A zero-byte file is refused as if no file had been chosen.
			Assert.Contains("请选择有效的上传文件！", Upload("type=image&" + Site.Query + "standard", "empty.bmp", new byte[0]));
			// A missing type and an unknown style are each refused.
			Assert.Contains("无效的类型ID号", Upload(Site.Query + "standard", "red.bmp", Site.Bmp(60, 30)));
			Assert.Contains("无效的样式ID号", Upload("type=image&" + Site.Query + "none", "red.bmp", Site.Bmp(60, 30)));
			Assert.Equal(files, Directory.GetFiles(upload, "*", SearchOption.AllDirectories).Length);
		}

		[Fact]
		public void RemoteImagesAreDownloadedAndTheHtmlRewrittenButNotFromInternalAddressesOrWhenMissing()
		{
			byte[] image = Site.Bmp(60, 30);
			File.WriteAllBytes(Path.Combine(site.Root, "it's.bmp"), image);
			// The same server, reached through the machine's network address instead of 127.0.0.1.
			string remote = site.Url.Replace("127.0.0.1", Site.Host);
			string answer = site.Post(Site.Editor + "Upload.aspx?action=remote&type=remote&" + Site.Query + "standard",
				Site.Form("ElnoLio_HtmlEditor_UploadText", "<p><img src=\"" + site.Url + "/it's.bmp\"> <img src=\"" + remote + "/missing.bmp\"> <img src=\"" + remote + "/it's.bmp\"></p>"));
			Match local = Regex.Match(answer, "value=\"&lt;p&gt;&lt;img src=&quot;" + site.Url + "/it's.bmp&quot;&gt; &lt;img src=&quot;" + remote + "/missing.bmp&quot;&gt; &lt;img src=&quot;(/upload/-1/images/\\d+\\.bmp)&quot;&gt;&lt;/p&gt;\"");
			Assert.True(local.Success, answer);
			Assert.Equal(image, File.ReadAllBytes(site.Root + local.Groups[1].Value));
			// The downloaded name is reported with a leading bar and an escaped apostrophe.
			Assert.Contains("<script language=javascript>parent.setHTML(UploadText.value);try{parent.addUploadFile('|it\\u0027s.bmp', ", answer);
			Assert.EndsWith("parent.remoteUploadOK();</script>", answer);
		}

		[Fact]
		public void ImageBrowserListsBrowsesAndDeletes()
		{
			// The 2x2 image is a 54-byte header plus two rows padded from 6 to 8 bytes, giving the
			// 70 bytes shown in the listing.
			string album = Path.Combine(site.Root, "upload/-1/images/album");
			Directory.CreateDirectory(album);
			File.WriteAllBytes(Path.Combine(album, "a.bmp"), Site.Bmp(2, 2));
			string action = Site.Editor + "ImageAction.aspx?" + Site.Query + "standard";
			string list = site.Get(action);
			Assert.Contains("parent.Images.Add('/upload/-1/images/album/', 'album', 'directorySize', 'GetDirectoryChild');", list);
			// Each browser action is a postback that reuses the listing's hidden fields and sets
			// ID_Action and its target path.
			string child = site.Post(action, Site.Fields(list, "ID_Action", "GetDirectoryChild", "ID_Directory", "/upload/-1/images/album/"));
			// Inside a subfolder the first entry leads up a level. At the images root no such
			// entry appears.
			Assert.Contains("parent.Images.Add('/upload/-1/images/', 'Up One Level', 'directorySize', 'GetDirectoryParent');", child);
			Assert.Contains("parent.Images.Add('/upload/-1/images/album/a.bmp', 'a.bmp', '70 Bytes', null,'/upload/-1/images/album/a.bmp');", child);
			string parent = site.Post(action, Site.Fields(child, "ID_Action", "GetDirectoryParent", "ID_Directory", "/upload/-1/images/"));
			Assert.Contains("'album', 'directorySize', 'GetDirectoryChild'", parent);
			Assert.DoesNotContain("Up One Level", parent);
			site.Post(action, Site.Fields(parent, "ID_Action", "DeleteFile", "ID_DeleteFilePath", "/upload/-1/images/album/a.bmp"));
			Assert.False(File.Exists(Path.Combine(album, "a.bmp")));
		}

		[Fact]
		public void ImageBrowserKeepsToTheUploadFolderAndEncodesWhatIsPosted()
		{
			string album = Path.Combine(site.Root, "upload/-1/images/album2");
			Directory.CreateDirectory(album);
			File.WriteAllBytes(Path.Combine(album, "a.bmp"), Site.Bmp(2, 2));
			File.WriteAllBytes(Path.Combine(site.Root, "upload/-1/keep.bmp"), Site.Bmp(2, 2));
			string action = Site.Editor + "ImageAction.aspx?" + Site.Query + "standard";
			string list = site.Get(action);
			// A file outside the style's images folder is not deleted, and a folder outside it is
			// neither listed nor created.
			site.Post(action, Site.Fields(list, "ID_Action", "DeleteFile", "ID_DeleteFilePath", "/upload/-1/keep.bmp"));
			Assert.True(File.Exists(Path.Combine(site.Root, "upload/-1/keep.bmp")));
			Assert.DoesNotContain("parent.Images.Add", site.Post(action, Site.Fields(list, "ID_Action", "GetDirectoryChild", "ID_Directory", "/upload/-1/other/folder/")));
			Assert.False(Directory.Exists(Path.Combine(site.Root, "upload/-1/other")));
			// ID_ContentPath prefixes the listed file URLs. Its quotes are escaped in the script
			// and HTML-encoded when written back into its field.
			string quoted = site.Post(action, Site.Fields(list, "ID_Action", "GetDirectoryChild", "ID_Directory", "/upload/-1/images/album2/", "ID_ContentPath", "/it's \"a\"/"));
			Assert.Contains("null,'/it\\u0027s \\\"a\\\"/album2/a.bmp');", quoted);
			Assert.Contains("name=\"ID_ContentPath\" value=\"/it&#39;s &quot;a&quot;/\"", quoted);
		}

		[Fact]
		public void DialogPageFillsThePathsOfTheStyleAndRedirectsAFilenameWithAQuery()
		{
			string dialog = site.Get(Site.Editor + "HtmlHandler.aspx?filename=img.htm&" + Site.Query + "standard");
			// The dialog shows the standard style's upload folder and its 1024 KB limit, and
			// passes the style and config file to both iframes.
			Assert.Contains("上传目录：/upload/-1/images/，图片最大 1024 KB", dialog);
			Assert.Contains("<iframe id=\"Upload\" src=\"Upload.aspx?type=image&amp;style=standard&amp;configfile=/config/\"", dialog);
			Assert.Contains("<iframe id=\"Browser\" src=\"ImageAction.aspx?style=standard&amp;configfile=/config/\"", dialog);
			// A filename carrying its own query is answered with a 302 to the handler, with that
			// query moved into the URL and the config file and style appended.
			var redirect = site.Http.GetAsync(site.Url + Site.Editor + "HtmlHandler.aspx?filename=" + Uri.EscapeDataString("img.htm?mode=1") + "&" + Site.Query + "standard").Result;
			Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
			Assert.EndsWith("HtmlHandler.aspx?filename=img.htm&mode=1&configfile=/config/&style=standard", redirect.Headers.Location.ToString());
		}
	}
}
