using System.Collections.Generic;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Licensed item.
    /// </summary>
    internal sealed class LicensedItem : Bridge.Licensing.ILicensedItem
    {
        /// <summary>
        /// Hashed assembly settings.
        /// </summary>
        private readonly LicenseSettings _hash;

        /// <summary>
        /// Features allowance governor.
        /// </summary>
        private readonly LicenseGate _allowance;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensedItem"/> class.
        /// </summary>
        /// <param name="feat">The settings.</param>
        /// <param name="allowance">The allowance.</param>
        public LicensedItem(LicenseSettings feat, LicenseGate allowance)
        {
            if (feat == null) throw new System.ArgumentNullException(ResourceStrings.af());
            if (allowance == null) throw new System.ArgumentNullException(ResourceStrings.aG());

            _hash = feat;
            _allowance = allowance;
        }

        /// <summary>
        /// Demand license validity
        /// </summary>
        bool Bridge.Licensing.ILicensedItem.Demand()
        {
            return _allowance.Demand(_hash.GetOwnerEmail());
        }

        /// <summary>
        /// Gets the plan name.
        /// </summary>
        string Bridge.Licensing.ILicensedItem.GetPlanName()
        {
            return _allowance.GetPlanName();
        }

        /// <summary>
        /// Gets the max. limit for plan.
        /// </summary>
        int Bridge.Licensing.ILicensedItem.GetLimit()
        {
            return _allowance.GetLimit();
        }
    }

    /// <summary>
    /// Describes functional allowance.
    /// </summary>
    internal sealed class LicenseGate
    {
        /// <summary>
        /// License plan.
        /// </summary>
        private readonly LicensePlan _permissions;

        /// <summary>
        /// Counter.
        /// </summary>
        private int _counter;

        /// <summary>
        /// Gets the max. limit for plan.
        /// </summary>
        private int GetInternalLimit()
        {
            return _permissions.GetLimit();
        }

        /// <summary>
        /// Gets the plan.
        /// </summary>
        private Bridge.Licensing.Core.Entities.SubscriptionPlan GetInternalPlan()
        {
            return _permissions.GetPlan();
        }

        /// <summary>
        /// Gets a value indicating whether this is infinite.
        /// </summary>
        private bool GetInternalIsInfinite()
        {
            return _permissions.IsUnlimited();
        }

        /// <summary>
        /// Gets allowed features.
        /// </summary>
        private HashSet<string> GetInternalFeatures()
        {
            return _permissions.GetFeatures();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseGate"/> class.
        /// </summary>
        /// <param name="perms">License plan.</param>
        public LicenseGate(LicensePlan perms)
        {
            if (perms == null) throw new System.ArgumentNullException(ResourceStrings.y());
            _permissions = perms;
        }

        /// <summary>
        /// Checks allowances against input hash.
        /// </summary>
        /// <param name="featureHash">Input hash.</param>
        public bool Demand(string featureHash)
        {
            if (IsAllowed(featureHash))
            {
                return true;
            }

            if (GetInternalIsInfinite() || GetInternalLimit() > _counter)
            {
                _counter++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the plan name.
        /// </summary>
        public string GetPlanName()
        {
            return GetInternalPlan().ToString();
        }

        /// <summary>
        /// Gets the max. limit for plan.
        /// </summary>
        public int GetLimit()
        {
            return GetInternalLimit();
        }

        /// <summary>
        /// Determines whether feature hash is allowed.
        /// </summary>
        /// <param name="hash">Hash to check.</param>
        private bool IsAllowed(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }

            return GetInternalFeatures().Contains(hash);
        }
    }
}
