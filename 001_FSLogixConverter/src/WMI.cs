/*
 * Wraps System.Management access to the root\cimv2 namespace on a named host, using a local path
 * when the host names this machine and a remote \\host scope otherwise.
 */
using System;
using System.Management;

using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;


namespace FSLogix_Converter
{
	class WMI
	{
		// This won't work against our machine class because we are using ManagementClass!!!
		public static ManagementObjectCollection Query(string queryString, string host)
		{
			if (IsHostThisMachine(host))
			{
				ManagementPath path     = new ManagementPath(queryString);
				path.Server             = host;
				path.NamespacePath      = @"\root\cimv2";
				ManagementClass sClass  = new ManagementClass(path);
				return sClass.GetInstances();
			}

			ManagementScope scope   = new ManagementScope(string.Format(@"\\{0}\ROOT\CIMV2", host));
			ManagementPath mPath	= new ManagementPath(queryString);
			scope.Connect();
			ManagementClass mClass	= new ManagementClass(scope, mPath, null);
			return mClass.GetInstances();
		}

		public static bool IsHostThisMachine(string host)
		{
			return (string.Compare(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0 ||
					string.Compare(host, "127.0.0.1") == 0 ||
					string.Compare(host, "localhost") == 0);
		}

		public static string GetBestManagementScope(string host)
		{
			if (IsHostThisMachine(host))
			{
				return @"\root\cimv2";
			}
			return string.Format(@"\\{0}\ROOT\CIMV2", host);
		}

		/// <summary>
		/// Builds an object for the instance path in the scope chosen above, without connecting or
		/// fetching it here.
		/// </summary>
		public static ManagementObject GetInstance(string host, string instancePath)
		{
			ManagementScope scope	= new ManagementScope(WMI.GetBestManagementScope(host));
			ManagementPath path		= new ManagementPath(instancePath);
			ManagementObject obj	= new ManagementObject(scope, path, null);
			return obj;
		}

		/// <summary>
		/// Rethrows any ManagementException whatever its status code; an exception of any other
		/// type returns without effect.
		/// </summary>
		public static void HandleWmiException(Exception ex)
		{
			if (ex is ManagementException)
			{
				switch ((ex as ManagementException).ErrorCode)
				{
					case ManagementStatus.AccessDenied:
						throw (ex);
					case ManagementStatus.InvalidClass:
						throw (ex);
					case ManagementStatus.NotFound:
						throw (ex);
					case ManagementStatus.InvalidParameter:
						throw (ex);
					default:
						throw (ex);
				}
			}
		}
	}
}
