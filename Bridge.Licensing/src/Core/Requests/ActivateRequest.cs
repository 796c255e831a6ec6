/*
 * Carries an activation code with the identifier and name of the machine being activated.
 */
namespace Bridge.Licensing.Core.Requests
{
    public sealed class ActivateRequest
    {
        public string ActivationCode { get; set; }
        
        public string MachineId { get; set; }
        
        public string MachineName { get; set; }
    }
}
