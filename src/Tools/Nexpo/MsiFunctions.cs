/*
 * Stores a file as a row of an installer database's Binary table. AddBinaryStream opens the
 * database in transacted mode, AssignStream writes one record that pairs the row name with the
 * file's contents, and only the commit afterwards makes the change permanent. Each nonzero result
 * from an installer call is thrown as an InstallerException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using Microsoft.Win32;

namespace Microsoft.WindowsInstaller.NativeExporter
{
	public class MsiFunctions
	{
		/// <summary>
		/// Every installer call's result is compared against this.
		/// </summary>
		private const uint ERROR_SUCCESS = 0;

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiOpenDatabase")]
		private static extern uint MsiOpenDatabase(string szDatabasePath, IntPtr uiOpenMode, out IntPtr hDatabase);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiDatabaseOpenView")]
		private static extern uint MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr hView);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiCloseHandle")]
		private static extern uint MsiCloseHandle(IntPtr hAny);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiCreateRecord")]
		private static extern IntPtr MsiCreateRecord(uint cParams);

	    [DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiRecordSetStream")]
		private static extern uint MsiRecordSetStream(IntPtr hRecord, uint iField, string szFilePath);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiRecordSetString")]
		private static extern uint MsiRecordSetString(IntPtr hRecord, uint iField, string szValue);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiViewModify")]
		private static extern uint MsiViewModify(IntPtr hView, int iModifyMode, IntPtr hRecord);

		[DllImport("msi.dll", CharSet=CharSet.Unicode, PreserveSig=true, EntryPoint="MsiDatabaseCommit")]
		private static extern uint MsiDatabaseCommit(IntPtr hDatabase);

		public static void AddBinaryStream(string databaseFileName, string streamFileName, string streamName)
		{
			// In transacted mode, changes stay pending until MsiDatabaseCommit succeeds.
			IntPtr msidbOpenModeTransact = new IntPtr(1);
			IntPtr hDatabase;
			uint result = MsiOpenDatabase(databaseFileName, msidbOpenModeTransact, out hDatabase);
			if(result == ERROR_SUCCESS)
			{
				AssignStream(hDatabase, streamFileName, streamName);
				result = MsiDatabaseCommit(hDatabase);
				if(result != ERROR_SUCCESS)
				{
					throw new InstallerException(result);
				}
				else
				{
					MsiCloseHandle(hDatabase);
				}
			}
			else
			{
				throw new InstallerException(result);
			}
		}

		private static void AssignStream(IntPtr hDb, string streamFileName, string streamName)
		{
			uint result;
			IntPtr hDatabaseView;
			// The selected column order fixes the record layout: field 1 is Name and field 2 is
			// Data.
			result = MsiDatabaseOpenView(hDb, "SELECT `Name`, `Data` FROM `Binary`", out hDatabaseView);
			if(result == ERROR_SUCCESS)
			{
				// Two fields, matching the two selected columns.
				IntPtr hRecord = MsiCreateRecord(2);

				result = MsiRecordSetString(hRecord, 1, streamName);
				if(result != ERROR_SUCCESS)
				{
					throw new InstallerException(result);
				}

				// The stream data is read from the file at this path.
				result = MsiRecordSetStream(hRecord, 2, streamFileName);
				if(result != ERROR_SUCCESS)
				{
					throw new InstallerException(result);
				}

				// Assign inserts the row, or overwrites the row that already has the same Name
				// key.
				result = MsiViewModify(hDatabaseView, 3 /* MSIMODIFY_ASSIGN */, hRecord);
				if(result != ERROR_SUCCESS)
				{
					throw new InstallerException(result);
				}

				MsiCloseHandle(hRecord);
				MsiCloseHandle(hDatabaseView);
			}
			else
			{
				throw new InstallerException(result);
			}
		}
	}
}
