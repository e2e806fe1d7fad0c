/*
 * An exception built from a numeric error code, whose message is the system's text for that code,
 * fetched through FormatMessage. MsiFunctions throws it for every failed installer call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Microsoft.WindowsInstaller.NativeExporter
{
	[Serializable()]
	public class InstallerException : SystemException
	{
		public InstallerException(uint errorCode) : base(GetSystemMessage(errorCode)) {}

		[DllImport("kernel32.dll", EntryPoint="FormatMessage", SetLastError=true)]
		internal static extern uint FormatMessage(uint dwFlags, IntPtr lpSource, uint dwMessageId, uint dwLanguageId, StringBuilder lpBuffer, uint nSize, IntPtr Arguments);

		private static string GetSystemMessage(uint errorCode)
		{
			StringBuilder lpBuffer = new StringBuilder(1024);
			if (0 != FormatMessage(0x00001200, IntPtr.Zero, errorCode, 0, lpBuffer, (uint) lpBuffer.Capacity, IntPtr.Zero))
			{
				// Trimmed to remove the trailing line break of system messages; when FormatMessage
				// returns 0 there is no text and the message is null.
				return lpBuffer.ToString().Trim();
			}
			return null;
		}
	}
}
