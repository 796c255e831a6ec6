using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Bridge.Licensing.Core;
using Bridge.Licensing.Core.Entities;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Creates license wallets.
    /// </summary>
    internal sealed class WalletFactory
    {
        /// <summary>
        /// Allowances singleton.
        /// </summary>
        private static readonly ConcurrentDictionary<System.Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string>, LicenseGate> Allowances;

        /// <summary>
        /// Licensed items singleton.
        /// </summary>
        private static readonly ConcurrentDictionary<System.Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string>, LicensedItem> DecisionMakers;

        /// <summary>
        /// Initializes the <see cref="WalletFactory"/> class.
        /// </summary>
        static WalletFactory()
        {
            Allowances = new ConcurrentDictionary<System.Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string>, LicenseGate>();
            DecisionMakers = new ConcurrentDictionary<System.Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string>, LicensedItem>();
        }

        /// <summary>
        /// Creates the license wallet.
        /// </summary>
        /// <param name="assemblyPropsDict">The assembly props dictionary.</param>
        /// <param name="staticCtx">If set to true, buffer the decision maker instances.</param>
        public global::Bridge.Licensing.LicenseWallet CreateWallet(Dictionary<string, string> assemblyPropsDict, bool staticCtx)
        {
            var feat = new LicenseSettings(assemblyPropsDict);

            var tknResponse = LicenseService.LoadAccessToken();
            var loadedToken = tknResponse.Data;

            var aspectDm = GetLicensedItem(Bridge.Licensing.Core.Entities.LicensedProduct.Aspect, loadedToken, feat, staticCtx);
            var testDm = GetLicensedItem(Bridge.Licensing.Core.Entities.LicensedProduct.Test, loadedToken, feat, staticCtx);

            var wallet = new global::Bridge.Licensing.LicenseWallet(aspectDm, testDm, tknResponse.Error);

            return wallet;
        }

        /// <summary>
        /// Gets the licensed item.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="token">The token.</param>
        /// <param name="assemblyFeatures">The assembly settings.</param>
        /// <param name="staticCtx">If set to true, buffer the decision maker instances.</param>
        private LicensedItem GetLicensedItem(Bridge.Licensing.Core.Entities.LicensedProduct product, AccessToken token, LicenseSettings assemblyFeatures, bool staticCtx)
        {
            var key = Tuple.Create(product, token.Id, assemblyFeatures.GetOwnerEmail());

            LicensedItem Inner(Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string> k)
            {
                var allowance = GetAllowance(k.Item1, token, assemblyFeatures, staticCtx);
                var result = new LicensedItem(assemblyFeatures, allowance);
                return result;
            }

            return staticCtx
                ? DecisionMakers.GetOrAdd(key, Inner)
                : Inner(key);
        }

        /// <summary>
        /// Gets the allowance.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="token">The token.</param>
        /// <param name="assemblyFeatures">The assembly settings.</param>
        /// <param name="staticCtx">If set to true, buffer the decision maker instances.</param>
        private LicenseGate GetAllowance(Bridge.Licensing.Core.Entities.LicensedProduct product, AccessToken token, LicenseSettings assemblyFeatures, bool staticCtx)
        {
            var key = Tuple.Create(product, token.Id, assemblyFeatures.GetOwnerEmail());

            LicenseGate Inner(Tuple<Bridge.Licensing.Core.Entities.LicensedProduct, System.Guid, string> k)
            {
                var perms = LicenseService.CreatePlan(k.Item1, token);
                var result = new LicenseGate(perms);
                return result;
            }

            return staticCtx
                ? Allowances.GetOrAdd(key, Inner)
                : Inner(key);
        }
    }
}
