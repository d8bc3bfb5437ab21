/*
 * Casts the license's active feature bits to LicenseFeatures and reports whether the Pro bit or
 * the XT bit is set.
 */
using RenlaVel;

namespace MacDrive
{
    internal static class LicenseExtensions
	{
		public static bool AreProFeaturesEnabled(this ILicense license)
		{
			var features = (LicenseFeatures)license.ActiveFeatures;

			return features.HasFlag(LicenseFeatures.ProFlag);
		}

		public static bool AreXTFeaturesEnabled(this ILicense license)
		{
			var features = (LicenseFeatures)license.ActiveFeatures;

			return features.HasFlag(LicenseFeatures.XTFlag);
		}
	}
}
