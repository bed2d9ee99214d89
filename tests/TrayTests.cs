/*
 * Runs the tray program under X with a simulated network service and checks what the user sees.
 * TrayFixture starts the program before the service, records its tray text and window state,
 * starts the service, gives ppp0 an address and waits for the program to log the dial-up stop.
 * Each TrayTests test reads those recorded values or drives the same running program.
 * TrayStartFailureTests instead takes the program's IPC port first and checks that it shows a
 * message box and exits once the box is dismissed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tray program started before the service, which then starts outside the internal
    /// network; then a VPN dial-up connects, and the service disables the wireless connection.
    /// </summary>
    public class TrayFixture : IDisposable
    {
        public readonly ServiceRun Service = new ServiceRun("example.org", "eth1", "192.168.10.2/24", "Wireless0", "10.20.0.2/16", "ppp0", "-");
        public readonly FormHost Program;
        public readonly string TextBeforeService, WindowAtStart, TextWithService;
        public readonly bool IconAtStart;

        /// <summary>
        /// Each wait relies on the step before it: the tray text must change before the service's
        /// state is read, and ppp0 must get an address before the log can show dial-up adapters
        /// stopping.
        /// </summary>
        public TrayFixture()
        {
            Program = FormHost.Start();
            Thread.Sleep(2500); // the program tries each second to reach the service
            TextBeforeService = Program.TrayText();
            WindowAtStart = ServiceRun.Run("xprop", "-name \"One Network Limitation\"");
            IconAtStart = Program.TrayIconShown();
            Service.Launch();
            // Blocks until the tray text leaves its pre-service value, which shows the program has
            // reached the service.
            Client.WaitFor(() => Program.TrayText() != TextBeforeService, 60);
            TextWithService = Program.TrayText();
            Thread.Sleep(2000); // for the service's OnStart to return
            Service.Link("addr add 10.8.0.2/24 dev ppp0");
            Client.WaitFor(() => Array.Exists(Program.Lines(), l => l.EndsWith("Stopping all Dialup adapters...")), 60);
        }

        public void Dispose()
        {
            // Stops the service before the program exits.
            Service.Dispose();
            Program.Exit();
        }
    }

    /// <summary>
    /// xUnit builds one TrayFixture for this class and shares it, so all tests act on the same
    /// running program and must leave it usable.
    /// </summary>
    public class TrayTests : IClassFixture<TrayFixture>
    {
        private readonly TrayFixture tray;

        public TrayTests(TrayFixture tray)
        {
            this.tray = tray;
        }

        [Fact]
        public void StartsInTheTrayAndWaitsForTheService()
        {
            Assert.Equal("One Network Limitation (Starting)", tray.TextBeforeService);
            Assert.True(tray.IconAtStart);
            Assert.Contains("Initial state is Iconic State.", tray.WindowAtStart); // minimized
            Assert.Contains("_NET_WM_STATE_SKIP_TASKBAR", tray.WindowAtStart);
            Assert.Equal("One Network Limitation (Monitoring)", tray.TextWithService);
        }

        [Fact]
        public void ServiceLogLinesShowWithTheirTime()
        {
            Assert.Contains(tray.Program.Lines(), l => Regex.IsMatch(l, @"^\d\d:\d\d:\d\d \*\*\* Disable Wireless0$"));
        }

        [Fact]
        public void ServiceBalloonShowsAsWarning()
        {
            string[] balloon = tray.Program.Balloon();
            Assert.Equal("One Network Limitation", balloon[0]);
            Assert.StartsWith("The network connection [Wireless0] is now disabled", balloon[1]);
            Assert.Equal("Warning", balloon[2]);
        }

        [Fact]
        public void TrayTextFollowsTheService()
        {
            Assert.Equal("One Network Limitation (Enforcing)", tray.Program.TrayText());
        }

        [Fact]
        public void DoubleClickShowsTheWindow()
        {
            // Hiding the window first means the double-click, not an earlier test, is what makes
            // it visible.
            tray.Program.Close();
            tray.Program.DoubleClickTrayIcon();
            Assert.Equal("Normal True False", tray.Program.Window());
        }

        [Fact]
        public void ClosingOnlyHidesTheWindow()
        {
            tray.Program.Close();
            Assert.EndsWith("False False", tray.Program.Window());
            // Ended(1) being false shows the process is still running after the close.
            Assert.False(tray.Program.Ended(1));
        }

        [Fact]
        public void WriteToFileSavesTheLinesShownUnlessCancelled()
        {
            // The directory is recreated empty so leftover files can't break the final emptiness
            // check.
            string dir = Path.Combine(Path.GetTempPath(), "onl-test-write");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            tray.Program.DoubleClickTrayIcon();
            // Passing true saves the file and returns its name; passing false below cancels the
            // save.
            string name = tray.Program.WriteToFile(dir, true);
            Assert.Matches(@"^ONL-\d\.\d-\d{14}\.txt$", name);
            Assert.True(Client.WaitFor(() => File.Exists(Path.Combine(dir, name)), 10));
            Assert.Equal(tray.Program.Lines(), File.ReadAllLines(Path.Combine(dir, name)));
            File.Delete(Path.Combine(dir, name));
            tray.Program.WriteToFile(dir, false);
            // Gives a cancelled save time to show up as a stray file before the directory is
            // checked.
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }

    public class TrayStartFailureTests
    {
        [Fact]
        public void WhenItsChannelCantBeRegisteredItSaysSoAndEnds()
        {
            // Holds IPC port "myClient" for the whole test, so the program started below can't
            // register its channel there.
            IpcServerChannel taken = new IpcServerChannel("taken", "myClient");
            ChannelServices.RegisterChannel(taken, false);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InterfaceSelector.exe"));
                psi.UseShellExecute = false;
                using (Process program = Process.Start(psi))
                {
                    // the message box is the program's only window; click its OK button
                    string box = ServiceRun.Run("xdotool", "search --sync --name \"^One Network Limitation$\"").Trim();
                    string[] geometry = ServiceRun.Run("xdotool", "getwindowgeometry --shell " + box).Split('\n');
                    // xdotool's --shell output has lines such as X=100, WIDTH=300 and HEIGHT=120,
                    // so the substrings drop the "X=", "WIDTH=" and "HEIGHT=" prefixes.
                    int x = int.Parse(geometry[1].Substring(2)), y = int.Parse(geometry[2].Substring(2));
                    int width = int.Parse(geometry[3].Substring(6)), height = int.Parse(geometry[4].Substring(7));
                    // With X=100, Y=50, WIDTH=300, HEIGHT=120 this clicks at (250, 148): the box's
                    // horizontal centre, 22 pixels above its bottom edge.
                    ServiceRun.Run("xdotool", string.Format("mousemove {0} {1} click 1", x + width / 2, y + height - 22));
                    bool ended = program.WaitForExit(15000);
                    // The process is killed before the assertion, so a failing test leaves no
                    // program running.
                    if (!ended)
                        program.Kill();
                    Assert.True(ended);
                }
            }
            finally
            {
                // Freeing the port in finally lets later tests and programs use it even if this
                // test fails.
                ChannelServices.UnregisterChannel(taken);
            }
        }
    }
}
