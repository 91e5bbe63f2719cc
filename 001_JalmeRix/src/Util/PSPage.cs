namespace JalmeRix.Util
{
    /// <summary>
    /// Page ids: the first three are HomePage's tabs, PSHome and above are menu pages of their
    /// own, and PSHome is the smallest of those.
    /// </summary>
    public static class PSPage
    {
        public const int PSLogin = 0;
        public const int PSAuthenticator = 1;
        public const int PSPush = 2;
        public const int PSLogout = 3;
        public const int PSHome = 4;
        public const int PSAbout = 5;
        public const int PSSetting = 6;
    }

    /// <summary>
    /// The None* values name a biometric that the hardware has but the user has not enrolled.
    /// </summary>
    public enum BiometricsType
    {
        None,
        NoneFingerprint,
        NoneTouchId,
        NoneFaceId,
        Fingerprint,
        TouchId,
        FaceId
    }
}
