/*
 * Describes one license entry: an identifier, the licensed product, its subscription plan and a
 * numeric limit.
 */
namespace Bridge.Licensing.Core.Entities
{
    public sealed class License
    {
        public int Id { get; set; }
        
        public LicensedProduct Product { get; set; }
        
        public SubscriptionPlan Plan { get; set; }
        
        public int Limit { get; set; }
    }
}
