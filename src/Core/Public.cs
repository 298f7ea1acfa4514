/*
 * Resolves the portal ID for the request's host from application-state entries and makes sure that
 * portal's upload folders exist. The upload paths in the handlers insert this number after
 * "upload".
 */
using System.Web;
using System.IO;

namespace Lanlato.Data.Library.HtmlEditor.Core
{
	public class Public
	{
		public static int PortalID
		{
			get
			{
				int _portalID=-1;
				try
				{
					string domain = HttpContext.Current.Request.Url.Host;
					string port = HttpContext.Current.Request.Url.Port.ToString() ;
					// Looks up "DNS:" plus the host first, then the host with its port, e.g.
					// "DNS:h:8080". If neither entry exists, or int.Parse throws, _portalID stays
					// -1.
					if(HttpContext.Current.Application["DNS:"+domain]!=null)
						_portalID = int.Parse(HttpContext.Current.Application["DNS:"+domain].ToString());
					else
					{
						domain = domain + ":" + port ;
						if(HttpContext.Current.Application["DNS:"+domain]!=null)
							_portalID = int.Parse(HttpContext.Current.Application["DNS:"+domain].ToString());
					}
				}
				catch{}
				//防止上传文件引发的IO异常
				try
				{
					// Creates /upload/{id} and its Images subfolder when missing; with no match
					// that is /upload/-1. IO errors are swallowed.
					if(!Directory.Exists(HttpContext.Current.Server.MapPath("/upload/"+_portalID)))
						Directory.CreateDirectory(HttpContext.Current.Server.MapPath("/upload/"+_portalID));
					if(!Directory.Exists(HttpContext.Current.Server.MapPath("/upload/"+_portalID+"/Images")))
						Directory.CreateDirectory(HttpContext.Current.Server.MapPath("/upload/"+_portalID+"/Images"));
				}
				catch{}
				return _portalID;
			}
		}
	}
}
