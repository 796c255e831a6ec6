/*
 * Turns the token file on disk into an AccessToken, and then into per-product LicensePlan objects.
 * LoadAccessToken locates the file through LicenseManager and verifies it with GetTokenFromDisk,
 * which may refresh the token through the license server and rewrite the file. When nothing usable
 * is found, it falls back to a built-in Community token. Errors are collected as text in the
 * returned Response rather than thrown, and Success is false whenever an error message was set.
 * CreatePlan reads the token's license for a product, or the free Community license when the token
 * has none.
 */
using System;
using System.Linq;
using Bridge.Licensing.Core.Entities;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Licensing service.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Creates the plan of the given product from the token.
        /// </summary>
        /// <param name="product">Licensed product.</param>
        /// <param name="token">The access token.</param>
        public static LicensePlan CreatePlan(Bridge.Licensing.Core.Entities.LicensedProduct product, AccessToken token)
        {
            // Every plan gets the same default feature list, whatever the product or plan.
            var features = GetDefaultFeatures();
            var license = token.Licenses.FirstOrDefault(l => l.Product == product);
            // A token that lacks a license for this product gets the free Community license. A
            // paid token for one product therefore still yields a plan for the other.
            license = license ?? GetFreeLicense(product);

            // Both known products build their plans the same way; the switch only rejects other
            // enum values.
            switch (product)
            {
                case Bridge.Licensing.Core.Entities.LicensedProduct.Aspect:
                    return new LicensePlan(license.Plan, license.Limit, features);

                case Bridge.Licensing.Core.Entities.LicensedProduct.Test:
                    return new LicensePlan(license.Plan, license.Limit, features);

                default:
                    throw new ArgumentOutOfRangeException(ResourceStrings.F(), product, null);
            }
        }

        /// <summary>
        /// Get access token.
        /// </summary>
        public static Bridge.Licensing.Core.Requests.Response<AccessToken> LoadAccessToken()
        {
            AccessToken tkn = null;
            var error = default(string);

            var manager = new LicenseManager();

            var fileInfo = default(System.IO.FileInfo);

            try
            {
                // FindLicenseFile can throw only from the personal-folder fallback. That error is
                // kept, and the free token is used.
                fileInfo = manager.FindLicenseFile();
            }
            catch (Exception e)
            {
                fileInfo = null;
                error = ResourceStrings.f() + e.Message + ResourceStrings.a();
            }

            if (fileInfo != null)
            {
                try
                {
                    // GetTokenFromDisk returns null with an error when the machine check fails, or
                    // when refreshing an expired token fails. A signature or decoding exception
                    // lands in the catch instead.
                    tkn = GetTokenFromDisk(fileInfo, out error);
                }
                catch (Exception e)
                {
                    error = ResourceStrings.G() + e.Message + ResourceStrings.a();
                    tkn = null;
                }
            }

            if (tkn == null)
            {
                // With no file, tkn and error are both null, so the free token comes back with
                // Success true. With an unusable file, the same free token comes back with Success
                // false.
                tkn = GetFreeToken();
            }

            return new Bridge.Licensing.Core.Requests.Response<AccessToken>() {Data = tkn, Error = error, Success = error == null};
        }

        /// <summary>
        /// Get free access token.
        /// </summary>
        private static AccessToken GetFreeToken()
        {
            var userName = ResourceStrings.g();

            // Id is Guid.Empty for this token, so WalletFactory cache keys for free-token users
            // differ only by the owner email hash. ValidDays -1 is not checked here, because this
            // token is not read through GetTokenFromDisk.
            return new AccessToken()
            {
                Id = Guid.Empty,
                ActivationId = Guid.Empty,
                MachineId = string.Empty,
                User = userName,
                AcquiredOn = DateTime.UtcNow,
                ValidDays = -1,
                Licenses = new[]
                {
                    GetFreeLicense(Bridge.Licensing.Core.Entities.LicensedProduct.Test),
                    GetFreeLicense(Bridge.Licensing.Core.Entities.LicensedProduct.Aspect)
                }.ToList()
            };
        }

        /// <summary>
        /// Get free license.
        /// </summary>
        /// <param name="product">Licensed product.</param>
        private static License GetFreeLicense(Bridge.Licensing.Core.Entities.LicensedProduct product)
        {
            switch (product)
            {
                case Bridge.Licensing.Core.Entities.LicensedProduct.Test:
                    // Limits come from SharedConstants.LicenseLimits.Community, initialised to 10
                    // for Test and 2 for Aspect.
                    return new License()
                    {
                        Id = -1,
                        Plan = SubscriptionPlan.Community,
                        Product = Bridge.Licensing.Core.Entities.LicensedProduct.Test,
                        Limit = Bridge.Licensing.Core.SharedConstants.LicenseLimits.Community.Test
                    };

                case Bridge.Licensing.Core.Entities.LicensedProduct.Aspect:
                    return new License()
                    {
                        Id = -1,
                        Plan = SubscriptionPlan.Community,
                        Product = Bridge.Licensing.Core.Entities.LicensedProduct.Aspect,
                        Limit = Bridge.Licensing.Core.SharedConstants.LicenseLimits.Community.Aspect
                    };

                default:
                    throw new ArgumentOutOfRangeException(ResourceStrings.F(), product, null);
            }
        }

        /// <summary>
        /// Gets the token from disk.
        /// </summary>
        /// <param name="infoFile">The information file.</param>
        /// <param name="error">The error.</param>
        private static AccessToken GetTokenFromDisk(System.IO.FileInfo infoFile, out string error)
        {
            var binData = System.IO.File.ReadAllBytes(infoFile.FullName);
            var tokenStr = System.Text.Encoding.UTF8.GetString(binData);

            // The signature is verified before any date or machine check. A failing verification
            // throws to the catch in LoadAccessToken.
            var token = JwtCodec.Verify<AccessToken>(tokenStr, Bridge.Licensing.Core.SharedConstants.PublicJwtSignatureKey);

            // The token's MachineId must unprotect on this machine. A file copied from another
            // machine fails here and falls back to the free token.
            if (!MachineProtection.IsMachineTokenValid(token.MachineId))
            {
                error = ResourceStrings.H();
                return null;
            }

            // Example: a token acquired at some moment with ValidDays 30 expires 30 days later.
            // After that, it must be refreshed, or loading reports an error.
            var validTill = token.AcquiredOn.AddDays(token.ValidDays);

            if (DateTime.UtcNow > validTill)
            {
                return TryRefreshToken(infoFile, tokenStr, out error);
            }
            else
            {
                // Before expiry, a refresh is tried once the halfway point has passed, 15 days
                // into a 30-day token. It is also tried on a random load: Next(30) yields 0 to 29,
                // so there is a one-in-30 chance.
                var halfTimePoint = token.AcquiredOn.AddDays(token.ValidDays / 2d);

                if (new Random().Next(30) == 15 || DateTime.UtcNow > halfTimePoint)
                {
                    try
                    {
                        // If this early refresh returns null or throws, its error is dropped and
                        // the current, still valid token is used.
                        var refresh = TryRefreshToken(infoFile, tokenStr, out error);

                        if (refresh != null)
                        {
                            return refresh;
                        }
                    }
                    catch
                    {
                        error = null;
                        return token;
                    }
                }

                error = null;
                return token;
            }
        }

        /// <summary>
        /// Attempts to refresh the token.
        /// </summary>
        /// <param name="token">The token to refresh.</param>
        /// <param name="infoFile">The local token file.</param>
        /// <param name="error">The error reported on failure.</param>
        private static AccessToken TryRefreshToken(System.IO.FileInfo infoFile, string token, out string error)
        {
            var api = new LicenseApiClient();
            Bridge.Licensing.Core.Requests.Response<Bridge.Licensing.Core.Requests.RefreshResponse> refreshResponse;

            try
            {
                // Each failing step returns null with a message in error: the network call, an
                // unsuccessful response, verification of the new token, and the file write.
                refreshResponse = api.Refresh(token);
            }
            catch (Exception e)
            {
                error = ResourceStrings.h() + e.Message + ResourceStrings.a();
                return null;
            }

            if (!refreshResponse.Success)
            {
                error = ResourceStrings.I() + refreshResponse.Error + ResourceStrings.a();
                return null;
            }

            var newToken = refreshResponse.Data.Token;
            var newTokenInfo = default(AccessToken);
            try
            {
                newTokenInfo = JwtCodec.Verify<AccessToken>(newToken, Bridge.Licensing.Core.SharedConstants.PublicJwtSignatureKey);
            }
            catch (Exception e)
            {
                error = ResourceStrings.i() + e.Message + ResourceStrings.a();
                return null;
            }

            try
            {
                var mgr = new LicenseManager();
                // The file is rewritten only after the new token verifies, so a bad server reply
                // leaves the old token on disk.
                mgr.WriteLicenseFile(newToken, infoFile);
            }
            catch (Exception e)
            {
                error = ResourceStrings.J() + e.Message + ResourceStrings.a();
                return null;
            }

            error = null;
            return newTokenInfo;
        }

        /// <summary>
        /// Gets the features allowed regardless of the plan limit.
        /// </summary>
        private static string[] GetDefaultFeatures()
        {
            // Twelve primary and two extra strings, fourteen in all. LicenseGate checks the hashed
            // owner email from LicenseSettings against these before counting against the plan
            // limit.
            var primaryFeatures = new[]
            {
                ResourceStrings.j(), ResourceStrings.K(), ResourceStrings.k(), ResourceStrings.L(),
                ResourceStrings.l(), ResourceStrings.M(), ResourceStrings.m(), ResourceStrings.N(),
                ResourceStrings.n(), ResourceStrings.O(), ResourceStrings.o(), ResourceStrings.P()
            };
            var extraFeatures = new[] { ResourceStrings.p(), ResourceStrings.Q() };

            // Concat keeps order and duplicates; the HashSet in LicensePlan drops any duplicates
            // later.
            return Enumerable.Empty<string>().Concat(primaryFeatures).Concat(extraFeatures).ToArray();
        }
    }
}
