using System;
using Bridge.Licensing.Core;
using Bridge.Licensing.Core.Entities;
using Bridge.Licensing.Core.Requests;
using RestSharp;
using JsonData = System.Collections.Generic.IDictionary<string, object>;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using JsonWriter = Newtonsoft.Json.JsonWriter;

namespace Bridge.Licensing.Internal
{
    /// <summary>
    /// The broker class interfacing with the official licensing server.
    /// </summary>
    internal class LicenseApiClient
    {
        private readonly IRestClient _restClient;

        /// <summary>
        /// Initializes an instance of the <see cref="LicenseApiClient"/> class.
        /// </summary>
        public LicenseApiClient()
        {
            _restClient = new RestClient(SharedConstants.LicenseServer.Uri);
        }

        /// <summary>
        /// Activates the license defined by the <paramref name="activationCode"/> on the input <paramref name="machineId"/>.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <param name="machineId">The machine id.</param>
        /// <param name="machineName">The machine name.</param>
        /// <returns>
        /// Whether the license has successfully been activated.
        /// If true, an <see cref="AccessToken"/> is returned containing any and all allowed <see cref="License"/> instances.
        /// If false, an error message response is returned.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// The input <paramref name="activationCode"/> is not valid.
        /// or
        /// The input <paramref name="machineId" /> is not valid.
        /// or
        /// The input <paramref name="machineName" /> is not valid.
        /// </exception>
        public Response<ActivateResponse> Activate(string activationCode, string machineId, string machineName)
        {
            if (string.IsNullOrEmpty(activationCode)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.c());
            if (string.IsNullOrEmpty(machineId)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.D());
            if (string.IsNullOrEmpty(machineName)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.d());

            var parms = new ActivateRequest
            {
                ActivationCode = activationCode,
                MachineId = machineId,
                MachineName = machineName
            };

            var req = new RestRequest(SharedConstants.LicenseServer.ActivateEndpoint, Method.POST);
            req.AddJsonBody(parms);

            var res = _restClient.Execute<Response<ActivateResponse>>(req);
            return res.Data;
        }

        /// <summary>
        /// Deactivates the license defined by the <paramref name="activationCode"/>.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <returns>
        /// Whether the license has successfully been deactivated.
        /// If true, a response indicating success is returned.
        /// If false, an error message response is returned.
        /// </returns>
        /// <exception cref="System.ArgumentException">The input <paramref name="activationCode"/> is not valid.</exception>
        public Response<bool> DeactivateByCode(string activationCode)
        {
            if (string.IsNullOrEmpty(activationCode)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.c());

            var parms = new DeactivateRequest
            {
                ActivationCode = activationCode
            };

            var req = new RestRequest(SharedConstants.LicenseServer.DeactivateEndpoint, Method.POST);
            req.AddJsonBody(parms);

            var res = _restClient.Execute<Response<bool>>(req);
            return res.Data;
        }

        /// <summary>
        /// Deactivates the license defined by the <paramref name="token" />.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>
        /// Whether the license has successfully been deactivated.
        /// If true, a response indicating success is returned.
        /// If false, an error message response is returned.
        /// </returns>
        /// <exception cref="System.ArgumentException">The input <paramref name="token" /> is not valid.</exception>
        public Response<bool> DeactivateByToken(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.E());

            var parms = new DeactivateRequest
            {
                Token = token
            };

            var req = new RestRequest(SharedConstants.LicenseServer.DeactivateEndpoint, Method.POST);
            req.AddJsonBody(parms);

            var res = _restClient.Execute<Response<bool>>(req);
            return res.Data;
        }

        /// <summary>
        /// Attempts to refresh the specified JWT access token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <exception cref="ArgumentException">The input <paramref name="token" /> is not valid.</exception>
        public Response<RefreshResponse> Refresh(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentException(ResourceStrings.C(), ResourceStrings.e());

            var parms = new RefreshRequest
            {
                Token = token
            };

            var req = new RestRequest(SharedConstants.LicenseServer.RefreshEndpoint, Method.POST);
            req.AddJsonBody(parms);

            var res = _restClient.Execute<Response<RefreshResponse>>(req);
            return res.Data;
        }
    }
}
