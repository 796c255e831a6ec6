/*
 * Produces and checks a machine-bound id with Windows DPAPI in LocalMachine scope.
 * ProtectMachineToken encrypts a fixed resource string, using that same string as entropy, and
 * Base64-encodes the result. IsMachineTokenValid reverses both steps and requires the original
 * text back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Bridge.Licensing.Internal
{
    internal static class MachineProtection
    {
        private const string _extEntropy = "Bridge.NET";

        public static string ProtectMachineToken()
        {
            var id = ResourceStrings.q();
            var bytes = Encoding.UTF8.GetBytes(id);
            var data = ProtectedData.Protect(bytes, bytes, DataProtectionScope.LocalMachine);
            var outData = Convert.ToBase64String(data);
            return outData;
        }

        public static bool IsMachineTokenValid(string machineId)
        {
            // Bad Base64, data protected on another machine, or any other failure returns false
            // instead of throwing.
            try
            {
                var realId = ResourceStrings.q();
                var entropy = Encoding.UTF8.GetBytes(realId);
                var bData = Convert.FromBase64String(machineId);
                var unpacked = ProtectedData.Unprotect(bData, entropy, DataProtectionScope.LocalMachine);
                var txt = Encoding.UTF8.GetString(unpacked);
                return txt == realId;
            }
            catch
            {
                return false;
            }
        }
    }
}
