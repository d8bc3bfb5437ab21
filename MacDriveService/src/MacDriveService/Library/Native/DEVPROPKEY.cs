/*
 * Defines the native device property key layout, a format GUID plus property id, and the key that
 * tags the license block sent to the drivers.
 */
using System;
using System.Runtime.InteropServices;

namespace MacDriveService.Library.Native
{
	[StructLayout(LayoutKind.Sequential, Pack = 0)]
	public struct DEVPROPKEY
	{
		public Guid fmtid;
		public UInt32 pid;
	}

	public static class DEVPROPKEYS
	{
		public static DEVPROPKEY MACDRIVE_PROPERTY_LICENSE_INFORMATION = new DEVPROPKEY
		{
			pid = 0,
			fmtid = Guid.Parse("5CA19593-0EF3-4095-83E1-31CFE937BABB")
		};
	}
}
