/*
 * Builds the control code for setting a driver property: unknown device type, function 2118,
 * buffered I/O, any access.
 */
using IXDEFEN.NativeIO;
using FILE_DEVICE = IXDEFEN.NativeIO.FILE_DEVICE;
using METHOD = IXDEFEN.NativeIO.METHOD;
using FILE = IXDEFEN.NativeIO.FILE;

namespace MacDriveService.Library.Native
{
	public static class IOCTL
	{
		public static int MACDRIVE_IOCTL_SET_DRIVER_PROPERTY = Ioctl.CTL_CODE(FILE_DEVICE.UNKNOWN, 2118, METHOD.BUFFERED, FILE.ANY_ACCESS);
	}
}
