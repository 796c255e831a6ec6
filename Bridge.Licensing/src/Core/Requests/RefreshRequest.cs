/*
 * Carries the current token string sent to request a refresh.
 */
namespace Bridge.Licensing.Core.Requests
{
    public sealed class RefreshRequest
    {
        public string Token { get; set; }
    }
}
