/*
 * Holds one issued access token: the activation, user and machine it belongs to, when it was
 * acquired, how many days it is valid, and its licenses.
 */
using System;
using System.Collections.Generic;

namespace Bridge.Licensing.Core.Entities
{
    public sealed class AccessToken
    {
        public Guid Id { get; set; }
        
        public Guid ActivationId { get; set; }
        
        public string User { get; set; }
        
        public string MachineId { get; set; }
        
        public DateTime AcquiredOn { get; set; }
        
        public int ValidDays { get; set; }
        
        public List<License> Licenses { get; set; }

        /// <summary>
        /// Starting with an empty list lets callers add licenses without a null check.
        /// </summary>
        public AccessToken()
        {
            Licenses = new List<License>();
        }
    }
}
