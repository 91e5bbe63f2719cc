/*
 * Turns the biometric type reported by the platform IBiometrics service into a screen title, a
 * description and an image file name. Each property asks the service again on every read, so
 * nothing is cached and the values follow whatever type the service reports at that moment.
 */
using JalmeRix.Auth;
using JalmeRix.Strings;
using JalmeRix.Util;
using Xamarin.Forms;

namespace JalmeRix.Model
{
    public class SecurityModel
    {
        public string Title
        {
            get
            {
                // The title and description switches list the same six types, each sensor kind
                // paired with a None variant, so a new type needs a case in both to get matching
                // text.
                switch (DependencyService.Get<IBiometrics>().BiometryType())
                {
                    case BiometricsType.NoneFingerprint:
                        return PsStrings.TitleNoFingerprint;

                    case BiometricsType.NoneTouchId:
                        return PsStrings.TitleNoTouchID;

                    case BiometricsType.NoneFaceId:
                        return PsStrings.TitleNoFaceID;

                    case BiometricsType.Fingerprint:
                        return PsStrings.TitleFingerprint;

                    case BiometricsType.TouchId:
                        return PsStrings.TitleTouchID;

                    case BiometricsType.FaceId:
                        return PsStrings.TitleFaceID;

                    // An unlisted type falls back to PsStrings.None here, while Description falls
                    // back to an empty string.
                    default:
                        return PsStrings.None;
                }
            }
        }

        public string Description
        {
            get
            {
                switch (DependencyService.Get<IBiometrics>().BiometryType())
                {
                    case BiometricsType.NoneFingerprint:
                        return PsStrings.DescriptionNoFingerprint;

                    case BiometricsType.NoneTouchId:
                        return PsStrings.DescriptionNoTouchID;

                    case BiometricsType.NoneFaceId:
                        return PsStrings.DescriptionNoFaceID;

                    case BiometricsType.Fingerprint:
                        return PsStrings.DescriptionFingerprint;

                    case BiometricsType.TouchId:
                        return PsStrings.DescriptionTouchID;

                    case BiometricsType.FaceId:
                        return PsStrings.DescriptionFaceID;

                    default:
                        return "";
                }
            }
        }

        public string Image
        {
            get
            {
                switch (DependencyService.Get<IBiometrics>().BiometryType())
                {
                    // Only FaceId gets its own image; every other value, including NoneFaceId and
                    // unlisted types, shows the fingerprint image.
                    case BiometricsType.FaceId:
                        return "faceid.png";

                    default:
                        return "fingerprint.png";
                }
            }
        }
    }
}
