/*
 * Holds process-wide values for the licensing code: the public key that tokens are verified
 * against, the Community plan limits used for free licenses, and the license server address with
 * its endpoint paths.
 */
namespace Bridge.Licensing.Core
{
    public static class SharedConstants
    {
        public static string PublicJwtSignatureKey = ResourceStrings.Z();

        public static class LicenseLimits
        {
            public static class Community
            {
                public static int Aspect = 2;
                public static int Test = 10;
            }
        }

        public static class LicenseServer
        {
            public static string Uri = ResourceStrings.ag();
            public static string ActivateEndpoint = ResourceStrings.aH();
            public static string DeactivateEndpoint = ResourceStrings.ah();
            public static string RefreshEndpoint = ResourceStrings.aI();
        }
    }
}
