using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The real service, started by mono-service inside a network namespace that stubs/netns.sh
    /// makes for it, with its registry in a folder of its own, and a Client registered with it.
    /// </summary>
    public class ServiceRun : IDisposable
    {
        public const string Ns = "onl-test";
        public readonly Client Client = new Client();
        private readonly string registry = Path.Combine(Path.GetTempPath(), "onl-test-registry");
        private readonly string lockFile = "/tmp/" + Ns + ".lock";
        private Process service;

        /// <summary>
        /// links: pairs of a link name and its address ("-" for none), as netns.sh takes them.
        /// </summary>
        public ServiceRun(string dnsDomain, params string[] links)
        {
            Run(NetNs, "del " + Ns);
            Run(NetNs, string.Format("add {0} {1} {2}", Ns, dnsDomain, string.Join(" ", links)));
        }

        private static string NetNs
        {
            get
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "stubs/netns.sh")))
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                return Path.Combine(root, "stubs/netns.sh");
            }
        }

        /// <summary>
        /// Starts the service and registers the client with it.
        /// </summary>
        public void Start()
        {
            Launch();
            Client.Register("ipc://myChannel/TalkIsGood", Ns);
        }

        public void Launch()
        {
            ProcessStartInfo psi = new ProcessStartInfo("ip", string.Format("netns exec {0} mono-service --no-daemon -l:{1} {2}",
                Ns, lockFile, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InterfaceSelectorService.exe")));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            service = Process.Start(psi);
        }

        /// <summary>
        /// Waits for a line that the service logs, such as the last one of OnStart, then a second
        /// for the step it begins (OnStart returning, a last switch) to finish.
        /// </summary>
        public bool Started(string lastLine)
        {
            bool started = Client.WaitFor(() => Client.Has(Client.Lines, lastLine), 60);
            Thread.Sleep(1000);
            return started;
        }

        /// <summary>
        /// Stops the service as mono-service is stopped: SIGTERM. Before OnStart has returned,
        /// mono-service ends at once, leaving its lock file, and won't start again until it is gone.
        /// </summary>
        public bool Stop()
        {
            Run("kill", service.Id.ToString());
            return service.WaitForExit(30000);
        }

        public void Link(string args)
        {
            Run("ip", string.Format("-n {0} {1}", Ns, args));
        }

        /// <summary>
        /// Whether the link is administratively up, as the Network Connections stand-in tells
        /// an enabled connection.
        /// </summary>
        public bool IsUp(string link)
        {
            string line = Run("ip", string.Format("-n {0} -o link show dev {1}", Ns, link));
            string flags = line.Substring(line.IndexOf('<') + 1, line.IndexOf('>') - line.IndexOf('<') - 1);
            return Array.IndexOf(flags.Split(','), "UP") >= 0;
        }

        public void Dispose()
        {
            if (service != null && !service.HasExited && !Stop())
                service.Kill();
            File.Delete(lockFile);
            Run(NetNs, "del " + Ns);
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
        }

        public static string Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + args + " failed");
                return output;
            }
        }
    }
}
