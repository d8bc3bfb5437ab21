/*
 * Signals that an image file matches no supported format. The mounting window catches it to show a
 * format-specific message.
 */
using System;

namespace DmgMounter
{
	[Serializable]
	internal class UnrecognizedImageFormatException : Exception
	{
		public UnrecognizedImageFormatException()
		{
		}
	}
}
