/*
 * Carries the token string returned after a successful activation.
 */
namespace Bridge.Licensing.Core.Requests
{
    public sealed class ActivateResponse
    {
        public string Token { get; set; }
    }
}
