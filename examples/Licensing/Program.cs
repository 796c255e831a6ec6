// The licensing library's example: sets the licence server address from the first argument,
// then runs one command: activate CODE | deactivate CODE | deactivate-stored | wallet
using System;
using System.Collections.Generic;
using Bridge.Licensing;
using Bridge.Licensing.Core;

namespace LicensingExample
{
    public static class Program
    {
        /// <summary>
        /// Exit codes are 0 on success, 1 when a licence call returns an error, and 2 for bad usage
        /// or an unknown command.
        /// </summary>
        public static int Main(string[] args)
        {
            // Needs at least the server address and a command. The code argument is optional.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Licensing.exe SERVER-URI activate CODE | deactivate CODE | deactivate-stored | wallet");
                return 2;
            }

            // The address is stored before the command is dispatched, so every branch below runs
            // after it is set.
            SharedConstants.LicenseServer.Uri = args[0];
            // When only a command is given, code is null, and activate or deactivate passes that
            // null on.
            string code = args.Length > 2 ? args[2] : null;
            switch (args[1])
            {
                case "activate":
                    return Print(LicenseProvider.Activate(code));
                case "deactivate":
                    return Print(LicenseProvider.DeactivateByCode(code));
                case "deactivate-stored":
                    return Print(LicenseProvider.DeactivateByToken());
                case "wallet":
                    // Assembly-style properties passed to GetLicense for the wallet lookup.
                    var props = new Dictionary<string, string>
                    {
                        { "AssemblyCompany", "Example Company" },
                        { "AssemblyProduct", "Example" },
                        { "AssemblyCopyright", "Copyright Example Company" }
                    };
                    var wallet = LicenseProvider.GetLicense(props, false);
                    Console.WriteLine("Error: " + (wallet.Error ?? "none"));
                    PrintItem("Aspect", wallet.Aspect);
                    PrintItem("Test", wallet.Test);
                    return 0;
                default:
                    Console.WriteLine("unknown command " + args[1]);
                    return 2;
            }
        }

        /// <summary>
        /// A null result means success. Otherwise Item1 holds the error text and the exit code is
        /// 1.
        /// </summary>
        private static int Print(Tuple<string> result)
        {
            Console.WriteLine(result == null ? "OK" : "Error: " + result.Item1);
            return result == null ? 0 : 1;
        }

        /// <summary>
        /// A null item is printed as none instead of being queried.
        /// </summary>
        private static void PrintItem(string name, ILicensedItem item)
        {
            if (item == null)
            {
                Console.WriteLine(name + ": none");
                return;
            }

            // Demand is called three times, evaluated left to right, so the results of successive
            // calls appear side by side.
            Console.WriteLine(name + ": plan " + item.GetPlanName() + ", limit " + item.GetLimit()
                + ", demand " + item.Demand() + " " + item.Demand() + " " + item.Demand());
        }
    }
}
