/*
 * Contract for a request response, carrying its payload as an untyped object.
 */
namespace Bridge.Licensing.Core.Requests
{
    public interface IResponse
    {
        object Data { get; set; }
    }
}
