/*
 * Native layout of the license block sent to the drivers: property key, state, expiration as a
 * FILETIME or zero, and reserved space.
 */
using System;
using System.Runtime.InteropServices;

namespace MacDriveService.Library.Native
{
	public enum LICENSE_STATE
	{
		UNKNOWN = 0,
		OK = 1,
		EXPIRED = 2,
	}

	[StructLayout(LayoutKind.Sequential, Pack = 0)]
	public unsafe struct LICENSE_INFORMATION
	{
		public DEVPROPKEY Key;
		public LICENSE_STATE LicenseState;
		public UInt32 Reserved;
		public UInt64 ExpirationTime;
		public fixed UInt32 Reserved2[16];
	}
}
