/*
 * Declares the licence a caller works with: its file path, state, expiry dates, active features
 * and serial number, plus calls that refresh, target, verify it, and start a flow such as
 * activation.
 */
using RenlaVel.Flow;
using System;
using System.ComponentModel;

namespace RenlaVel
{
    /// <summary>
    /// A licence opened by License.Open. Subscribing to PropertyChanged watches the licence file.
    /// </summary>
    public interface ILicense : INotifyPropertyChanged, IDisposable
    {
        string Path { get; }
        LicenseState State { get; }
        bool IsActive { get; }
        ExpirationType ExpirationType { get; }
        int ActiveFeatures { get; }
        DateTime? SoftExpirationDate { get; }
        DateTime? HardExpirationDate { get; }
        DateTime? ExpirationDate { get; }
        string SerialNumber { get; }
        bool HasBeenActivated { get; }

        void Refresh();
        void Target(int target);
        void Verify();
        void ThrowIfInactive();
        LicenseFlow CreateFlow(FlowType flowType);
    }
}
