using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Lanlato.Data.Library.HtmlEditor.Tests
{
	/// <summary>
	/// One Site serves every class in the "site" collection. Tests share one server and one Root,
	/// and files they add stay for later tests.
	/// </summary>
	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site> { }

	// A copy of the example site, started by example/start.sh on a port of its own, with a style "test" of its own
	public class Site : IDisposable
	{
		public const string Editor = "/client_scripts/E3.HtmlEditor/";
		public const string Query = "configfile=/config/&style=";
		public readonly string Root = Path.Combine(Path.GetTempPath(), "lanlato-" + Guid.NewGuid().ToString("N"));
		public readonly string Url;
		// this machine's own address on its network, which the remote image download does not refuse as internal
		public static readonly string Host = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
			.SelectMany(n => n.GetIPProperties().UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
		/// <summary>
		/// Redirects are not followed, so a test can check a 302 and its Location.
		/// </summary>
		public readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
		readonly Process host;

		public Site()
		{
			string repo = AppContext.BaseDirectory;
			// Walks up from the test binaries. If no folder has example/start.sh, GetDirectoryName
			// ends at null and Path.Combine throws.
			while (!File.Exists(Path.Combine(repo, "example", "start.sh")))
				repo = Path.GetDirectoryName(repo);
			Directory.CreateDirectory(Root);
			foreach (string file in new[] { "Default.aspx", "web.config" })
				File.Copy(Path.Combine(repo, "example", file), Path.Combine(Root, file));
			// Port 0 lets the system pick a free port. The listener is stopped so the server can
			// bind it, and nothing keeps it reserved in between.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Url = "http://127.0.0.1:" + port;
			var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
			foreach (string argument in new[] { Path.Combine(repo, "example", "start.sh"), port.ToString(), Root })
				start.ArgumentList.Add(argument);
			host = Process.Start(start);
			string line;
			// Waits until the script prints the URL. If output ends first, line is null and the
			// assertion fails.
			while ((line = host.StandardOutput.ReadLine()) != null && !line.Contains(Url)) { }
			Assert.NotNull(line);

			// the test style: dated folder, text and image watermark, thumbnail, 100 KB images, no toolbar
			File.WriteAllBytes(Path.Combine(Root, "mark.bmp"), Bmp(10, 10, 0));
			string styles = Path.Combine(Root, "config", "Style.xml");
			XDocument doc = XDocument.Load(styles);
			// The first style is copied, so "test" keeps all of its settings except those set
			// here.
			XElement test = new XElement(doc.Root.Element("Style"));
			// Each of these elements must exist in the copied style, or Element returns null and
			// the assignment throws.
			foreach (var (name, value) in new[] { ("S_Name", "test"), ("S_UploadDir", "/upload/test/"), ("S_AutoDir", "2"), ("S_ImageWaterMarkText", "Lanlato"), ("S_ThumbnailImageWidth", "40"), ("S_ImageSize", "100"), ("S_WaterMarkAlign", "RightBottom") })
				test.Element(name).Value = value;
			test.Add(new XElement("S_WaterMarkImagePath", "/mark.bmp"));
			doc.Root.Add(test);
			doc.Save(styles);
			Get("/Default.aspx");
		}

		public string Get(string path) => Http.GetStringAsync(Url + path).Result;
		public string Post(string path, HttpContent content) => Http.PostAsync(Url + path, content).Result.Content.ReadAsStringAsync().Result;

		public static FormUrlEncodedContent Form(params string[] pairs) =>
			new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));

		// the hidden fields of a page, as its form posts them, with some values changed
		public static FormUrlEncodedContent Fields(string page, params string[] pairs)
		{
			// Values are HTML-decoded so they post as a browser would. A name that occurs twice
			// makes ToDictionary throw.
			var fields = Regex.Matches(page, "name=\"(\\w+)\"(?: id=\"\\w+\")? value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
			for (int i = 0; i < pairs.Length; i += 2)
				fields[pairs[i]] = pairs[i + 1];
			return new FormUrlEncodedContent(fields);
		}

		// a 24-bit BMP of one colour, written byte by byte
		public static byte[] Bmp(int width, int height, byte red = 200)
		{
			// Rows are padded to a multiple of 4 bytes: width 10 gives 30 bytes, padded to 32.
			int row = (width * 3 + 3) / 4 * 4;
			// 54 bytes is the 14-byte file header plus the 40-byte info header.
			byte[] bmp = new byte[54 + row * height];
			bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
			BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
			// A positive height stores rows bottom-up, so the first row in the file is the bottom
			// of the image.
			foreach (var (offset, value) in new[] { (10, 54), (14, 40), (18, width), (22, height), (26, 1), (28, 24) })
				BitConverter.GetBytes(value).CopyTo(bmp, offset);
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					new byte[] { 30, 30, red }.CopyTo(bmp, 54 + y * row + x * 3);
			return bmp;
		}

		// how many pixels of the bottom rows of a 24- or 32-bit BMP differ from the colour of Bmp()
		public static int OtherPixels(byte[] bmp, int rows)
		{
			// The data offset is read from the header instead of assuming 54, since the file may
			// come from the server.
			int start = BitConverter.ToInt32(bmp, 10), width = BitConverter.ToInt32(bmp, 18);
			// Bit count 24 gives 3 bytes per pixel, and 32 gives 4.
			int size = BitConverter.ToInt16(bmp, 28) / 8, row = (width * size + 3) / 4 * 4, other = 0;
			for (int y = 0; y < rows; y++)
				for (int x = 0; x < width; x++)
				{
					int i = start + y * row + x * size;
					if (bmp[i] != 30 || bmp[i + 1] != 30 || bmp[i + 2] != 200)
						other++;
				}
			return other;
		}

		public void Dispose()
		{
			// Kill(true) ends the whole process tree, including the server that bash started.
			host.Kill(true);
			Directory.Delete(Root, true);
		}
	}
}
