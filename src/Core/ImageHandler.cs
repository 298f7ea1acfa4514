/*
 * Streams the image named by the filename parameter, choosing the encoder from the file's
 * extension. The name gets a leading '/' before Helper.GetImage loads it, the image is disposed
 * after writing, and the response is then ended.
 */
using System;
using System.Web;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	class ImageHandler
	{
		internal static void  ImageContent(HttpContext context)
		{
			string imagefilename = null;
			string imageformat = null;

			if(context.Request["filename"] == null)
				throw new ArgumentNullException("filename");
			imagefilename = context.Request["filename"];
			// Upper-cased text after the last dot, e.g. "logo.Png" gives "PNG". Extensions not in
			// the switch write no image bytes.
			imageformat   = imagefilename.Substring(imagefilename.LastIndexOf(".") + 1).ToUpper();
			Image imageUsed =  Helper.GetImage( imagefilename.StartsWith("/") ? imagefilename : "/" + imagefilename);

			using (imageUsed)
			switch (imageformat)
			{
				case "GIF":
					imageUsed.Save(context.Response.OutputStream,ImageFormat.Gif);
					break;
				case "BMP":
					imageUsed.Save(context.Response.OutputStream,ImageFormat.Bmp);
					break;
				case "JPG":
				case "JPEG":
					imageUsed.Save(context.Response.OutputStream,ImageFormat.Jpeg);
					break;
				case "PNG":
					//PNG 编码器需要可定位的流
					System.IO.MemoryStream pngStream = new System.IO.MemoryStream();
					imageUsed.Save(pngStream,ImageFormat.Png);
					pngStream.WriteTo(context.Response.OutputStream);
					break;
				case "ICON":
					imageUsed.Save(context.Response.OutputStream,ImageFormat.Icon);
					break;
			}
			context.Response.End();
		}
	}
}
