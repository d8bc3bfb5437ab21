/*
 * Bit flags for license features. LiteFlag is zero, so it sets no bit.
 */
#region Using Directives

using System;

#endregion

namespace MacDrive
{
    [Flags]
    internal enum LicenseFeatures
    {
        LiteFlag = 0x00,
        ProFlag = 0x01,
        XTFlag = 0x02,
        NFRFlag = 0x04,
        ExpiringLicense = 0x80
    }
}
