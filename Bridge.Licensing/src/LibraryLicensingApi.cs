/*
 * Public entry points for activation, deactivation and license lookup. LicenseProvider wraps
 * LicenseManager and WalletFactory so that no exception escapes. The activation and deactivation
 * methods return null on success and a one-item tuple with a message on failure. GetLicense
 * returns a wallet in every case. LicenseWallet exposes the Aspect and Test items plus any load
 * error.
 */
using System;
using System.Collections.Generic;
using Bridge.Licensing.Core.Entities;
using Bridge.Licensing.Internal;

namespace Bridge.Licensing
{
    public sealed class LicenseWallet
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly ILicensedItem _test;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly ILicensedItem _aspect;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly string _error;
        public ILicensedItem Test => _test;

        public ILicensedItem Aspect => _aspect;

        public string Error => _error;

        /// <summary>
        /// Parameters come in aspect, test order, the reverse of the field declarations;
        /// WalletFactory passes them in this order.
        /// </summary>
        internal LicenseWallet(ILicensedItem aspect, ILicensedItem test, string error = null)
        {
            _aspect = aspect;
            _test = test;
            _error = error;
        }
    }

    public static class LicenseProvider
    {
        public static Tuple<string> Activate(string code)
        {
            try
            {
                var provider = new LicenseManager();
                return provider.ActivateLicense(code);
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.A() + e.Message + ResourceStrings.a());
            }
        }

        public static Tuple<string> DeactivateByCode(string code)
        {
            try
            {
                var provider = new LicenseManager();
                return provider.DeactivateLicense(code);
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.B() + e.Message + ResourceStrings.a());
            }
        }

        /// <summary>
        /// Takes no code: the token is read from the stored license file. It shares its error
        /// prefix with DeactivateByCode.
        /// </summary>
        public static Tuple<string> DeactivateByToken()
        {
            try
            {
                var provider = new LicenseManager();
                return provider.DeactivateStoredLicense();
            }
            catch (Exception e)
            {
                return Tuple.Create(ResourceStrings.B() + e.Message + ResourceStrings.a());
            }
        }

        public static LicenseWallet GetLicense(Dictionary<string, string> assemblyPropsDict, bool staticCtx)
        {
            try
            {
                var provider = new WalletFactory();
                return provider.CreateWallet(assemblyPropsDict, staticCtx);
            }
            catch (Exception e)
            {
                // On failure both items are null, so callers need to check Error or the items
                // before calling Demand.
                return new LicenseWallet(default(ILicensedItem), default(ILicensedItem), ResourceStrings.b() + e.Message + ResourceStrings.a());
            }
        }
    }
}
