/*
 * Carries a token and an activation code for a deactivation call.
 */
namespace Bridge.Licensing.Core.Requests
{
    public sealed class DeactivateRequest
    {
        public string Token { get; set; }
        
        public string ActivationCode { get; set; }
    }
}
