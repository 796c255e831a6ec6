using System.Collections.Generic;
using System.Diagnostics;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// Describes the plan, limit and allowed features of a license.
    /// </summary>
    internal sealed class LicensePlan
    {
        /// <summary>
        /// Limit value meaning no limit.
        /// </summary>
        private const int UnlimitedLimit = -1;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Bridge.Licensing.Core.Entities.SubscriptionPlan _plan;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly int _limit;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly HashSet<string> _features;

        /// <summary>
        /// Gets the subscription plan.
        /// </summary>
        public Bridge.Licensing.Core.Entities.SubscriptionPlan GetPlan() => _plan;

        /// <summary>
        /// Gets the max. limit for plan.
        /// </summary>
        public int GetLimit() => _limit;

        /// <summary>
        /// Gets a value indicating whether the plan has no limit.
        /// </summary>
        public bool IsUnlimited() => GetLimit() == UnlimitedLimit;

        /// <summary>
        /// Gets the allowed features.
        /// </summary>
        public HashSet<string> GetFeatures() => _features;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensePlan"/> class.
        /// </summary>
        /// <param name="plan">The subscription plan.</param>
        /// <param name="limit">The limit, or -1 for no limit.</param>
        /// <param name="features">The allowed features.</param>
        public LicensePlan(Bridge.Licensing.Core.Entities.SubscriptionPlan plan, int limit, IReadOnlyList<string> features)
        {
            if (limit < 0 && limit != UnlimitedLimit) throw new System.ArgumentOutOfRangeException(ResourceStrings.Y());

            _plan = plan;
            _limit = limit;
            _features = new HashSet<string>(features ?? new List<string>());
        }
    }
}
