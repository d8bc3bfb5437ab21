using System;

namespace DmgMounter
{
	/// <summary>
	/// MountingWindow reports this as an encrypted image it can't mount.
	/// </summary>
	[Serializable]
	internal class EncryptedImageNotSupportedException : Exception
	{
		public EncryptedImageNotSupportedException()
		{
		}
	}
}
