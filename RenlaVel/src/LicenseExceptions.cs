using System;

namespace RenlaVel
{
    /// <summary>
    /// Thrown by ThrowIfInactive when the licence's verify period has expired or it is out of the box.
    /// </summary>
    [Serializable]
    public class LicenseExpiredException : Exception
    {
    }

    /// <summary>
    /// Thrown by ThrowIfInactive when the licence is invalid.
    /// </summary>
    [Serializable]
    public class LicenseInvalidException : Exception
    {
    }
}
