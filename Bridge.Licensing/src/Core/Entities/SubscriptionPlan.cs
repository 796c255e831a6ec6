/*
 * Enumerates subscription plans; its only member, Community, has value zero.
 */
namespace Bridge.Licensing.Core.Entities
{
    public enum SubscriptionPlan
    {
        Community
    }
}
