/*
 * Bit flags for license feature tiers; Lite is zero, so it is the absence of every bit.
 */
using System;

namespace MacDrive
{
    [Flags]
    enum LicenseFeatures
    {
        LiteFlag = 0,
        ProFlag = 1 << 0,
        XTFlag = 1 << 1,
        NFRFlag = 1 << 2,

        ExpiringLicense = 1 << 7,
    }
}
