/*
 * Resolves site virtual paths to disk files through the current HTTP request, then either stamps a
 * watermark onto the source image and overwrites it in its original format, or writes a scaled
 * copy beside it. Both public methods need an active HttpContext and SourceImagePath set first.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;

namespace Lanlato.Drawing
{
	/// <summary>
	/// 图片水印与缩略图：路径为站点的虚拟路径
	/// </summary>
	public class ImageWaterMark
	{
		public enum ImageAlign { LeftTop, LeftBottom, RightTop, RightBottom, Center, CenterTop, CenterBottom }

		public string SourceImagePath { get; set; }
		public string WaterMarkText { get; set; }
		public string WaterMarkImagePath { get; set; }
		public ImageAlign WaterMarkAlign { get; set; }
		public int ThumbnailImageWidth { get; set; }

		/// <summary>
		/// 在原图上画出水印图片（若有），否则画出水印文字，按原格式保存
		/// </summary>
		public void ToWaterMark()
		{
			string path = HttpContext.Current.Server.MapPath(SourceImagePath);
			Bitmap bitmap;
			ImageFormat format;
			using (Image source = Image.FromFile(path))
			{
				format = source.RawFormat;
				// Copying into a new Bitmap lets the source be disposed, releasing the lock
				// Image.FromFile holds on the file so that the later Save can overwrite the same
				// path.
				bitmap = new Bitmap(source);
			}
			using (bitmap)
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					if (WaterMarkImagePath != null && WaterMarkImagePath.Trim().Length > 0)
					{
						using (Image mark = Image.FromFile(HttpContext.Current.Server.MapPath(WaterMarkImagePath)))
							g.DrawImage(mark, new Rectangle(Position(bitmap.Size, mark.Size), mark.Size));
					}
					else
					{
						using (Font font = new Font(FontFamily.GenericSansSerif, 12))
						{
							Point p = Position(bitmap.Size, g.MeasureString(WaterMarkText, font).ToSize());
							// Black is drawn one pixel down and right before white on top, giving
							// a shadow that stays readable on light and dark backgrounds.
							g.DrawString(WaterMarkText, font, Brushes.Black, p.X + 1, p.Y + 1);
							g.DrawString(WaterMarkText, font, Brushes.White, p.X, p.Y);
						}
					}
				}
				bitmap.Save(path, format);
			}
		}

		/// <summary>
		/// 在原图旁生成宽为 ThumbnailImageWidth 的缩略图：名称_thumb.扩展名
		/// </summary>
		public void ToThumbnailImage()
		{
			string path = HttpContext.Current.Server.MapPath(SourceImagePath);
			using (Image source = Image.FromFile(path))
			using (Bitmap thumbnail = new Bitmap(source, ThumbnailImageWidth, source.Height * ThumbnailImageWidth / source.Width))
				thumbnail.Save(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_thumb" + Path.GetExtension(path)), source.RawFormat);
		}

		private Point Position(Size image, Size mark)
		{
			string align = WaterMarkAlign.ToString();
			// The enum name decides both axes: a Left or Right prefix picks x and a Top or Bottom
			// suffix picks y, and anything else centers. For example, CenterBottom with an 800x600
			// image and a 100x50 mark gives (350, 550).
			int x = align.StartsWith("Left") ? 0 : align.StartsWith("Right") ? image.Width - mark.Width : (image.Width - mark.Width) / 2;
			int y = align.EndsWith("Top") ? 0 : align.EndsWith("Bottom") ? image.Height - mark.Height : (image.Height - mark.Height) / 2;
			return new Point(x, y);
		}
	}
}
