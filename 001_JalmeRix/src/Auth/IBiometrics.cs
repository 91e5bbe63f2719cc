/*
 * Declares the biometric sign-in contract: a prompt whose task yields authenticated, failed or not
 * permitted, and queries of biometric type and availability.
 */
using System.Threading.Tasks;
using JalmeRix.Util;

namespace JalmeRix.Auth
{
    public enum BiometricsAuthenticationStatus
    {
        kAuthenticated,
        kFailed,
        kNotPermitted
    }

    public interface IBiometrics
    {
        Task<BiometricsAuthenticationStatus> Authenticate();

        BiometricsType BiometryType();

        bool HasBiometrics();

        bool HasHardwareBiometrics();
    }
}
