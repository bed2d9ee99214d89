/*
 * Runs the real service against a network namespace built for each test and checks which links it
 * leaves up, what it logs and what it pushes to the Client. Each test builds a ServiceRun from a
 * DNS domain and pairs of link name and address, starts the service, then polls with WaitFor,
 * since the service acts after Start returns. Dispose stops the service and removes the namespace
 * even when an assert fails. Names carry the kind: the service reports a ppp link as Dialup, and
 * the tests expect eth names read as Ethernet and Wireless names as wireless.
 */
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's jobs, each in a network namespace of its own. The registry holds no
    /// setting at the start, so the service creates the DNS suffix "mycorp.net".
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Each is passed as the namespace's DNS domain: Inside matches the suffix the service
        /// creates, Outside matches nothing.
        /// </summary>
        private const string Inside = "mycorp.net";
        private const string Outside = "example.org";

        [Fact]
        public void StartListsTheConnectionsAndChecksThePolicy()
        {
            // ppp0 has no address, yet the test expects it listed as Dialup.
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "ppp0", "-"))
            {
                run.Start();
                Client c = run.Client;
                Assert.True(Client.WaitFor(() => c.Has(c.Lines, "policy check!") && c.Has(c.Lines, "ppp0 -> network type is Dialup"), 30));
                Assert.True(c.Has(c.Lines, "eth1 -> network type is Ethernet"));
                // Loopback is left out of the connections, so no "lo -> " line may appear.
                Assert.False(c.Has(c.Lines, "lo -> "));
            }
        }

        [Fact]
        public void OutsideEveryEthernetAndWirelessIsEnabled()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "Wireless0", "10.20.0.2/16"))
            {
                // Both links go down before Start, so only the service can bring them back up.
                run.Link("link set eth1 down");
                run.Link("link set Wireless0 down");
                run.Start();
                Assert.True(Client.WaitFor(() => run.IsUp("eth1") && run.IsUp("Wireless0"), 60));
                // Checked without waiting: once both links are up the Monitoring text is expected
                // already sent.
                Assert.True(run.Client.Has(run.Client.Texts, "One Network Limitation (Monitoring)"));
            }
        }

        [Fact]
        public void InsideByDnsSuffixTheBestConnectionStays()
        {
            // Every link has an address under the inside suffix; only eth1 is expected to stay,
            // with one balloon for each link disabled.
            using (ServiceRun run = new ServiceRun(Inside, "eth1", "192.168.10.2/24", "Wireless0", "10.20.0.2/16", "ppp0", "198.51.100.2/24"))
            {
                run.Start();
                Client c = run.Client;
                // The count of 2 matches one balloon for each of the two disabled links.
                Assert.True(Client.WaitFor(() => !run.IsUp("Wireless0") && !run.IsUp("ppp0") && c.Balloons.Count == 2, 60));
                Assert.True(run.IsUp("eth1"));
                Assert.True(c.Has(c.Balloons, "[Wireless0] is now disabled"));
                Assert.True(c.Has(c.Balloons, "[ppp0] is now disabled"));
                Assert.True(c.Has(c.Texts, "One Network Limitation (Enforcing)"));
            }
        }

        [Fact]
        public void VpnWithEthernetLeavesOneEthernetAndTheVpn()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "eth2", "192.168.20.2/24",
                "Wireless0", "10.20.0.2/16", "ppp0", "10.8.0.2/24", "ppp1", "198.51.100.2/24"))
            {
                run.Start();
                // Comparing eth1 with eth2 accepts either one as the Ethernet link kept.
                Assert.True(Client.WaitFor(() => !run.IsUp("Wireless0") && !run.IsUp("ppp1") && run.IsUp("eth1") != run.IsUp("eth2"), 60));
                Assert.True(run.IsUp("ppp0"));
            }
        }

        [Fact]
        public void VpnWithPublicDialupLeavesTheOldestDialup()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "-", "Wireless0", "10.20.0.2/16",
                "ppp0", "10.8.0.2/24", "ppp1", "198.51.100.2/24", "ppp2", "-"))
            {
                run.Start();
                // Waits for the first policy pass to end before reading the links.
                Assert.True(run.Started("Stopping all Dialup adapters..."));
                Assert.False(run.IsUp("eth1") || run.IsUp("Wireless0"));
                // ppp2 has no address yet, so it stays up beside ppp0 and the public dial-up ppp1.
                Assert.True(run.IsUp("ppp0") && run.IsUp("ppp1") && run.IsUp("ppp2"));
                // A public address on ppp2 makes a second public dial-up; the newer one, ppp2, is
                // expected to go, leaving the oldest.
                run.Link("addr add 198.51.100.6/24 dev ppp2");
                // 90 s leaves time for the service to see the address change and run the policy
                // again.
                Assert.True(Client.WaitFor(() => !run.IsUp("ppp2"), 90));
                Assert.True(run.IsUp("ppp0") && run.IsUp("ppp1"));
            }
        }

        [Fact]
        public void TwoPublicDialupsUpAtTheStartLeaveOneAndTheServiceRuns()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "-",
                "ppp0", "10.8.0.2/24", "ppp1", "198.51.100.2/24", "ppp2", "203.0.113.2/24"))
            {
                run.Start();
                // Exactly one of the two public dial-ups must remain; either may.
                Assert.True(Client.WaitFor(() => run.IsUp("ppp1") != run.IsUp("ppp2"), 60));
                Thread.Sleep(3000); // DisableInterface waits 2 s after the switch, then OnStart returns
                // Read again after the wait, so a later pass can't have changed the result unseen.
                Assert.True(run.IsUp("ppp0") && run.IsUp("ppp1") != run.IsUp("ppp2"));
                // The service must exit within 30 s of SIGTERM and log its stop line.
                Assert.True(run.Stop());
                Assert.True(run.Client.Has(run.Client.Lines, "ONL Service stopped"));
            }
        }

        [Fact]
        public void VpnOverWirelessDisablesTheConnectionsThatTakeNoPart()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "-", "Wireless0", "10.20.0.2/16", "ppp0", "10.8.0.2/24"))
            {
                run.Start();
                // eth1 has no address and takes no part in the tunnel over Wireless0, so it is the
                // link expected to go down.
                Assert.True(Client.WaitFor(() => !run.IsUp("eth1"), 60));
                Assert.True(run.IsUp("Wireless0") && run.IsUp("ppp0"));
                Assert.True(run.Client.Has(run.Client.Lines, "Wireless adapter found (Wireless0), Tunnel Present !"));
            }
        }

        [Fact]
        public void AnAddressChangeRunsThePolicyAgain()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "Wireless0", "10.20.0.2/16", "ppp0", "-"))
            {
                run.Start();
                Client c = run.Client;
                // Waits for startup to end, so the address added next comes after the first pass.
                Assert.True(run.Started("Starting all Wireless adapters..."));
                // A private address makes ppp0 a VPN; Wireless0 is then expected to go and the
                // text to switch to Enforcing.
                run.Link("addr add 10.8.0.2/24 dev ppp0");
                Assert.True(Client.WaitFor(() => !run.IsUp("Wireless0"), 60));
                Assert.True(c.Has(c.Lines, "Network change event!"));
                Assert.True(c.Has(c.Texts, "One Network Limitation (Enforcing)"));
                Assert.True(run.IsUp("eth1") && run.IsUp("ppp0"));
            }
        }

        [Fact]
        public void AddressChangesAreHandledOneAtATime()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "Wireless0", "10.20.0.2/16", "ppp0", "-", "ppp1", "-"))
            {
                run.Start();
                Client c = run.Client;
                Assert.True(run.Started("Starting all Wireless adapters..."));
                run.Link("addr add 10.8.0.2/24 dev ppp0");
                // Half a second apart, so the second change may come while the first is still
                // handled.
                Thread.Sleep(500);
                run.Link("addr add 198.51.100.2/24 dev ppp1");
                // At least three passes: the startup one and one for each address change.
                Assert.True(Client.WaitFor(() => c.Lines.FindAll(l => l == "policy check!").Count >= 3, 90));
                string order = string.Join("|", c.Lines.FindAll(l => l == "Network change event!" || l == "policy check!"));
                // Two change events in a row without a policy check between them would mean a
                // second change began before the first was handled.
                Assert.DoesNotContain("Network change event!|Network change event!", order);
                // With the VPN on ppp0, ppp1's public address is expected to take ppp1 down along
                // with Wireless0.
                Assert.True(!run.IsUp("Wireless0") && !run.IsUp("ppp1") && run.IsUp("eth1") && run.IsUp("ppp0"));
            }
        }

        [Fact]
        public void ARemovedConnectionLeavesTheServiceEnforcing()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24", "eth2", "192.168.20.2/24", "Wireless0", "10.20.0.2/16", "ppp0", "-"))
            {
                run.Start();
                Assert.True(run.Started("Starting all Wireless adapters..."));
                // eth2 is deleted outright, so the service meets a connection that vanishes.
                run.Link("link del eth2");
                run.Link("addr add 10.8.0.2/24 dev ppp0");
                Assert.True(run.Started("Stopping all Dialup adapters..."));
                Assert.False(run.IsUp("Wireless0"));
                // Removing the VPN address is expected to bring Wireless0 back, showing the
                // service still enforces after eth2 went.
                run.Link("addr del 10.8.0.2/24 dev ppp0");
                Assert.True(Client.WaitFor(() => run.IsUp("Wireless0"), 90));
                Assert.True(run.IsUp("eth1") && run.IsUp("ppp0"));
            }
        }

        [Fact]
        public void StopIsLoggedAndTheServiceStartsAgain()
        {
            using (ServiceRun run = new ServiceRun(Outside, "eth1", "192.168.10.2/24"))
            {
                run.Start();
                Client c = run.Client;
                // Stopped before OnStart returns, mono-service would leave its lock file and the
                // second Start would not run.
                Assert.True(run.Started("Starting all Wireless adapters..."));
                Assert.True(run.Stop());
                Assert.True(c.Has(c.Lines, "ONL Service stopped"));
                // The same Client registers again, so the second run's lines are added to the
                // first run's.
                run.Start();
                // A count of 2 means one policy check from each run, both in the same list.
                Assert.True(Client.WaitFor(() => c.Lines.FindAll(l => l == "policy check!").Count == 2, 30));
            }
        }
    }
}
