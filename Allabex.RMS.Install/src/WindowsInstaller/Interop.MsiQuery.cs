/*
 * Declares the constants and UI callback delegate type for Windows Installer interop; each enum
 * holds only the values it lists.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
	public enum MsiError
	{
		NoError = 0,
		NoMoreItems = 259,
		UnknownProduct = 1605
	}
	public delegate int MsiInstallUIHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPTStr)] string message);
	public enum MsiInstallUILevel
	{
		None = 2,
		SourceResOnly = 256
	}
	[Flags]
	public enum MsiInstallLogMode
	{
		None = 0,
		FatalExit = 1,
		Error = 2,
		Warning = 4,
		User = 8,
		Info = 16,
		Progress = 1024,
		PropertyDump = 1024,
		ActionStart = 256,
		ActionData = 512,
		CommonData = 2048,
		ShowDialog = 16384,
		/// <summary>
		/// Sum of FatalExit, Error, Warning, User, ActionStart, ActionData, Progress, CommonData
		/// and ShowDialog: 15 + 256 + 512 + 1024 + 2048 + 16384 = 20239; Info is left out.
		/// </summary>
		ExternalUI = 20239
	}
	public enum MsiLogAttribute
	{
		FlushEachLine = 2
	}
	public enum MsiDbPersistMode
	{
		ReadOnly = 0
	}
	public enum MsiColInfoType
	{
		Names
	}
}
