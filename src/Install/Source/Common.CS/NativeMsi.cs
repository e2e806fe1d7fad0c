/*
 * Resolves an installed component's path through Windows Installer and turns Win32 error codes
 * into text. ProvideComponent fills a 512-character buffer, retries once with a larger one when
 * the first call returns 234, and throws with GetSystemMessage's text on any other nonzero result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Caltanex.Common
{
	internal class NativeMsi
	{
		[DllImport("kernel32.dll", SetLastError=true)]
		internal static extern 
			uint FormatMessage( uint dwFlags, IntPtr lpSource, 
			                    uint dwMessageId, uint dwLanguageId, 
			                    StringBuilder lpBuffer, uint nSize, 
			                    IntPtr Arguments);

		[DllImport("msi.dll", CharSet=CharSet.Unicode)]
		internal static extern 
			uint MsiProvideComponent( string szProduct,
				string szFeature, string szComponent, uint dwInstallMode,
				StringBuilder lpPathBuf, ref uint cchPathBuf);

		internal static string ProvideComponent(string product, string feature, string component)
		{
			try
			{
				StringBuilder sb = new StringBuilder(512);
				uint mode	     = 0;
				uint length	     = (uint)sb.Capacity;

				// On entry, length is the buffer capacity, and the call overwrites it with the
				// path's character count.
				uint retVal = MsiProvideComponent(product, feature, component, mode, sb, ref length);
				if (retVal == 234)
				{
					// The returned count excludes the terminating null, so one is added before
					// resizing and retrying; a count of 600 becomes 601.
					sb.Capacity = (int)++length;
					retVal = MsiProvideComponent(product, feature, component, mode, sb, ref length);
				}
				if (retVal != 0 )
					throw new ApplicationException(GetSystemMessage(retVal));

				return sb.ToString();
			}
			catch (Exception)
			{
				throw;
			}
		}
		
		internal static string GetSystemMessage( uint errorCode )
		{
			StringBuilder 	sb 			= new StringBuilder(1024);
			const uint		FLAGS 		= 0x00001000 | 0x00000200; 
			uint 			dwResult 	= FormatMessage(FLAGS, IntPtr.Zero, errorCode, 0,
											sb, (uint)sb.Capacity, IntPtr.Zero);
			// A zero result from FormatMessage means no text was produced, so null is returned.
			if (dwResult != 0)
				return sb.ToString().Trim();
			return null;
		}
	}
}
