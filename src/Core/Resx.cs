using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	/// <summary>
	/// Cache of files embedded in the assembly, keyed by lower-cased path.
	/// </summary>
	internal class Resx
	{
		internal static Hashtable _files = new Hashtable();

		private static Hashtable _asmfiles;

		private static byte[] LoadAssemblyFiles(string filename)
		{
			if (filename == null)
				throw new ArgumentNullException("filename");
			if (!filename.StartsWith("/")) throw new ArgumentException("must starts with '/'", "filename");

			// The rest of this routine looks for embedded files, jpg, htc, and so on.
			// Strip the leading slash, change "/" to "."
			filename = "/" + filename.Remove(0,1).Replace('/', '.');

			// do not trust efficiency of resources.GetObject, but Hashtable lookup should be fast enough
			if (_asmfiles == null)
			{
				// The whole table is built before being assigned, so readers never see a partial
				// one. Concurrent first calls may each build it, and the last assignment stays.
				Hashtable temp = new Hashtable();
				foreach(string resname in typeof(Resx).Assembly.GetManifestResourceNames ())
				{
					if (resname.StartsWith("Lanlato.Data.Library.HtmlEditor.Files."))
					{	
						// to get "Flash.js"
						string key = "/"+resname.Remove(0, "Lanlato.Data.Library.HtmlEditor.Files.".Length);

						// Keys and lookups are both lower-cased, so matching ignores case.
						key = key.ToLower();

						Stream stream = typeof(Resx).Assembly.GetManifestResourceStream(resname);
						byte[] b;
						using(stream)
						{
							b = new Byte[stream.Length];
							stream.Read(b,0,b.Length);
						}
						temp.Add(key, b);
					}
				}
				_asmfiles = temp;
			}
			return (byte[])_asmfiles[filename.ToLower()];
		}

		public static byte[] LoadFile(string filename)
		{
			if (filename == null)
				throw new ArgumentNullException("filename");
			// Keyed by UI culture, culture and name, e.g. "zh-cn:zh-cn:/htmleditor.txt" after
			// lowering.
			string key = CultureInfo.CurrentUICulture + ":" + System.Globalization.CultureInfo.CurrentCulture + ":" + filename;

			key = key.ToLower();
			if (_files.Contains(key)) return (byte[])_files[key];

			byte[] b = LoadAssemblyFiles(filename);

			// Unknown names are cached as null too. Contains then finds the key, and later calls
			// return null without a rescan.
			lock(_files.SyncRoot) _files[key]=b;
			return b;
		}
	}
}
