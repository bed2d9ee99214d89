// Stand-in for the Windows Shell (Shell32) and its Network Connections folder, a host that can't be
// had here. It holds only what the programs call, and works on this machine's network interfaces:
// the Control Panel holds "Network Connections", whose items are the links in /sys/class/net
// (loopback left out), and their verbs bring a link up or down with `ip link`.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object vDir);
    }

    public class ShellClass : Shell
    {
        private const string NetDir = "/sys/class/net";

        /// <summary>
        /// Only 3, the Control Panel, is known; it holds the Network Connections folder.
        /// </summary>
        public Folder NameSpace(object vDir)
        {
            if (Convert.ToInt32(vDir) != 3)
                return null;
            FolderItem connections = new FolderItem("Network Connections", new Folder(NetworkConnections));
            return new Folder(delegate { return new FolderItem[] { connections }; });
        }

        private static IEnumerable<FolderItem> NetworkConnections()
        {
            List<FolderItem> items = new List<FolderItem>();
            foreach (string dir in Directory.GetDirectories(NetDir))
            {
                string name = Path.GetFileName(dir);
                if ((Flags(name) & 0x8) == 0) // IFF_LOOPBACK
                    items.Add(new FolderItem2(name));
            }
            return items;
        }

        internal static int Flags(string name)
        {
            return Convert.ToInt32(File.ReadAllText(Path.Combine(Path.Combine(NetDir, name), "flags")).Trim(), 16);
        }
    }

    public class Folder
    {
        private readonly Func<IEnumerable<FolderItem>> list;

        internal Folder(Func<IEnumerable<FolderItem>> list)
        {
            this.list = list;
        }

        public FolderItems Items()
        {
            return new FolderItems(list());
        }
    }

    public class FolderItems : IEnumerable
    {
        private readonly IEnumerable<FolderItem> items;

        internal FolderItems(IEnumerable<FolderItem> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class FolderItem
    {
        private readonly string name;
        private readonly Folder folder;

        internal FolderItem(string name, Folder folder)
        {
            this.name = name;
            this.folder = folder;
        }

        public string Name
        {
            get { return name; }
        }

        public object GetFolder
        {
            get { return folder; }
        }
    }

    /// <summary>
    /// A network connection: a dial-up (a ppp link) connects and disconnects, any other link is
    /// enabled and disabled; it counts as on while its link is administratively up (IFF_UP).
    /// </summary>
    public class FolderItem2 : FolderItem
    {
        internal FolderItem2(string name) : base(name, null)
        {
        }

        public object ExtendedProperty(string sPropName)
        {
            if (sPropName != "infotip")
                return null;
            return string.Format("{0}, {1}", IsDialup ? "Dial-up" : "LAN or High-Speed Internet", IsUp ? "Enabled" : "Disabled");
        }

        public FolderItemVerbs Verbs()
        {
            bool up = IsUp; // read once, so the verb's name and what it does agree
            string verb;
            if (IsDialup)
                verb = up ? "Disc&onnect" : "C&onnect";
            else
                verb = up ? "Disa&ble" : "En&able";
            return new FolderItemVerbs(new FolderItemVerb(verb, Name, !up));
        }

        private bool IsDialup
        {
            get { return Name.StartsWith("ppp"); }
        }

        private bool IsUp
        {
            get { return (ShellClass.Flags(Name) & 0x1) != 0; } // IFF_UP
        }
    }

    public class FolderItemVerbs : IEnumerable
    {
        private readonly FolderItemVerb[] verbs;

        internal FolderItemVerbs(params FolderItemVerb[] verbs)
        {
            this.verbs = verbs;
        }

        public IEnumerator GetEnumerator()
        {
            return verbs.GetEnumerator();
        }
    }

    public class FolderItemVerb
    {
        private readonly string name;
        private readonly string link;
        private readonly bool up;

        internal FolderItemVerb(string name, string link, bool up)
        {
            this.name = name;
            this.link = link;
            this.up = up;
        }

        public string Name
        {
            get { return name; }
        }

        public void DoIt()
        {
            ProcessStartInfo psi = new ProcessStartInfo("ip", string.Format("link set dev {0} {1}", link, up ? "up" : "down"));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
            }
        }
    }
}
