using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Bridge.Licensing;
using Bridge.Licensing.Core;
using Bridge.Licensing.Core.Entities;
using Bridge.Licensing.Internal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests
{
    public class LicenseProviderTests
    {
        /// <summary>
        /// The static initializer runs StartServer once for the class, before the first test uses
        /// the URI.
        /// </summary>
        private static readonly string ServerUri = StartServer();

        private static string StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // IsBackground keeps the server's endless accept loop from holding the test process
            // open after the tests end.
            new Thread(() => LicenseServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            // A fixed wait gives HttpListener time to start before the first request is sent.
            Thread.Sleep(500);
            return "http://127.0.0.1:" + port;
        }

        public LicenseProviderTests()
        {
            SharedConstants.LicenseServer.Uri = ServerUri;
            DeleteLicenseFile();
        }

        private static void DeleteLicenseFile()
        {
            // FindLicenseFile can return null when there is no file. The null-conditional call
            // then skips Delete.
            new LicenseManager().FindLicenseFile()?.Delete();
        }

        private static void StoreLicenseFile(string token)
        {
            var manager = new LicenseManager();
            // Writes the given token into the file the manager creates, so that DeactivateByToken
            // and GetLicense find it as a stored licence.
            manager.WriteLicenseFile(token, manager.CreateLicenseFile());
        }

        [Fact]
        public void ActivateReturnsTheServerRefusalAndAnEmptyCodeError()
        {
            try
            {
                Assert.Equal("Refused: activation of code ABC-123", LicenseProvider.Activate("ABC-123").Item1);
                // With an empty code, the message contains "Parameter name", the wording .NET
                // Framework puts in ArgumentException messages.
                Assert.Contains("Parameter name", LicenseProvider.Activate("").Item1);
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so the next test starts with no
                // licence file.
                DeleteLicenseFile();
            }
        }

        [Fact]
        public void DeactivateByCodeReturnsTheServerRefusal()
        {
            Assert.Equal("Refused: deactivation of code ABC-123", LicenseProvider.DeactivateByCode("ABC-123").Item1);
        }

        [Fact]
        public void DeactivateByTokenWithoutFileSaysSoAndWithFileSendsTheStoredToken()
        {
            // The constructor deleted the file, so this checks the message given when no token is
            // stored.
            Assert.Equal("t", LicenseProvider.DeactivateByToken().Item1);
            try
            {
                StoreLicenseFile("stored.token.value");
                Assert.Equal("Refused: deactivation of a stored licence", LicenseProvider.DeactivateByToken().Item1);
            }
            finally
            {
                DeleteLicenseFile();
            }
        }

        [Fact]
        public void GetLicenseWithoutFileIsCommunity()
        {
            // With no licence file there is nothing to verify, so Error stays null and the wallet
            // falls back to the Community plan.
            var wallet = LicenseProvider.GetLicense(new Dictionary<string, string> { { "AssemblyCompany", "Example" } }, false);

            Assert.Null(wallet.Error);
            Assert.Equal("Community", wallet.Aspect.GetPlanName());
            Assert.Equal(2, wallet.Aspect.GetLimit());
            // Each Demand counts against the limit of 2: the first two pass and the third returns
            // false.
            Assert.Equal(new[] { true, true, false }, new[] { wallet.Aspect.Demand(), wallet.Aspect.Demand(), wallet.Aspect.Demand() });
            Assert.Equal(10, wallet.Test.GetLimit());
        }

        [Fact]
        public void GetLicenseWithAnUnverifiedFileSetsErrorAndStaysCommunity()
        {
            try
            {
                // A token that does not verify sets Error, but the wallet still gets Community
                // limits rather than failing.
                StoreLicenseFile("not.a.token");
                var wallet = LicenseProvider.GetLicense(new Dictionary<string, string>(), false);

                Assert.NotNull(wallet.Error);
                Assert.Equal("Community", wallet.Aspect.GetPlanName());
                Assert.Equal(2, wallet.Aspect.GetLimit());
            }
            finally
            {
                DeleteLicenseFile();
            }
        }
    }

    public class LicensingRuleTests
    {
        [Fact]
        public void JwtSignedWithTheKeyVerifiesAndTamperedOrMalformedTokensAreRejected()
        {
            // A fresh 1024-bit key is made for each run. ExportCspBlob(true) includes the private
            // parameters and false exports only the public ones, both passed to the codec as
            // base64 text.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var privateKey = Convert.ToBase64String(rsa.ExportCspBlob(true));
                var publicKey = Convert.ToBase64String(rsa.ExportCspBlob(false));
                var token = JwtCodec.Sign(new AccessToken { User = "someone", ValidDays = 3 }, privateKey);

                Assert.Equal("someone", JwtCodec.Verify<AccessToken>(token, publicKey).User);

                var parts = token.Split('.');
                // Splices another validly signed payload between the first token's header and
                // signature, so the signature no longer matches its payload.
                var forged = JwtCodec.Sign(new AccessToken { User = "intruder", ValidDays = 3 }, privateKey).Split('.')[1];
                Assert.Throws<CryptographicException>(() => JwtCodec.Verify<AccessToken>(parts[0] + "." + forged + "." + parts[2], publicKey));
                // A token with only two dot-separated parts is rejected as malformed before any
                // signature check.
                Assert.Throws<FormatException>(() => JwtCodec.Verify<AccessToken>(parts[0] + "." + parts[1], publicKey));
            }
        }

        [Fact]
        public void GateAllowsPlanFeaturesAlwaysAndCountsOthersUpToTheLimit()
        {
            // Limit 1 with one plan feature. Trace: "feature" passes without counting; null takes
            // the one counted slot; "other" would be a second and fails; "feature" still passes.
            var gate = new LicenseGate(new LicensePlan(SubscriptionPlan.Community, 1, new[] { "feature" }));

            Assert.True(gate.Demand("feature"));
            Assert.True(gate.Demand(null));
            Assert.False(gate.Demand("other"));
            Assert.True(gate.Demand("feature"));
        }

        [Fact]
        public void UnlimitedGateNeverStops()
        {
            // A limit of -1 means unlimited, so all 50 demands pass.
            var gate = new LicenseGate(new LicensePlan(SubscriptionPlan.Community, -1, null));

            for (var i = 0; i < 50; i++)
            {
                Assert.True(gate.Demand(null));
            }
        }

        [Fact]
        public void PlanRefusesNegativeLimitsOtherThanUnlimited()
        {
            // -1 is the only negative limit the plan accepts; -2 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => new LicensePlan(SubscriptionPlan.Community, -2, null));
        }
    }
}
