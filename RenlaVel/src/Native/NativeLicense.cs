/*
 * Declares the licence engine's COM types for interop: a factory opens a licence by path, the
 * licence reports its state and starts flows, and a flow is driven through its properties and
 * NextElement.
 */
using RenlaVel.Flow;
using System.Runtime.InteropServices;

namespace RenlaVel.Native
{
    // The licence engine's COM interfaces, in vtable order. Dates are FILETIME ticks, 0 for none.

    [ComImport, Guid("87E69C31-3CD3-4B96-9F6A-BF6E6F02D9F0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface INativeLicenseFactory
    {
        INativeLicense GetLicense([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    [ComImport, Guid("E4ED1E8F-EF28-470D-BA9D-91C7F830A84E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface INativeLicense
    {
        LicenseState State { get; }
        ExpirationType ExpirationType { get; }
        long SoftExpirationDate { get; }
        long HardExpirationDate { get; }
        int ActiveFeatures { get; }
        string SerialNumber { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL.
        /// </summary>
        bool IsActivated { [return: MarshalAs(UnmanagedType.Bool)] get; }
        void Refresh();
        void Target(int target);
        void VerifyLicense();
        INativeLicenseFlow CreateFlow(FlowType flowType);
    }

    [ComImport, Guid("606EF216-B0D2-4EF4-94C8-59069E6CA1EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface INativeLicenseFlow
    {
        object GetProperty([MarshalAs(UnmanagedType.LPWStr)] string name);
        void SetProperty([MarshalAs(UnmanagedType.LPWStr)] string name, object value);
        void Restart();
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so the caller sees every
        /// code, failures included.
        /// </summary>
        [PreserveSig]
        int NextElement(out FlowElement element);
    }

    /// <summary>
    /// Has no members; its Guid is the CLSID that ClassFactory passes to CoCreateInstance when this
    /// type is TClass.
    /// </summary>
    [ComImport, Guid("51DDD3B4-6B9E-4C3C-AFDC-91D8B0991C39")]
    internal class LicenseFactoryClass
    {
    }
}
