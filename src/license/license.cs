/*
 * Grants a component license during design-time use or up to a fixed cutoff time, and refuses it
 * afterwards. GetLicense returns a License that holds the key "+OK"; past the cutoff it throws
 * LicenseException if exceptions are allowed, or otherwise returns null.
 */
using System;
using System.ComponentModel;

namespace Lanlato.Data.Library.HtmlEditor.License
{
	internal class License:System.ComponentModel.License
	{
		private LicenseProvider owner;
		private string key;
		public License(MyLicenseProvider owner, string key)
		{
			this.owner=owner;
			this.key=key;
		}
		public override string LicenseKey
		{
			get
			{
				return key;
			}
		}
		public override void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
	internal class MyLicenseProvider:LicenseProvider
	{
		private DateTime stop=new DateTime(2005,05,30);
		public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions)
		{			
			// Design-time use is licensed whatever the clock says.
			if(context.UsageMode == LicenseUsageMode.Designtime)
			{
				return new License(this,"+OK");
			}			
			DateTime dtnow=DateTime.Now;		
			int compare=DateTime.Compare(dtnow,stop);
			
			// A time before the cutoff, or exactly equal to it, is granted; only a later time is
			// refused.
			if(compare<0)
			{
				return new License(this,"+OK");
			}
			else if(compare==0)
			{
				return new License(this,"+OK");
			}
			else
			{
				if(allowExceptions)
				{
					throw(new LicenseException(type,instance,"Your license is invalid"));
				}
				return null;
			}
		}
	}
}
