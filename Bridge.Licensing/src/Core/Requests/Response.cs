/*
 * Wraps a typed payload with an error message and a success flag, and also exposes the payload
 * untyped through IResponse so callers can handle any response generically.
 */
using Newtonsoft.Json;

namespace Bridge.Licensing.Core.Requests
{
    public sealed class Response<T> : IResponse
    {
        public T Data { get; set; }
        
        public string Error { get; set; }
        
        public bool Success { get; set; }

        /// <summary>
        /// Kept out of JSON; the setter casts to T, so assigning a value of another type throws.
        /// </summary>
        [JsonIgnore]
        object IResponse.Data
        {
            get { return Data; }
            set { Data = (T) value; }
        }
    }
}
