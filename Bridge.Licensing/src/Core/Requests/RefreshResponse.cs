/*
 * Carries the token string returned by a refresh.
 */
namespace Bridge.Licensing.Core.Requests
{
    public sealed class RefreshResponse
    {
        public string Token { get; set; }
    }
}
