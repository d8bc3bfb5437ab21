namespace RenlaVel
{
    /// <summary>
    /// The numbers are the licence engine's.
    /// </summary>
    public enum LicenseState
    {
        Unknown = 0,
        Active = 1,
        VerifyPeriodExpired = 2,
        OutOfTheBox = 3,
        Invalid = 4,
    }

    /// <summary>
    /// The licence engine's expiration type.
    /// </summary>
    public enum ExpirationType
    {
    }
}
