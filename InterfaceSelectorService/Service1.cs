/*
 * Runs as a Windows service that decides which network connections may stay active. It judges the
 * machine to be on the internal network by two signals: a DNS suffix that matches a
 * comma-separated list in the registry, or a dialup-type connection with a private IPv4 address.
 * OnStart builds the static Adapters pool from the shell's network connections folder, opens an
 * IPC remoting channel to UI clients through ServerTalk, records each adapter's baseline state and
 * runs CheckPolicy once. After that, each address-change event waits for the change to settle
 * through CheckConnections and then reruns CheckPolicy. CheckPolicy turns connections off or on by
 * invoking their shell Enable, Disable, Connect or Disconnect verbs, and log lines go to the event
 * log and to every connected client.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using Shell32;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

using ClientServerCommunication;
using System.ComponentModel;


namespace InterfaceSelectorService
{
    /// <summary>
    /// The service callbacks and handlers all read and write the static Adapters pool. The
    /// Synchronized attributes lock on this instance, so OnStart, OnStop and the address-change
    /// handler never run at the same time.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Disposed in Dispose when set; InitializeComponent leaves it null.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Starts true, so the first CheckPolicy that finds no internal network re-enables all
        /// Ethernet and wireless connections. After that it records whether the last check was
        /// enforcing, so the re-enable happens only on a switch from enforcing to monitoring.
        /// </summary>
        private bool PolicyEnforcementActive = true;


        /// <summary>
        /// Levels passed to Log. LOG_DEBUG produces no event-log entry but is still sent to
        /// clients; ERR and WARNING are written under the ONLService event source.
        /// </summary>
        private const int LOG_DEBUG = 1;
        private const int LOG_INFO = 2;
        private const int LOG_ERR = 3;
        private const int LOG_WARNING = 4;

        /// <summary>
        /// Keyed by the shell connection display name. That name must equal NetworkInterface.Name
        /// for the lookups of address, status, suffix and type to find the interface. The pool is
        /// null before OnStart and after OnStop.
        /// </summary>
        private static NetworkAdapterPool Adapters;


        /// <summary>
        /// The network events are subscribed at construction, before OnStart runs, so the address
        /// handler has to cope with a null pool.
        /// </summary>
        public Service1()
        {
            InitializeComponent();

            // register network changed event. Will be used to detect 
            // network interface changes (up/down)
            NetworkChange.NetworkAvailabilityChanged +=
                new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            // Address changes drive the rescan and the policy check; availability changes are only
            // logged.
            NetworkChange.NetworkAddressChanged +=
                new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
        }

        /// <summary>
        /// The lock is held for the whole start, so an address-change event raised during startup
        /// waits until the pool is filled and the first policy check has finished.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void OnStart(string[] args)
        {
            Log(LOG_INFO, "ONL Service starting");

            // A new pool on every start; it replaces anything left from an earlier run and is
            // filled from the shell folder below.
            Adapters = new NetworkAdapterPool();

            Folder folder = GetNetworkConnectionsFolder();
            // Without the folder, startup ends here with an empty pool: no remoting channel is
            // opened and no adapters are tracked.
            if (folder == null)
            {
                Log(LOG_ERR, "Network connections folder not found.");
                return;
            }

            string versionstring = Application.ProductVersion.Substring(0, 3);
            Log(LOG_INFO, "ONL version {0} started", versionstring);

            // From here on, Log output can reach clients that connect over the channel, and client
            // callbacks are routed to NewUser and ClientToHost.
            RegisterChannel();
            ServerTalk.NewUser = new delUserInfo(NewUser);
            ServerTalk.OnData = new delCommsInfo(ClientToHost);

            // Display network connection names
            FolderItems items = folder.Items();
            // Each shell connection becomes one pool entry, and its infotip extended property is
            // appended to the logged name. Type starts as "Unknown" and IPAddress as
            // IPAddress.None, so GetInterfaceType and GetInitialState fill them in properly.
            foreach (FolderItem2 item in items)
            {
                string s = string.Format("{0} ({1})",
                    item.Name, ((string)item.ExtendedProperty("infotip")).ToString());

                bool isEnabled = IsNetworkConnectionEnabled(item);
                Log(LOG_INFO, "Found {0}   Enabled={1}", s, isEnabled);

                NetworkAdapter adapter = new NetworkAdapter();
                adapter.Name = item.Name;
                adapter.Item = item;
                adapter.IsOperational = OpStatus(item.Name);
                adapter.IsEnabled = isEnabled;
                adapter.IPAddress = IPAddress.None;
                adapter.Type = "Unknown";

                // The key and adapter.Name are the same shell display name, and every later
                // NetworkInterface lookup compares against this string.
                Adapters.Add(item.Name, adapter);
            }

            // list the dns suffix of every interface

            GetDNSSuffixes();

            // GetInitialState must run before the checks. It records each adapter's type, address
            // and lastchange time, which CheckPolicy's dialup ordering and its type tests read.
            GetInitialState();

            CheckLocation();

            CheckPolicy();
        }



        /// <summary>
        /// Clearing the static pool makes any later address-change event return at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void OnStop()
        {
            Log(LOG_INFO, "ONL Service stopped");

            Adapters = null;
        }

        /// <summary>
        /// Opens up a .net remoting channel for comms with the UI
        /// </summary>
        private void RegisterChannel()
        {
            // Binary formatting on both sides. The server sink's Full filter level lets the
            // service deserialize any serializable type sent by clients, not only the low-level
            // set.
            BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
            BinaryServerFormatterSinkProvider serverSinkProvider = new BinaryServerFormatterSinkProvider();
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

            // portName names the local IPC endpoint that clients connect to. authorizedGroup set
            // to Everyone lets processes of any local account open that endpoint.
            IDictionary properties = new Hashtable();
            properties["portName"] = "myChannel";
            properties["authorizedGroup"] = "Everyone";

            IpcChannel channel = new IpcChannel(
                    properties,
                    clientSinkProvider,
                    serverSinkProvider);

            ChannelServices.RegisterChannel(channel, false);

            // Clients reach the ServerTalk object under the URI TalkIsGood on that port. Singleton
            // mode sends every call from every client to that one instance.
            string objectUri = "TalkIsGood";
            WellKnownObjectMode objectMode = WellKnownObjectMode.Singleton;

            WellKnownServiceTypeEntry remoteObject = new WellKnownServiceTypeEntry(
                typeof(ServerTalk),
                objectUri,
                objectMode);
            RemotingConfiguration.RegisterWellKnownServiceType(remoteObject);
        }



        /// <summary>
        /// A user instance has started
        /// </summary>
        private void NewUser(string UserID)
        {
        }

        /// <summary>
        /// New data from a client arrived
        /// </summary>
        private void ClientToHost(CommsInfo info)
        {
        }




        /// <summary>
        /// The message is formatted first, so a message whose placeholders don't fit parms throws
        /// out of Log before anything is written. Event-log failures are swallowed so logging never
        /// stops the caller, while a failure to reach clients is written to the event log as an
        /// error.
        /// </summary>
        private void Log(int type, string sMessage, params object[] parms)
        {
            string logLine = string.Format(sMessage, parms);

            try
            {
                switch (type)
                {
                    case LOG_INFO: LogInfo(logLine); break;
                    case LOG_ERR: LogError(logLine); break;
                    case LOG_WARNING: LogWarning(logLine); break;
                    case LOG_DEBUG: break;
                }
            }
            catch { }

            try
            {
                // "*" addresses every connected client; debug lines reach clients even though the
                // switch above writes nothing for them.
                ServerTalk.SendMessageToClient("*", logLine);
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
            }
        }

        void LogInfo(string sMessage)
        {
        }

        /// <summary>
        /// Writes under the ONLService event source, the same name that InitializeComponent gives
        /// the service.
        /// </summary>
        void LogWarning(string sMessage)
        {
            System.Diagnostics.EventLog.WriteEntry("ONLService", sMessage, System.Diagnostics.EventLogEntryType.Warning);

        }

        void LogError(string sMessage)
        {
            System.Diagnostics.EventLog.WriteEntry("ONLService", sMessage, System.Diagnostics.EventLogEntryType.Error);
        }





        /// <summary>
        /// Event handler: called when a network address changes; one at a time, and not
        /// while the service starts or stops
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // Events can arrive before OnStart fills the pool or after OnStop clears it; both
            // cases are ignored.
            if (Adapters == null) return;

            Log(LOG_DEBUG, "--------------------");
            Log(LOG_DEBUG, "Network change event!");

            // finding out would actually be way to fast, needs a little wait time

            Thread.Sleep(1000);

            // directly find out where we are...
            CheckLocation();

            // try for pretty long time to detect the network change

            int loop = 0;

            // Polls until some adapter's stored state differs from what the system now reports.
            // There are at most 10 rescans, 2 seconds apart, so a change that never shows up costs
            // about 20 seconds, plus the 1-second waits before and after, and CheckPolicy then
            // runs anyway.
            while (loop < 10 && !CheckConnections())
            {
                loop++;
                Thread.Sleep(2000);
                Log(LOG_DEBUG, "no change");
            }

            // By this point CheckConnections has written the new states into the pool; CheckPolicy
            // refreshes them again before it decides.
            Thread.Sleep(1000);

            CheckPolicy();
        }

        /// <summary>
        /// Not synchronized and not guarded by the pool check; it only logs and reads no adapter
        /// state.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Log(LOG_INFO, "--------------------");
            Log(LOG_INFO, "Network availability event!");

            if (e.IsAvailable)
            {

                Log(LOG_INFO, "NetworkChange, availability is there");

            }
            else
            {
                Log(LOG_INFO, "NetworkChange, availablility is lost");
            }
        }

        /// <summary>
        /// Unlike CheckConnections, it overwrites every field without comparing and stamps each
        /// adapter's lastchange with the current time. Ethernet, Wireless and Unknown adapters also
        /// get EnableCheckbox; other types get only SetCheckbox.
        /// </summary>
        private void GetInitialState()
        {
            //
            // basicly the same as CheckConnections but only to maintain
            // the current/initial state.
            //

            Log(LOG_DEBUG, "-- checking connections --");

            foreach (string k in Adapters.Keys)
            {
                Log(LOG_DEBUG, "getting state for {0}", k);

                NetworkAdapter adapter = Adapters[k];

                adapter.IPAddress = GetIPNumber(k);
                adapter.IsEnabled = IsNetworkConnectionEnabled(k);
                adapter.IsOperational = OpStatus(k);
                // GetInterfaceType does not store a "Dialup" type found through the shell verbs,
                // so this assignment is what records it in the pool.
                adapter.Type = GetInterfaceType(k);
                adapter.lastchange = DateTime.Now.Ticks;

                Log(LOG_DEBUG, "connection is {0}", adapter.IsEnabled);
                Log(LOG_DEBUG, "IsUp is {0}", adapter.IsOperational);
                Log(LOG_DEBUG, "ip address is {0}", adapter.IPAddress);

                // make all wirless and ethernet checkbox immediately active

                if (adapter.Type != null)
                {
                    if (adapter.Type.Equals("Ethernet") ||
                        adapter.Type.Equals("Wireless") ||
                        adapter.Type.Equals("Unknown"))
                    {
                        EnableCheckbox(adapter.Name, adapter.IsEnabled);
                    }
                }

                // set flags with current status

                SetCheckbox(adapter.Name, adapter.IsOperational);


            }


        }

        /// <summary>
        /// Called upon a network change, scan all interfaces
        /// </summary>
        private bool CheckConnections()
        {
            // Returns true if any adapter's enabled flag, operational status or IPv4 address
            // differs from the stored value. Every difference is written back, so a second call
            // with no new change returns false.
            Log(LOG_DEBUG, "-- checking connections --");

            bool itchanged = false;

            foreach (string k in Adapters.Keys)
            {
                Log(LOG_DEBUG, "looking at connection {0}", k);

                NetworkAdapter adapter = Adapters[k];
                bool change = false;

                // get connection status

                bool newIsEnabled = IsNetworkConnectionEnabled(k);

                if (adapter.IsEnabled != newIsEnabled)
                {
                    Log(LOG_DEBUG, "-> connection changed to {0}", newIsEnabled);
                    adapter.IsEnabled = newIsEnabled;
                    change = true;
                }
                else
                {
                    Log(LOG_DEBUG, "connection is {0}", adapter.IsEnabled);
                }

                // get operational status

                bool newIsUp = OpStatus(k);

                if (adapter.IsOperational != newIsUp)
                {
                    Log(LOG_DEBUG, "-> IsUp changed to {0}", newIsUp);
                    adapter.IsOperational = newIsUp;
                    change = true;
                }
                else
                {
                    Log(LOG_DEBUG, "IsUp is {0}", newIsUp);
                }


                // get ip address

                IPAddress newIPNumber = GetIPNumber(k);

                // IPAddress.Equals compares address values. An adapter with no IPv4 address
                // compares IPAddress.None with IPAddress.None and so counts as unchanged.
                if (!adapter.IPAddress.Equals(newIPNumber))
                {
                    Log(LOG_DEBUG, "-> ip address changed to {0}", newIPNumber);
                    adapter.IPAddress = newIPNumber;
                    change = true;
                }
                else
                {
                    Log(LOG_DEBUG, "ip address is {0}", newIPNumber);
                }

                // did something change?

                if (change)
                {
                    // yes something changed
                    adapter.lastchange = DateTime.Now.Ticks;

                    // lastchange is the sort key in DisableAllDialupButOne, so only adapters whose
                    // state really changed get a newer timestamp.
                    itchanged = true;

                    // determine scenario

                    bool valid = newIsUp && IsValidIP(newIPNumber);

                    // An adapter counts as up only when it is operational and holds a real IPv4
                    // address. IPAddress.None, GetIPNumber's fallback, is the one value IsValidIP
                    // rejects.
                    if (valid)
                    {

                        // configure detected interface

                        Log(LOG_DEBUG, "{0} changed to up", k);

                        // The private-address and suffix checks here only log; the decisions are
                        // made in CheckPolicy.
                        if (IsPrivate(adapter.IPAddress))
                        {
                            Log(LOG_DEBUG, "ip number is private");
                        }

                        string suffix = GetDNSSuffix(k);
                        Log(LOG_DEBUG, "dnssuffix is {0}", suffix);

                        if (SuffixMatchesRegistry(suffix))
                        {
                            Log(LOG_DEBUG, "suffix matches registry; this is a connection to the internal network");
                        }
                    }
                    else
                    {
                        Log(LOG_DEBUG, "{0} changed to down", k);
                    }

                    // turn the checkbox on/off

                    if (!adapter.IsDialup())
                    {
                        // Adapters for which IsDialup() is false get their checkbox enabled to
                        // match IsEnabled. SetCheckbox below runs for every changed adapter;
                        // unchanged adapters are only logged and their checkboxes are not touched.
                        EnableCheckbox(adapter.Name, adapter.IsEnabled);
                    }

                    SetCheckbox(adapter.Name, valid);


                }
                else
                {
                    bool valid = newIsUp && IsValidIP(newIPNumber);
                    if (valid)
                    {
                        Log(LOG_DEBUG, "{0} connection is up", k);
                    }
                    else
                    {
                        Log(LOG_DEBUG, "{0} connection is down", k);
                    }
                }
            }

            return itchanged;
        }


        enum ToggleMode { Toggle, Enable, Disable }



        private void EnableCheckbox(string name, bool b)
        {
        }

        private void SetLabel(string name, string s)
        {
        }

        private void SetCheckbox(string name, bool b)
        {

        }


        /// <summary>
        /// Opens the shell namespace selected by 0x03 and returns the folder of its first child
        /// named exactly "Network Connections", or null if there is none. It runs again on every
        /// enabled-state check.
        /// </summary>
        private static Folder GetNetworkConnectionsFolder()
        {
            Shell32.Shell shell = new ShellClass();
            Folder root = shell.NameSpace(0x03);
            FolderItems rootItems = root.Items();
            foreach (FolderItem item in rootItems)
            {
                if (item.Name == "Network Connections")
                {
                    return (Folder)item.GetFolder;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search by display name; returns null when no connection has that name.
        /// </summary>
        private static FolderItem2 GetNetworkConnection(Folder networkConnectionsFolder, string connectionName)
        {
            FolderItems networkConnections = networkConnectionsFolder.Items();
            foreach (FolderItem2 networkConnection in networkConnections)
            {
                if (networkConnection.Name == connectionName)
                {
                    return networkConnection;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the display names of all items in the folder, in the order the shell lists
        /// them.
        /// </summary>
        private ArrayList GetConnectionNames(Folder networkConnectionsFolder)
        {
            ArrayList connectionNames = new ArrayList();
            FolderItems networkConnections = networkConnectionsFolder.Items();
            foreach (FolderItem2 networkConnection in networkConnections)
            {
                connectionNames.Add(networkConnection.Name);
            }

            return connectionNames;
        }

        /// <summary>
        /// Looks up the stored shell item by pool key and checks it against a fresh folder listing.
        /// </summary>
        private bool IsNetworkConnectionEnabled(string name)
        {
            NetworkAdapter adapter = Adapters[name];

            return IsNetworkConnectionEnabled(adapter.Item);
        }

        private bool IsNetworkConnectionEnabled(FolderItem2 item)
        {
            Shell32.FolderItemVerb enableDisableVerb;
            return IsNetworkConnectionEnabled(item, out enableDisableVerb);
        }

        /// <summary>
        /// Rereads the connections folder on each call and finds the item by name, so a held
        /// FolderItem2 still reflects the current state. The first recognised verb decides: Enable
        /// or Connect means the connection is off, Disable or Disconnect means it is on. That verb
        /// is returned through the out parameter for DisableInterface and EnableInterface to
        /// invoke. A listed connection with none of these verbs throws; a connection no longer
        /// listed returns false with a null verb.
        /// </summary>
        private bool IsNetworkConnectionEnabled(FolderItem2 item, out Shell32.FolderItemVerb enableDisableVerb)
        {
            Folder networkConnectionsFolder = GetNetworkConnectionsFolder();

            FolderItems networkConnections = networkConnectionsFolder.Items();
            foreach (FolderItem2 networkConnection in networkConnections)
            {
                if (item.Name.Equals(networkConnection.Name))
                {
                    FolderItemVerbs verbs = networkConnection.Verbs();
                    foreach (FolderItemVerb verb in verbs)
                    {
                        if (verb.Name == "En&able")
                        {
                            enableDisableVerb = verb;
                            return false;
                        }
                        else if (verb.Name == "Disa&ble")
                        {
                            enableDisableVerb = verb;
                            return true;
                        }
                        else if (verb.Name == "C&onnect")
                        {
                            enableDisableVerb = verb;
                            return false;
                        }
                        else if (verb.Name == "Disc&onnect")
                        {
                            enableDisableVerb = verb;
                            return true;
                        }
                    }
                    throw new ArgumentException("No enable or disable verb found.");
                }
            }

            // the connection is gone from the folder (removed or unplugged)
            enableDisableVerb = null;
            return false;
        }

        /// <summary>
        /// Returns the display names of every verb on the connection, with their &amp; access-key
        /// markers intact.
        /// </summary>
        private ArrayList GetData(FolderItem2 networkConnection)
        {
            ArrayList verbNames = new ArrayList();
            FolderItemVerbs verbs = networkConnection.Verbs();
            foreach (FolderItemVerb verb in verbs)
            {
                verbNames.Add(verb.Name);
            }

            return verbNames;

        }


        /// <summary>
        /// True when any interface on the machine lists the given address among its DHCP servers;
        /// Equals compares address values.
        /// </summary>
        private bool FindDhcp(IPAddress dhcpAddress)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                foreach (IPAddress address in properties.DhcpServerAddresses)
                {
                    if (address.Equals(dhcpAddress))
                        return true;
                }
            }


            return false;
        }

        private IPAddress GetIPNumber(string name)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (name.Equals(adapter.Name))
                {
                    foreach (IPAddressInformation ipAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ipAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return ipAddressInformation.Address;

                        }
                    }
                }
            }

            return IPAddress.None;
        }

        private string GetDNSSuffix(string name)
        {
            String suffix = "<none>";

            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (name.Equals(adapter.Name))
                {
                    string dnsSuffix = adapter.GetIPProperties().DnsSuffix;
                    if (dnsSuffix != "")
                    {
                        suffix = dnsSuffix;
                    }
                    // Stops at the first interface with that name, even when its suffix is empty.
                    break;
                }
            }

            return suffix;
        }


        /// <summary>
        /// Logs the suffix of every interface the system reports, not only the pooled ones. At
        /// LOG_DEBUG these lines go only to clients.
        /// </summary>
        private void GetDNSSuffixes()
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            Log(LOG_DEBUG, "-- list all DNS suffixes --");

            foreach (NetworkInterface adapter in adapters)
            {
                string dnsSuffix = adapter.GetIPProperties().DnsSuffix;
                if (dnsSuffix == "")
                {
                    dnsSuffix = "<none>";
                }

                Log(LOG_DEBUG, "connection {0} has dns suffix {1}", adapter.Name, dnsSuffix);
            }
        }



        /// <summary>
        /// Returns the Description of the named interface, or null if none matches. Any exception
        /// during enumeration is replaced by a plain Exception with a fixed message, so callers see
        /// that message instead of the original one.
        /// </summary>
        private string GetInterfaceDescription(string InterfaceName)
        {
            NetworkInterface[] adapters;
            try
            {
                adapters = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in adapters)
                {

                    if (InterfaceName.Equals(adapter.Name))
                    {
                        return adapter.Description;
                    }
                }
            }
            catch
            {
                throw new Exception("GetInferfaceDescription received no info");
            }
            return null;
        }

        /// <summary>
        /// Caches its answer in adapter.Type, so detection runs only while the type is still
        /// "Unknown". "Ppp", the NetworkInterfaceType name for point-to-point links, is first
        /// normalised to "Dialup". For an Unknown entry it tries the shell verbs first, then
        /// NetworkInterfaceType. An Ethernet result is upgraded to "Wireless" when WMI reports a
        /// matching active radio or the name starts with "Wireless". Other enum names, such as
        /// Loopback, are kept as they are.
        /// </summary>
        private string GetInterfaceType(string InterfaceName)
        {
            NetworkAdapter adapter = Adapters[InterfaceName];

            if (adapter.Type.Equals("Ppp"))
            {
                adapter.Type = "Dialup";
            }

            if (!adapter.Type.Equals("Unknown"))
            {
                return adapter.Type;
            }

            // check if network connection is dialup (by name attached to rasman service)

            if (IsDialup(adapter.Item))
            {
                // Returned without being stored, so the verb check repeats on later calls until a
                // caller assigns the result to adapter.Type.
                return "Dialup";
            }

            // try to get internal info
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in adapters)
            {

                if (InterfaceName.Equals(networkInterface.Name))
                {

                    string Type = networkInterface.NetworkInterfaceType.ToString();
                    if (Type == "Ethernet")
                    {
                        // IsWireless compares the adapter Description with WMI instance names; the
                        // name test accepts any connection name beginning with "Wireless".
                        if (IsWireless(networkInterface.Description) || InterfaceName.StartsWith("Wireless"))
                        {
                            Type = "Wireless";
                        }

                    }

                    adapter.Type = Type;

                    return Type;

                }
            }
            // With no matching system interface, "Unknown" is returned and the cached type stays
            // "Unknown", so detection is tried again next time.
            return "Unknown";

        }

        // debug purpose only

        private void DisplayIpNumber(string name)
        {
            // Logs only the first unicast address, of any family, together with the interface
            // type, then returns. The fallback message appears only when the interface is missing
            // or has no unicast address.
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (name.Equals(adapter.Name))
                {
                    foreach (IPAddressInformation myIpAddressInformation in adapter.GetIPProperties().UnicastAddresses)
                    {
                        Log(LOG_DEBUG, "{0} returned with address {1}", name, myIpAddressInformation.Address);

                        // determine connection type

                        string Type = adapter.NetworkInterfaceType.ToString();
                        if (IsWireless(adapter.Description))
                        {
                            Type = "Wireless";
                        }
                        Log(LOG_DEBUG, "{0} type is {1}", name, Type);

                        return;
                    }
                }
            }

            Log(LOG_DEBUG, "recieved no IP info");
        }



        /// <summary>
        /// True only when the named interface reports OperationalStatus.Up. States such as Dormant
        /// or Testing, and a missing interface, give false.
        /// </summary>
        private bool OpStatus(string name)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                if (name.Equals(adapter.Name))
                {
                    return (adapter.OperationalStatus == OperationalStatus.Up);
                }
            }

            return false;
        }

        /// <summary>
        /// Queries WMI for active 802.11 signal-strength instances and compares each InstanceName
        /// with the description passed in. Any WMI failure, such as the class being absent, yields
        /// false.
        /// </summary>
        private bool IsWireless(string name)
        {
            try
            {
                using (ManagementObjectSearcher wmiRadioSearch = new ManagementObjectSearcher("root\\wmi",
              "SELECT * FROM MSNdis_80211_ReceivedSignalStrength Where active=true"))
                using (ManagementObjectCollection found = wmiRadioSearch.Get())
                    foreach (ManagementObject queryObj in found)
                    {
                        if (name.Equals(queryObj["InstanceName"]))
                        {
                            return true;
                        }
                    }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// The first recognised verb decides. Connect or Disconnect marks a dialup-style
        /// connection, and Enable or Disable a LAN-style one. With none of the four it throws, and
        /// GetInterfaceType passes the exception on to its caller.
        /// </summary>
        private bool IsDialup(FolderItem2 networkConnection)
        {
            FolderItemVerbs verbs = networkConnection.Verbs();
            foreach (FolderItemVerb verb in verbs)
            {
                if (verb.Name == "C&onnect")
                {
                    return true;
                }
                else if (verb.Name == "Disc&onnect")
                {
                    return true;
                }
                else if (verb.Name == "En&able")
                {
                    return false;
                }
                else if (verb.Name == "Disa&ble")
                {
                    return false;
                }
            }
            throw new ArgumentException("No enable or disable verb found.");
        }

        private bool IsPrivate(IPAddress ip)
        {
            string ipn = ip.ToString();
            if (ipn.StartsWith("192.168."))
            {
                return true;
            }
            if (ipn.StartsWith("10."))
            {
                return true;
            }
            if (ipn.StartsWith("172."))
            {
                byte[] bytes = ip.GetAddressBytes();
                if (bytes[0] == 172 && bytes[1] > 15 && bytes[1] < 32)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsValidIP(IPAddress ip)
        {
            if (ip.ToString().Equals("255.255.255.255"))
                return false;

            return true;
        }

        private void CheckLocation()
        {
            // checks if we are currently connected to the internal network.
            // works by detecting an internal network on any of the connected
            // interfaces: a matching dns suffix, or a dialup connection
            // with a private ip number.

            bool valid = ShouldEnforcePolicy();

            // "Internal" when ShouldEnforcePolicy finds an internal network. The tunnel note
            // appears only for an up, enabled Dialup connection with a private address, a case
            // that also makes the location Internal.
            string nMessage = valid ? "Internal" : "External";
            string nTunnel = ShouldEnforceStrictPolicy() ? "tunnel detected" : "";

            SetLabel("label3", nMessage);
            SetLabel("label4", nTunnel);

            Log(LOG_DEBUG, "location is now {0} {1}", nMessage, nTunnel);


        }

        /// <summary>
        /// Returns true at the first adapter that is up and enabled and either has a DNS suffix
        /// matching the registry list or is of Dialup type with a private IPv4 address. It calls
        /// GetInterfaceType, so it can fill in cached types as a side effect.
        /// </summary>
        private bool ShouldEnforcePolicy()
        {
            foreach (string i in Adapters.Keys)
            {
                bool IsUp = OpStatus(i);

                if (IsUp)
                {
                    bool IsEnabled = IsNetworkConnectionEnabled(i);

                    if (IsEnabled)
                    {

                        // The registry is read again for every adapter checked, so an edited
                        // suffix list takes effect on the next event.
                        if (SuffixMatchesRegistry(GetDNSSuffix(i)))
                        {
                            return true;
                        }

                        string type = GetInterfaceType(i);
                        IPAddress ip = GetIPNumber(i);
                        bool isDialup = type.Equals("Dialup");
                        bool isPrivate = IsPrivate(ip);

                        if (isDialup)
                        {
                            if (isPrivate)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Only the dialup-with-private-address half of ShouldEnforcePolicy, so for the same
        /// adapter states, whenever this is true ShouldEnforcePolicy is true as well.
        /// </summary>
        private bool ShouldEnforceStrictPolicy()
        {
            foreach (string i in Adapters.Keys)
            {
                bool IsUp = OpStatus(i);

                if (IsUp)
                {
                    bool IsEnabled = IsNetworkConnectionEnabled(i);

                    if (IsEnabled)
                    {
                        string type = GetInterfaceType(i);
                        IPAddress ip = GetIPNumber(i);

                        bool isDialup = type.Equals("Dialup");
                        bool isPrivate = IsPrivate(ip);

                        if (isDialup)
                        {
                            if (isPrivate)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }



        void CheckPolicy()
        {
            // Both verdicts are taken before CheckLocation updates the labels and before any
            // adapter is changed below. The later branches therefore use the state seen at the
            // start of the check.
            bool tunnelpresent = ShouldEnforceStrictPolicy();

            bool ValidLocation = ShouldEnforcePolicy();

            CheckLocation();

            Log(LOG_DEBUG, "--------------------");
            Log(LOG_DEBUG, "policy check!");

            // Monitoring mode: outside the internal network nothing is disabled. The re-enable
            // runs once per switch from enforcing to monitoring, and on the first check, not on
            // every event.
            if (!ValidLocation)
            {


                ServerTalk.SetTextMessage("One Network Limitation (Monitoring)");
                Log(LOG_INFO, "Not connected to internal network, policy is not enforced!");

                if (PolicyEnforcementActive)
                {
                    Log(LOG_DEBUG, "Returning from policy enforcement or first time");
                    EnableAllEthernet();
                    EnableAllWireless();
                    PolicyEnforcementActive = false;
                }



                return;
            }

            ServerTalk.SetTextMessage("One Network Limitation (Enforcing)");
            PolicyEnforcementActive = true;

            // Refreshes the cached type, address, enabled, operational and suffix fields that the
            // selection and scenario loops below read instead of querying the system again.
            foreach (string i in Adapters.Keys)
            {

                NetworkAdapter adapter = Adapters[i];

                adapter.Type = GetInterfaceType(i);
                adapter.IPAddress = GetIPNumber(i);
                adapter.IsEnabled = IsNetworkConnectionEnabled(i);
                adapter.IsOperational = OpStatus(i);
                adapter.HasMatchingSuffix = SuffixMatchesRegistry(GetDNSSuffix(i));

                Log(LOG_DEBUG, "{0} -> network type is {1}", i, adapter.Type);
            }


            bool isAnyValidDNSSuffixPresent = false;
            string interfaceName = "";
            string interfaceType = "";

            // exit strategy -------------------------------------------------------------

            // first select a preferred name

            foreach (string k in Adapters.Keys)
            {

                NetworkAdapter adapter = Adapters[k];

                // Picks a preferred interface among candidates that are up, have a valid address
                // and have a matching suffix. The first candidate is taken, Ethernet replaces any
                // non-Ethernet choice, and Dialup replaces Wireless. For example, with Wireless W,
                // Dialup D and Ethernet E in key order: W is taken, D replaces it, and E replaces
                // D; nothing replaces an Ethernet choice.
                if (adapter.HasMatchingSuffix &&
                     adapter.IsOperational &&
                     adapter.IsValidIP())
                {

                    // found good network

                    string Type = adapter.Type;

                    isAnyValidDNSSuffixPresent = true;

                    if ((Type.Equals("Ethernet") && !interfaceType.Equals("Ethernet")) ||
                        ((Type.Equals("Dialup") && interfaceType.Equals("Wireless")) || interfaceType.Equals("")))
                    {

                        Log(LOG_DEBUG, "Found new or better matching interface {0}", k);
                        interfaceName = k;
                        interfaceType = Type;
                    }
                }
            }



            // When at least one suffix-matched candidate exists, only the chosen interface stays
            // up. This branch ends the check and skips the Ethernet, dialup and wireless scenarios
            // below.
            if (isAnyValidDNSSuffixPresent)
            {

                // select network connection and close all other vpn/ethernet
                // (by matching dns suffix to registry value)

                Log(LOG_INFO, "One of the interface has a valid DNSSuffix, disable all others");

                foreach (string k in Adapters.Keys)
                {
                    NetworkAdapter adapter = Adapters[k];

                    // Adapters for which IsDialup() holds and whose address is private are exempt
                    // and keep running alongside the chosen interface.
                    if ((adapter.IsDialup() && IsPrivate(adapter.IPAddress)) == false)
                    {
                        // Any up adapter other than the chosen one is disabled, whether or not its
                        // suffix matches. Ethernet and wireless ones have their checkbox disabled
                        // first.
                        if ((adapter.IsOperational && adapter.IsValidIP()))
                        {
                            if (adapter.HasMatchingSuffix)
                            {
                                if (k.Equals(interfaceName))
                                {
                                    Log(LOG_INFO, "Found {0} with matching DNS suffix", k);
                                }
                                else
                                {
                                    Log(LOG_INFO, "Found {0} with matching DNS suffix, but this is an extra interface, disabeling...", k);
                                    if (adapter.IsEthernet() ||
                                        adapter.IsWireless())
                                    {
                                        EnableCheckbox(adapter.Name, false);
                                    }
                                    DisableInterface(k);
                                }
                            }
                            else
                            {
                                Log(LOG_DEBUG, "Found {0} enabled, but has wrong dnssuffix, disabeling...", k);
                                if (adapter.IsEthernet() ||
                                     adapter.IsWireless())
                                {
                                    EnableCheckbox(adapter.Name, false);
                                }

                                DisableInterface(k);
                            }
                        }
                        else
                        {
                            // Among adapters that are down or lack a valid address, only wireless
                            // ones are disabled; Ethernet and other types are left as they are.
                            if (adapter.IsWireless())
                            {
                                EnableCheckbox(adapter.Name, false);
                                DisableInterface(k);
                            }
                        }
                    }
                }

                return;
            }




            // enabling or disabling adapters -------------------------------------------------------------

            foreach (string k in Adapters.Keys)
            {
                // Scenario order sets precedence: an up Ethernet adapter wins over public-address
                // dialup, which wins over wireless. Each scenario returns once it acts.
                NetworkAdapter adapter = Adapters[k];

                string type = adapter.Type;
                // These are read live for the checkbox reset, while the Ethernet test below uses
                // the values cached at the start of the enforcing path.
                bool b_Checked = IsNetworkConnectionEnabled(k);
                bool b_IsUp = OpStatus(k);
                bool b_Valid = IsValidIP(GetIPNumber(k));


                // reset checkboxes

                if (b_Checked) { EnableCheckbox(adapter.Name, true); }
                // The reset reaches only adapters visited before the first qualifying Ethernet
                // one. The loop returns at that adapter, so later adapters keep their checkbox
                // state.
                SetCheckbox(adapter.Name, b_IsUp);


                // first spot all ethernet adapters


                if (adapter.IsOperational &&
                    adapter.IsValidIP() &&
                    adapter.IsEthernet())
                {
                    // clients on the internal network can use 802.11 and 3g connections
                    // as long as ethernet is not active.

                    Log(LOG_INFO, "Ethernet adapter found ({0})=> disable all other ethernet, closing all dialup, disable all wireless", k);
                    // Keeps the first up Ethernet adapter in key order. Other Ethernet and
                    // Unknown-type adapters, all wireless, and dialup connections with public
                    // addresses are shut down, while dialup with private addresses stays up.
                    DisableAllEthernetBut(k);
                    DisableAllWireless();
                    DisableAllDialup();


                    return;
                }
            }


            // no ethernet but proper network detected?


            Log(LOG_DEBUG, "no ethernet adapters up");

            foreach (string k in Adapters.Keys)
            {
                NetworkAdapter adapter = Adapters[k];

                if (adapter.IsDialup() &&
                    adapter.IsOperational &&
                    adapter.IsValidIP())
                {
                    // Private-address dialup is skipped and the loop goes on looking for a
                    // public-address dialup adapter.
                    if (IsPrivate(adapter.IPAddress))
                    {
                        // VPN connection can stay open
                        Log(LOG_DEBUG, "VPN adapter {0} found (IP is private), no action", k);
                    }
                    else
                    {
                        // dialup connection should be closed

                        Log(LOG_INFO, "Dialup adapter found ({0})=> disable all ethernet, disable all wireless, disable all other dialup", k);

                        // Everything else goes down, and among public-address dialup connections
                        // only the one with the oldest lastchange survives.
                        DisableAllEthernet();
                        DisableAllWireless();
                        DisableAllDialupButOne();

                        return;
                    }
                }
            }

            // least likely option

            foreach (string k in Adapters.Keys)
            {
                NetworkAdapter adapter = Adapters[k];

                if (adapter.IsWireless() &&
                     adapter.IsOperational &&
                     adapter.IsValidIP())
                {
                    // With a tunnel present, only idle Ethernet, wireless and Unknown adapters are
                    // disabled. Adapters that are up with a valid address keep running, and so
                    // does the tunnel, whose Dialup type is never touched here.
                    if (tunnelpresent)
                    {
                        // close down all except the adapter
                        Log(LOG_INFO, "Wireless adapter found ({0}), Tunnel Present ! => disable all ethernet, disable all other wireless", k);

                        DisableAllNoneParticipating(k);

                        return;
                    }

                    // clients on the internal network can use ethernet when
                    // wireless is only active connection available.

                    Log(LOG_INFO, "Wireless adapter found ({0}), => enable all ethernet, disable all other wireless", k);
                    // Without a tunnel, this wireless adapter is kept, the other wireless adapters
                    // are disabled, and Ethernet is switched back on.
                    DisableAllWirelessBut(k);
                    EnableAllEthernet();

                    return;
                }
            }

            Log(LOG_INFO, "No active adapter found => enable all ethernet, enable all wireless");

            // Nothing usable is up, so all Ethernet, Unknown and wireless connections are turned
            // back on.
            EnableAllEthernet();
            EnableAllWireless();
        }

        /// <summary>
        /// Makes up to 5 attempts, a second apart, to find the connection enabled. The first time
        /// it is, the client balloon is shown, the verb is invoked and the method waits 2 seconds.
        /// A connection that is already off or missing from the folder therefore costs about 5
        /// seconds and changes nothing.
        /// </summary>
        private void DisableInterface(string name)
        {
            var adapter = Adapters[name];

            Shell32.FolderItemVerb enableDisableVerb;

            int i = 5;
            do
            {
                if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb))
                {
                    Log(LOG_WARNING, "*** Disable {0}", adapter.Item.Name);
                    ServerTalk.ShowBalloon("One Network Limitation", string.Format("The network connection [{0}] is now disabled because an active connection already exists and only one active connection is allowed. If you need this connection again, please close the existing connection first." , name));
                    // DoIt runs the verb found by the lookup; for a dialup-style connection that
                    // verb is Disconnect rather than Disable.
                    enableDisableVerb.DoIt();
                    Thread.Sleep(2000);
                    return;                   
                }
                else
                {
                    Thread.Sleep(1000);
                    i--;
                }
            }
            while (i>0);
        }

        /// <summary>
        /// Invokes the Enable or Connect verb once, then checks up to 10 times, a second apart,
        /// until the connection reports enabled, so it can block for about 10 seconds. A connection
        /// that is already on, or no longer listed, is left alone.
        /// </summary>
        private void EnableInterface(string name)
        {
            Shell32.FolderItemVerb enableDisableVerb;

            var adapter = Adapters[name];
            if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb) || enableDisableVerb == null)
            {
                // already enabled, or gone ...
                return;
            }

            Log(LOG_WARNING, "*** Enable {0}", adapter.Item.Name);
            enableDisableVerb.DoIt();

            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(1000);
                if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Detects each type again and turns on Ethernet and Unknown connections one at a time,
        /// each waiting in EnableInterface.
        /// </summary>
        private void EnableAllEthernet()
        {
            Log(LOG_DEBUG, "Starting all Ethernet adapters...");

            // enable all ethernet interfaces

            foreach (string i in Adapters.Keys)
            {
                NetworkAdapter adapter = Adapters[i];

                // get types for ethernet
                adapter.Type = GetInterfaceType(i);
                string type = adapter.Type;
                Log(LOG_DEBUG, "{0} -> network type is {1}", i, type);

                if (type != null)
                {
                    if (type.Equals("Ethernet") ||
                        type.Equals("Unknown"))
                    {
                        EnableCheckbox(adapter.Name, true);
                        EnableInterface(i);
                    }
                }
            }
        }

        private void DisableAllEthernet()
        {
            DisableAllEthernetBut(null);
        }

        /// <summary>
        /// A null IfName excludes nothing; otherwise the named key is skipped. Types are detected
        /// again first, so adapters classified since the last check are included.
        /// </summary>
        private void DisableAllEthernetBut(string IfName)
        {
            Log(LOG_DEBUG, "Stopping all Ethernet adapters, except {0}...", IfName);
            foreach (string i in Adapters.Keys)
            {
                if (IfName == null || !i.Equals(IfName))
                {
                    NetworkAdapter adapter = Adapters[i];

                    // get types for checking which adapters are to be disabled
                    adapter.Type = GetInterfaceType(i);
                    string type = adapter.Type;
                    Log(LOG_DEBUG, "{0} -> network type is {1}", i, type);

                    if (type != null)
                    {
                        if (type.Equals("Ethernet") ||
                            type.Equals("Unknown")) // scenario: always disable when don't know what it is!
                        {
                            EnableCheckbox(adapter.Name, false);
                            DisableInterface(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaves IfName, and every adapter that is up with a valid address, alone. The
        /// IsOperational and IPAddress values read here are the ones refreshed at the start of
        /// CheckPolicy's enforcing path, not live values.
        /// </summary>
        private void DisableAllNoneParticipating(string IfName)
        {
            Log(LOG_DEBUG, "Stopping all Ethernet/Wireless adapters that are not active except {0}", IfName);
            foreach (string i in Adapters.Keys)
            {
                if (!i.Equals(IfName))
                {
                    NetworkAdapter adapter = Adapters[i];

                    // get types for checking which adapters are to be disabled
                    adapter.Type = GetInterfaceType(i);
                    string type = adapter.Type;

                    if (type != null)
                    {
                        if (type.Equals("Ethernet") ||
                            type.Equals("Wireless") ||
                            type.Equals("Unknown")) // scenario: always disable when don't know what it is!
                        {
                            if (!adapter.IsOperational ||
                                 !IsValidIP(adapter.IPAddress))
                            {
                                EnableCheckbox(adapter.Name, false);
                                DisableInterface(i);
                            }
                        }
                    }
                }
            }
        }

        private void DisableAllWireless()
        {
            DisableAllWirelessBut(null);
        }

        /// <summary>
        /// Unlike the Ethernet variant, it does not detect types again; it relies on each adapter's
        /// IsWireless() result.
        /// </summary>
        private void DisableAllWirelessBut(string IfName)
        {
            Log(LOG_DEBUG, "Stopping all Wireless adapters");
            foreach (string i in Adapters.Keys)
            {
                if (IfName == null || !i.Equals(IfName))
                {
                    NetworkAdapter adapter = Adapters[i];

                    if (adapter.IsWireless())
                    {
                        EnableCheckbox(adapter.Name, false);
                        DisableInterface(i);
                    }
                }
            }
        }

        /// <summary>
        /// Turns on every adapter whose IsWireless() holds, waiting on each in turn.
        /// </summary>
        private void EnableAllWireless()
        {
            Log(LOG_DEBUG, "Starting all Wireless adapters...");

            foreach (string i in Adapters.Keys)
            {
                NetworkAdapter adapter = Adapters[i];

                if (adapter.IsWireless())
                {
                    
                    EnableCheckbox(adapter.Name, true);
                    EnableInterface(i);
                }
            }
        }

        private void DisableAllDialup()
        {
            DisableAllDialupBut(null);
        }

        /// <summary>
        /// Only dialup connections with public addresses are disabled. The address is read live
        /// through GetIPNumber, so a private-address connection stays up.
        /// </summary>
        private void DisableAllDialupBut(string IfName)
        {
            Log(LOG_DEBUG, "Stopping all Dialup adapters...");
            foreach (string i in Adapters.Keys)
            {
                if (IfName == null || !i.Equals(IfName))
                {
                    NetworkAdapter adapter = Adapters[i];

                    if (adapter.IsDialup())
                    {
                        if (!IsPrivate(GetIPNumber(i)))
                        {
                            DisableInterface(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Candidates are up, have a valid address, are dialup-type and have a public address. The
        /// SortedList orders them by lastchange ticks, ascending, so the oldest-changed connection
        /// is kept and every later one is disabled. For example, with A at 100 ticks and B at 200,
        /// A stays and B is disabled. Tick values must differ between candidates, because
        /// SortedList.Add rejects a repeated key.
        /// </summary>
        private void DisableAllDialupButOne()
        {
            Log(LOG_DEBUG, "Stopping all Dialup adapters...");

            // sort all entries based on time
            SortedList sorted = new SortedList();

            foreach (string i in Adapters.Keys)
            {
                NetworkAdapter adapter = Adapters[i];

                if (adapter.IsDialup() &&
                     adapter.IsOperational &&
                     adapter.IsValidIP() &&
                     !IsPrivate(GetIPNumber(i)))
                {
                    sorted.Add(adapter.lastchange, i);
                }
            }
            {
                bool first = true;

                foreach (Int64 change in sorted.Keys)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        DisableInterface((string)sorted[change]);
                    }

                }
            }
        }


        /// <summary>
        /// Runs the full policy check on demand.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            CheckPolicy();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            EnableAllEthernet();
        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        private void groupBox3_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Entries are comma-separated and trimmed; an empty list and blank entries never match.
        /// Matching is on whole DNS labels. With entry "corp.example", suffix "dept.corp.example"
        /// becomes ".dept.corp.example", which ends with ".corp.example" and matches. Suffix
        /// "othercorp.example" becomes ".othercorp.example" and does not match.
        /// </summary>
        private bool SuffixMatchesRegistry(string suffix)
        {
            // read vales from registry (they might have changed)
            string configsuffixes = GetRegistryKey();

            if (configsuffixes != "")
            {
                // multiple entries allowed; comma-seperated

                string[] multiplesuffixes = configsuffixes.Split(',');
                foreach (var cs in multiplesuffixes)
                {

                    string entry = cs.Trim();
                    if (entry != "" && ("." + suffix).EndsWith("." + entry))
                    {
                        return true;
                    }
                }

            }
            return false;
        }

        /// <summary>
        /// Reads the dnssuffix value from the HKLM key, opened for writing. If the key is missing,
        /// it is created and given a default suffix, so even the first run has a list to compare
        /// against. A missing value returns an empty string, which makes every suffix check false.
        /// </summary>
        private string GetRegistryKey()
        {
            //registry key
            RegistryKey key;
            // The path includes Application.CompanyName, taken from the assembly's company
            // attribute, so the key location follows that attribute.
            string keyname = @"Software\" + Application.CompanyName + "\\ONL";
            key = Registry.LocalMachine.OpenSubKey(keyname, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(keyname);
                key.SetValue("dnssuffix", "mycorp.net", RegistryValueKind.String);
            }

            object o = key.GetValue("dnssuffix");
            key.Close();
            if (o == null) return "";
            return (string)o;
        }

        /// <summary>
        /// Order matters: CheckConnections first writes the current adapter states and lastchange
        /// times into the pool, then CheckPolicy acts on them with the suffix list read again from
        /// the registry.
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            SetRegistryEntry();

            CheckConnections();

            CheckPolicy();
        }

        private void SetRegistryEntry()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the service the same name that LogWarning and LogError use as the event-log
        /// source.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "ONLService";
        }
    }
}
