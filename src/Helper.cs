/*
 * Supports an HTML editor hosted in ASP.NET. It copies embedded files (a web.config and the
 * Button, Style and ToolBar XML configs) to disk, loads the XML configs into application state
 * under their virtual path, and later finds button, style and toolbar nodes by using the
 * "configfile" query-string value as that key. Path helpers turn virtual paths into root-relative
 * or absolute URLs through Context, which throws outside a request. Manager caches one
 * ResourceManager per resource name, and GetResx reads localized text through it.
 * InitConfigFile(path) must run with that same path before the lookup methods, which cast and
 * index the stored table directly.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Xml;
using System.Resources;
using System.Threading;
using System.Collections;
using Lanlato.Data.Library.HtmlEditor.Core;

namespace Lanlato.Data.Library.HtmlEditor
{
	internal class Helper
	{
		/// <summary>
		/// Set after InitResources has run. It is tested both outside and inside the lock, so later
		/// calls skip the lock and the file compare.
		/// </summary>
		static bool resinited=false;
		/// <summary>
		/// Caches the major version string. It stays null until Version is first read.
		/// </summary>
		static string __version;

		/// <summary>
		/// Returns the parent of the B_Code element whose text equals code, i.e. the Button element
		/// itself. It returns null when the Button document is absent or nothing matches. If no
		/// table is stored under the configfile key, configs is null and indexing it throws.
		/// </summary>
		public static XmlNode GetButtonNode(string code) 
		{
			HttpContext current=Context;
			string configfile=Context.Request.QueryString["configfile"];
			Hashtable configs=(Hashtable)current.Application[configfile];
			XmlDocument xDoc=configs["Button"] as XmlDocument;
			// The XPath is evaluated once to test for a match and again to take ParentNode.
			if(xDoc==null || xDoc.SelectSingleNode("/Root/Button/B_Code[text()='"+code+"']")==null) 
				return null;
			else
				return xDoc.SelectSingleNode("/Root/Button/B_Code[text()='"+code+"']").ParentNode;
		}
		/// <summary>
		/// Works like GetButtonNode, but matches S_Name text in the Style document and returns the
		/// enclosing Style element.
		/// </summary>
		public static XmlNode GetStyleNode(string name) 
		{
			HttpContext current=Context;
			string configfile=Context.Request.QueryString["configfile"];
			Hashtable configs=(Hashtable)current.Application[configfile];
			XmlDocument xDoc=configs["Style"] as XmlDocument;
			if(xDoc==null || xDoc.SelectSingleNode("/Root/Style/S_Name[text()='"+name+"']")==null) 
				return null;
			else
				return xDoc.SelectSingleNode("/Root/Style/S_Name[text()='"+name+"']").ParentNode;
		}
		/// <summary>
		/// Unlike the other lookups, returns the matching S_Name elements themselves rather than
		/// their parents. The list is empty when nothing matches; the method returns null only when
		/// the ToolBar document is missing.
		/// </summary>
		public static XmlNodeList GetToolBarNodeList(string s_name)
		{
			HttpContext current=Context;
			string configfile=Context.Request.QueryString["configfile"];
			Hashtable configs=(Hashtable)current.Application[configfile];
			XmlDocument xDoc=configs["ToolBar"] as XmlDocument;
			if(xDoc==null) 
				return null;
			else
			{
				return xDoc.SelectNodes("/Root/ToolBar/S_Name[text()='"+s_name+"']");
			}
		}

		/// <summary>
		/// 根据指定的 Resx 文件名获取 Resx 文件。
		/// </summary>
		/// <param name="filename">Resx 文件名</param>
		/// <returns>Resx 文件</returns>
		public static StringBuilder GetResx(string filename) 
		{
			// Slashes become dots and the name is lowercased to form the resource set name, then
			// its "Content" entry is read. For example, "Dialog/Insert.htm" becomes
			// "dialog.insert.htm".
			filename=System.Text.RegularExpressions.Regex.Replace(filename,"/",".");
			return new StringBuilder(Manager.GetString(filename.ToLower(),"Content",Thread.CurrentThread.CurrentCulture));
		}
		/// <summary>
		/// 格式化文件大小
		/// </summary>
		public static string GetFormatFileLengthString(double size)
		{
			// Thresholds are 1048576 and 1024, with two decimals. For example, 1536 gives "1.5
			// KB", 3000000 gives "2.86 M", and 500 gives "500 Bytes".
			if(size>=1024*1024)
				return Math.Round(size/(1024*1024),2)+" M";
			else if(size>=1024)
				return Math.Round(size/(1024),2)+" KB";
			else
				return size+" Bytes";
		}
		/// <summary>
		/// 根据指定的文件名获取嵌入的图片文件。
		/// </summary>
		/// <param name="filename">图片文件名</param>
		/// <returns>指定的图片文件</returns>
		public static System.Drawing.Image GetImage(string filename) 
		{
			byte[] fileContent=Core.Resx.LoadFile(filename);
			// A null or zero-length result is reported as an ArgumentNullException carrying the
			// requested filename.
			if(fileContent==null||fileContent.Length.Equals(0))
				throw new ArgumentNullException("filename","isn`t find "+filename);
			return System.Drawing.Image.FromStream(new System.IO.MemoryStream(fileContent));
		}
		/// <summary>
		/// 获取当前的 HttpContext    
		/// </summary>
		public static System.Web.HttpContext Context
		{
			get
			{
				// Every member that touches the request, server or application state goes through
				// here, so calling them outside a web request throws.
				System.Web.HttpContext current=System.Web.HttpContext.Current;
				if(current==null)
					throw new Exception("HttpContext not found");
				return current;
			}
		}
		/// <summary>
		/// 编辑器的主版本号
		/// </summary>
		public static string Version
		{
			get
			{
				if(__version==null)
					__version=typeof(Helper).Assembly.GetName().Version.Major.ToString();
				return __version;
			}
		}
		/// <summary>
		/// 将相对路径转换成基于域的路径
		/// </summary>
		public static string RelativePath2RootPath(string path)
		{
			if(path.Trim().Equals(string.Empty))
				return string.Empty;
			string filepath=Context.Server.MapPath(path);
			string apppath=Context.Request.ApplicationPath;
			apppath=apppath.StartsWith("/")?apppath.Substring(1):apppath;
			string maprootpath=Context.Server.MapPath(Context.Request.ApplicationPath);
			
			// Drops a trailing separator so the next step takes the last folder name instead of an
			// empty string.
			if(maprootpath.LastIndexOf(Path.DirectorySeparatorChar).Equals(maprootpath.Length-1))
				maprootpath=maprootpath.Substring(0,maprootpath.Length-1);

			maprootpath=maprootpath.Substring(maprootpath.LastIndexOf(Path.DirectorySeparatorChar)+1);

			string p=filepath.Substring(filepath.IndexOf(maprootpath));
			// For a root application, apppath is empty, so no slash is prefixed here. Replacing
			// the folder name with "" then leaves "/up/a.jpg".
			if(!apppath.Trim().Equals(string.Empty))
			{
				p="/"+p.Replace(@"\","/");
			}
			else
			{
				p=p.Replace(@"\","/");
			}
			return p.Replace(maprootpath,apppath);
		}
		/// <summary>
		/// 根据域的路径构造出完整的路径
		/// </summary>
		public static string RootPath2DomainPath(string path)
		{
			if(path.Trim().Equals(string.Empty))
				return string.Empty;
			string host=Context.Request.Url.Host;
			if(!Context.Request.Url.IsDefaultPort)
				host=host+":"+Context.Request.Url.Port;
			return Context.Request.Url.Scheme+"://"+host+RelativePath2RootPath(path);
		}

		/// <summary>
		/// 获取编辑器的资源文件
		/// </summary>
		public static string ResolvePath(string path)
		{
			// Trims the trailing slash of ApplicationPath so that a root "/" gives an empty
			// prefix. For example, with application "/app", "/x.js" gives
			// "/app/client_scripts/E3.HtmlEditor/x.js".
			if(path.Trim().Equals(string.Empty))
				return string.Empty;
			string apppath=Context.Request.ApplicationPath;
			if(apppath.EndsWith("/"))
				apppath=apppath.Substring(0,apppath.Length-1);
			return apppath+"/client_scripts/E3.HtmlEditor"+path;
		}

		/// <summary>
		/// 初始化嵌入的资源
		/// </summary>
		internal static void InitResources() 
		{
			// Uses double-checked locking on the Helper type. The embedded web.config is written
			// into the editor script folder unless an identical file is already there.
			if(resinited.Equals(false))
			{
				lock(typeof(Helper))
				if(resinited.Equals(false))
				{
					// ResolvePath("/") ends in a slash, so this maps the editor script folder
					// itself.
					string path=Context.Server.MapPath(ResolvePath("/"));
					string cnfile=@"web.config";
					string cnpath=Path.Combine(path,cnfile);

					//保存WebConfig的配置文件
					byte[] content=Core.Resx.LoadFile("/"+cnfile);
					// A missing, unreadable or differing file all give false here, so the embedded
					// copy is written in each of those cases.
					if(!IsFileExists(cnpath,content))
					{
						if(!Directory.Exists(path))
							Directory.CreateDirectory(path);
						// FileMode.Create truncates an existing file before the embedded bytes are
						// written.
						using(FileStream newfile=new FileStream(cnpath,FileMode.Create,FileAccess.Write))
						{
							newfile.Write(content,0,content.Length);
							newfile.Close();
						}
					}
				}
				resinited=true;
			}
		}
		/// <summary>
		/// 判断指定的文件是否存在
		/// </summary>
		/// <param name="filepath">文件的路径</param>
		/// <param name="bs">文件的字节数组</param>
		/// <returns></returns>
		private static bool IsFileExists(string filepath,byte[] bs)
		{
			// Compares a disk file with a byte array: first the lengths, then byte by byte. Any
			// exception while opening or reading counts as "not the same file".
			byte[] filebytes;
			try
			{
				using(FileStream file=new FileStream(filepath,FileMode.Open,FileAccess.Read))
				{
					filebytes=new byte[file.Length];
					file.Read(filebytes,0,filebytes.Length);
					file.Close();
				}
			}
			catch
			{
				return false;
			}
			if(filebytes.Length!=bs.Length)
				return false;
			for(int i=0;i<filebytes.Length;i++)
			{
				if(filebytes[i]!=bs[i])
					return false;
			}
			return true;
		}
		/// <summary>
		/// 初始化编辑器的配置文件：Button、Style、ToolBar
		/// </summary>
		internal static void InitConfigFile(string filename,string path)
		{
			// Unlike InitResources, this writes the embedded file only when none exists, so edits
			// already made on disk are kept. A leading slash is added so that "Button.xml" is
			// loaded as "/Button.xml".
			string directory=Context.Server.MapPath(path);
			string cnpath=Path.Combine(directory,filename);

			//保存配置文件
			lock(typeof(Helper))
			if(!File.Exists(cnpath))
			{
				if(!Directory.Exists(directory))
					Directory.CreateDirectory(directory);
				using(FileStream newfile=new FileStream(cnpath,FileMode.Create,FileAccess.Write))
				{
					byte[] content=Core.Resx.LoadFile((filename.StartsWith("/")?filename:"/"+filename));
					newfile.Write(content,0,content.Length);
					newfile.Close();
				}
			}
		}
		/// <summary>
		/// 初始化配置文件，并保存到程序级别缓存中
		/// </summary>
		public static void InitConfigFile(string path)
		{
			// The three files are made sure to exist on disk before they are loaded below.
			// Otherwise Load would fail on a first run.
			InitConfigFile("Button.xml",path);
			InitConfigFile("Style.xml",path);
			InitConfigFile("ToolBar.xml",path);

			//添加编辑器配置文件至缓存
			Hashtable configfiles=new Hashtable();

			XmlDocument doc=new XmlDocument();
			doc.Load(Context.Server.MapPath(Path.Combine(path,"Button.xml")));
			configfiles.Add("Button",doc);

			XmlDocument doc1=new XmlDocument();
			doc1.Load(Context.Server.MapPath(Path.Combine(path,"Style.xml")));
			configfiles.Add("Style",doc1);
			
			XmlDocument doc2=new XmlDocument();
			doc2.Load(Context.Server.MapPath(Path.Combine(path,"ToolBar.xml")));
			configfiles.Add("ToolBar",doc2);

			// Each call builds a fresh table and stores it under path, replacing any earlier one,
			// so edits on disk take effect on the next call. The path string is the key the
			// lookups later read from the configfile query value.
			if(Context.Application[path]==null)
			{
				Context.Application.Lock();
				Context.Application.Add(path,configfiles);
				Context.Application.UnLock();
			}
			else
			{
				Context.Application.Lock();
				Context.Application[path]=configfiles;
				Context.Application.UnLock();
			}
		}
		/// <summary>
		/// 根据标志返回目录
		/// </summary>
		public static string CreateDateTimeDirectory(string sign)
		{
			// "1" gives the year, "2" gives year-month and "3" gives year-month-day, with the
			// month and day padded to two digits. "0" and any other value give an empty string,
			// meaning no date folder.
			string path=string.Empty;
			if(sign.Equals("0"))
			{
			}
			else if(sign.Equals("1"))
			{
				path=DateTime.Now.Year.ToString();
			}
			else if(sign.Equals("2"))
			{
				path=DateTime.Now.Year.ToString()+"-"+DateTime.Now.Month.ToString("00");
			}
			else if(sign.Equals("3"))
			{
				path=DateTime.Now.Year.ToString()+"-"+DateTime.Now.Month.ToString("00")+"-"+DateTime.Now.Day.ToString("00");
			}
			return path;
		}
		/// <summary>
		/// 获取字符串的长度-与数据库长度相同
		/// </summary>
		public static int GetStringLength(string str)
		{
			// Counts each character encodable in ASCII as 1 and every other character as 2.
			// Encoding.ASCII turns unencodable characters into '?' (63), which is why real '?'
			// characters are first turned into spaces. For example, "a中?" becomes bytes 97,63,32,
			// which gives 1+2+1=4.
			int l=0;
			//不能编码的字符编为问号，原有的问号先换为空格，只按单字节计
			byte[] b=System.Text.Encoding.ASCII.GetBytes(str.Replace('?',' '));
			for(int i=0;i<b.Length;i++)
			{
				if(b[i].Equals(63))
					l+=1;
				l+=1;
			}
			return l;
		}
		/// <summary>
		/// 随机返回指定长度的正数
		/// </summary>
		public static int GetRandomNext(int Length)
		{
			// Collects the characters of a new Guid string that pass isNumber, takes the first
			// Length of them, and parses the result. A Length of zero or below fails in Substring
			// or Parse.
			if(Length>9)
				throw new IndexOutOfRangeException("Length的长度不能大于10");
			Guid g=Guid.NewGuid();
			string code="";
			for(int i=0;i<g.ToString().Length;i++)
			{
				if(isNumber(g.ToString()[i]))
					code+=g.ToString()[i];
			}
			// isNumber also accepts '-', so the dashes collected above are removed here before
			// digits are counted.
			int result=int.Parse(code.Replace("-","").Substring(0,Length));
			// A leading zero makes the number shorter; for example, "0123" parses to 123, which
			// has length 3 instead of 4. The method then retries with a new Guid until the digit
			// count matches.
			if(!result.ToString().Length.Equals(Length))
				result=GetRandomNext(Length);
			return result;
		}
		/// <summary>
		/// 验证对象是否是数字
		/// </summary>
		public static bool isNumber(object obj)
		{
			// The pattern allows an optional minus followed by zero or more digits, so "", "-" and
			// "-12" all match.
			System.Text.RegularExpressions.Regex re=new System.Text.RegularExpressions.Regex(@"^-?(\d*)$");
			System.Text.RegularExpressions.Match match=re.Match(obj.ToString());
			return match.Success;
		}
		/// <summary>
		/// 过滤指定的标签
		/// </summary>
		public static string DecodeFilter(string html,string filter)
		{
			// Applies one named filter, chosen case-insensitively. An unknown filter name returns
			// html unchanged. Only the tags are removed; the text between them stays.
			switch(filter.ToUpper())
			{
				case "SCRIPT":
					// This pass is case-sensitive, so the case-insensitive loop below removes
					// mixed-case tags such as <SCRIPT> that it misses.
					html=System.Text.RegularExpressions.Regex.Replace(html,@"</?script[^>]*>","");
					System.Text.RegularExpressions.Regex script=new System.Text.RegularExpressions.Regex(@"</?script[^>]*>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m=script.Match(html);
					while(m.Success)
					{
						html=html.Replace(m.Groups[0].ToString(),"");
						m=m.NextMatch();
					}
					//replaces javascript :, jscript :, vbscript :, vbs :
					System.Text.RegularExpressions.Regex script1=new System.Text.RegularExpressions.Regex(@"(javascript|jscript|vbscript|vbs):",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m1=script1.Match(html);
					while(m1.Success)
					{
						// Keeps the scheme word but replaces the ASCII colon with a full-width
						// colon, so "javascript:" no longer reads as a scheme prefix.
						html=html.Replace(m1.Groups[0].ToString(),m1.Groups[1].ToString()+"：");
						m1=m1.NextMatch();
					}
					//事件属性：on 加任一属性名再加 =
					System.Text.RegularExpressions.Regex script2=new System.Text.RegularExpressions.Regex(@"on(mouse|exit|error|click|key|(?<=\bon)\w+(?=\s*=))",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					//每处只包一次
					html=script2.Replace(html,"<I>on$1</I>");
					// Wraps every "&#" in <I> tags, so "&#106;" becomes "<I>&#</I>106;" and no
					// longer forms a numeric character reference.
					System.Text.RegularExpressions.Regex script3=new System.Text.RegularExpressions.Regex("&#",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					html=script3.Replace(html,"<I>&#</I>");
					break;
				case "TABLE":
					// These patterns have no IgnoreCase, so only lowercase table, tr, th and td
					// tags are removed.
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?table[^>]*>","");
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?tr[^>]*>","");
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?th[^>]*>","");
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?td[^>]*>","");
					break;
				case "CLASS":
					// Keeps the tag start and its remainder and drops an unquoted-style class
					// value up to a space, '|', '^' or '>'. For example, <p class=x id=y> becomes
					// <p id=y>.
					System.Text.RegularExpressions.Regex classPattern=new System.Text.RegularExpressions.Regex(@"(<[^>]+) class=[^ |^>]*([^>]*>)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m4=classPattern.Match(html);
					while(m4.Success)
					{
						html=html.Replace(m4.Groups[0].ToString(),m4.Groups[1].ToString()+m4.Groups[2].ToString());
						m4=m4.NextMatch();
					}
					break;
				case "STYLE":
					// Matches only double-quoted style attributes; for example, <p
					// style="color:red" id=y> becomes <p id=y>.
					System.Text.RegularExpressions.Regex stylePattern=new System.Text.RegularExpressions.Regex("(<[^>]+) style=\"[^\"]*\"([^>]*>)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m5=stylePattern.Match(html);
					while(m5.Success)
					{
						html=html.Replace(m5.Groups[0].ToString(),m5.Groups[1].ToString()+m5.Groups[2].ToString());
						m5=m5.NextMatch();
					}
					break;
				case "XML":
					//替换IE5带来的XML标记
					html=System.Text.RegularExpressions.Regex.Replace(html,"<\\?xml[^>]*>","");
					break;
				case "NAMESPACE":
					//替换<st1:chsdate w:st="on" IsLunarDate="False" IsROCDate="False" Day="28" Month="10" Year="2003">10月28日</st1:chsdate>
					html=System.Text.RegularExpressions.Regex.Replace(html,"<\\/?[a-z]+:[^>]*>","");
					break;
				case "FONT":
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?font[^>]*>","");
					break;
				case "MARQUEE":
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?marquee[^>]*>","");
					break;
				case "OBJECT":
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?object[^>]*>","");
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?param[^>]*>","");
					html=System.Text.RegularExpressions.Regex.Replace(html,"</?embed[^>]*>","");
					break;
			}
			return html;
		}
	}

	/// <summary>
	/// 资源管理类：主要用于管理嵌入的资源文件。
	/// </summary>
	public sealed class Manager
	{
		/// <summary>
		/// Maps each resource name to its ResourceManager. Entries are created on first use and
		/// kept for the life of the process.
		/// </summary>
		private static Hashtable _resources;
		/// <summary>
		/// 构造函数。
		/// </summary>
		public Manager()
		{
		}

		/// <summary>
		/// Synchronized on a static method locks on the Manager type, so the table is created and
		/// filled by one thread at a time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		internal static void EnsureResources(string resxName)
		{
			if(_resources==null)
				_resources=new Hashtable();
			try
			{
				if(!_resources.ContainsKey(resxName))
					_resources.Add(resxName,new ResourceManager("Lanlato.Data.Library.HtmlEditor.Files."+resxName,typeof(Manager).Assembly));
			}
			catch{}
		}
		/// <summary>
		/// 获取指定名称的缓存资源的对象。
		/// </summary>
		/// <param name="resxName">缓存资源名称</param>
		/// <param name="name">获取缓存资源中指定的对象名称</param>
		/// <returns>缓存资源的对象</returns>
		public static object GetObject(string resxName,string name)
		{
			// A null culture lets ResourceManager use the current UI culture.
			return GetObject(resxName,name,null);
		}
		/// <summary>
		/// 获取指定名称的缓存资源的对象。
		/// </summary>
		/// <param name="resxName">缓存资源名称</param>
		/// <param name="name">获取缓存资源中指定的对象名称</param>
		/// <param name="culture">缓存资源的语言配置</param>
		/// <returns>缓存资源的对象</returns>
		public static object GetObject(string resxName,string name,System.Globalization.CultureInfo culture)
		{
			EnsureResources(resxName);
			ResourceManager rm=_resources[resxName] as ResourceManager;
			if(rm!=null)
				return rm.GetObject(name,culture);
			return null;
		}
		/// <summary>
		/// 获取指定名称的缓存资源的名称/值。
		/// </summary>
		/// <param name="resxName">缓存资源名称</param>
		/// <param name="name">获取缓存资源中的名称/值对</param>
		/// <returns></returns>
		public static string GetString(string resxName, string name)
		{
			return GetString(resxName,name,null);
		}
		/// <summary>
		/// 获取指定名称的缓存资源的名称/值。
		/// </summary>
		/// <param name="resxName">缓存资源名称</param>
		/// <param name="name">获取缓存资源中的名称/值对</param>
		/// <param name="culture">缓存资源的语言配置</param>
		/// <returns></returns>
		public static string GetString(string resxName,string name,System.Globalization.CultureInfo culture)
		{
			EnsureResources(resxName);
			ResourceManager rm=_resources[resxName] as ResourceManager;
			if(rm!=null)
				return rm.GetString(name,culture);
			// Returns string.Empty, not null, when no manager exists for resxName.
			return string.Empty;
		}
		/// <summary>
		/// 清除使用所有资源。
		/// </summary>
		public static void ReleaseAllResources()
		{
			// Releases the loaded resource sets of each cached manager. The managers themselves
			// stay in the table, so later lookups load the sets again.
			if(_resources!=null)
			{
				foreach(ResourceManager rm in _resources.Values)
				{
					rm.ReleaseAllResources();
				}
			} 
		}
	}
}
