/*
 * Watches the machine's network connections and turns them on or off through their Windows shell
 * verbs, so that while the machine is on the internal network only a preferred connection stays
 * active. Being internal means an up, enabled connection either has a DNS suffix listed in a
 * registry value or is a dialup connection with a private IPv4 address. Per-connection state is
 * cached in the static Adapters pool, keyed by connection name and refreshed from NetworkInterface
 * queries and shell verbs. CheckConnections records changes, and CheckPolicy ranks the connections
 * and disables the rest. The form hides to a tray icon, while a background thread keeps retrying
 * an IPC registration with a remote server whose callbacks feed the log, balloon and tray text.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using Shell32;
using System.Management;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using ClientServerCommunication;

namespace InterfaceSelector
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
   
   public class Form1 : System.Windows.Forms.Form
     {
	
		/// <summary>
		/// Level codes passed as the first argument of the three-argument Log overload to the log
		/// control.
		/// </summary>
		private const int LOG_DEBUG = 1;
		private const int LOG_INFO  = 2;
		private const int LOG_ERR   = 3;
		/// <summary>
		/// Remote proxy, assigned by StartConnection on its background thread and still null until
		/// registration with the server has succeeded.
		/// </summary>
		private ServerTalk _ServerTalk;
		/// <summary>
		/// Local callback target whose handler methods are handed to the server as delegates; its
		/// events are forwarded to the log and the tray icon.
		/// </summary>
		private ClientTalk _ClientTalk;
		
		/// <summary>
		/// True only while SetCheckbox or EnableCheckbox is changing a checkbox from code, so
		/// chb_CheckedChanged returns early instead of running a shell verb for that change.
		/// </summary>
		private bool OperationPending;
		private System.Windows.Forms.GroupBox groupBox1;

		/// <summary>
		/// Set to this in the constructor; the tray double-click handler uses it to bring the
		/// window back.
		/// </summary>
		private System.Windows.Forms.Form myForm;
		
		
		/// <summary>
		/// The three overloads only forward to logControl1, whose formatting and level handling are
		/// its own.
		/// </summary>
		private void Log( params object[] p ) 
		{
			logControl1.Log(p);
		}

		private void Log( string str, params object[] message)
		{
			logControl1.Log(str, message);
		}

		private void Log(int type, string str, params object[] message)
		{
			logControl1.Log(type, str, message);
		}
		/// <summary>
		/// Starts true, so the first CheckPolicy that finds no internal network re-enables every
		/// Ethernet and wireless connection once. After that, they are only re-enabled on a
		/// transition from internal to external.
		/// </summary>
		private bool PolicyEnforcementActive = true;
		/// <summary>
		/// Static so the static IsNetworkConnectionEnabled(string) overload can reach it; every
		/// policy method enumerates its Keys and reads and writes the cached fields in place.
		/// </summary>
		static NetworkAdapterPool Adapters = new NetworkAdapterPool();

		/// <summary>
		/// Cached state of one connection: Item is the shell item whose verbs switch it on or off,
		/// Chb is its checkbox on the form, and lastchange holds the DateTime ticks of the last
		/// detected change.
		/// </summary>
		class NetworkAdapter
		{
			public string Name;
			public CheckBox Chb;
			public bool IsEnabled;
			public bool IsOperational;
			public IPAddress IPAddress;
			public bool HasMatchingSuffix;
			/// <summary>
			/// Holds "Ethernet", "Wireless", "Dialup", "Unknown" or another NetworkInterfaceType
			/// name; GetInterfaceType rewrites "Ppp" to "Dialup" and fills in "Unknown".
			/// </summary>
			public string Type;
			public Shell32.FolderItem2 Item;
			public long lastchange;

			/// <summary>
			/// Exact, case-sensitive string tests; a null Type gives false for all three.
			/// </summary>
			public bool IsDialup()   { if (Type == null) return false; if (Type.Equals("Dialup"))   return true; return false;} 
			public bool IsEthernet() { if (Type == null) return false; if (Type.Equals("Ethernet")) return true; return false;}
			public bool IsWireless() { if (Type == null) return false; if (Type.Equals("Wireless")) return true; return false;}
			public bool IsValidIP()
			{	
				string ip = IPAddress.ToString();
				return !ip.Equals("255.255.255.255");
			}
		}

		/// <summary>
		/// Typed wrapper over a Hashtable: Add throws on a duplicate name, the indexer's get
		/// returns null for an unknown name, and its set adds or replaces.
		/// </summary>
		class NetworkAdapterPool : DictionaryBase
		{
			public void Add(string name, NetworkAdapter adapter)
			{
				InnerHashtable.Add( name, adapter );
			}

			public NetworkAdapter this[string name]
			{
				get { return ((NetworkAdapter) (InnerHashtable[name])); }
				set { InnerHashtable[name] = value; }
			}
			

			/// <summary>
			/// Enumerated in hashtable order, not insertion order, so "first match" in the policy
			/// loops depends on that order. The loops change adapter fields but never the pool
			/// itself during enumeration.
			/// </summary>
			public System.Collections.ICollection Keys 
			{
				get { return InnerHashtable.Keys; }
			}
			public bool ContainsKey(string name)
			{
				return  InnerHashtable.ContainsKey(name);
			}
		}

		/// <summary>
		/// chb_CheckedChanged picks Enable or Disable from the checkbox state; Toggle is not chosen
		/// by the code here.
		/// </summary>
		private enum ToggleMode
		{
			Toggle = 0,
			Enable = 1,
			Disable = 2
		}

		private myLogControl logControl1;
		private Button button1;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Tray icon and the context menu attached to it in the constructor.
		/// </summary>
		myNotifyIcon	m_notifyicon = new myNotifyIcon();
		ContextMenu SystrayMenu = new ContextMenu();
		
	   /// <summary>
	   /// Builds the form, shows the tray icon with an icon loaded from the embedded resource
	   /// "Shield.ico", and hooks the three client callbacks. It then registers the IPC channel,
	   /// which starts the background connection thread, and keeps the window out of the taskbar.
	   /// </summary>
	   public Form1()
	   {

		   //This call is required by the Windows.Forms Designer.

		   InitializeComponent();
		   
		   
		   m_notifyicon.Text = "One Network Limitation (Starting)" ;
		   m_notifyicon.Visible = true;
		   
		   m_notifyicon.Icon = new Icon(GetType(), "Shield.ico");
		   m_notifyicon.ContextMenu = SystrayMenu;
		   m_notifyicon.DoubleClick += new EventHandler(m_notifyicon_DoubleClick);
		   
		   _ClientTalk = new ClientTalk();
		   // The handlers are subscribed before RegisterChannel starts the connection thread, so
		   // they are in place before the server has the delegates.
		   _ClientTalk.OnData += new delCommsInfo(this.OnHostToClient);
		   _ClientTalk.OnBalloonData += new delBalloonInfo(this._ClientTalk_OnBalloonData);
		   _ClientTalk.OnTextMessageData += new delTextMessage(this._ClientTalk_OnTextMessageData);
		   RegisterChannel();
		   myForm = this;
		   ShowInTaskbar = false;
	   }

		/// <summary>
		/// The designer starts the form minimized and FormClosing hides it, so both the state and
		/// the visibility are restored here.
		/// </summary>
		private void m_notifyicon_DoubleClick(object sender, EventArgs e)
		{
			myForm.WindowState = FormWindowState.Normal;
			myForm.Show();
		}
		
		private void _ClientTalk_OnBalloonData(BalloonInfo info)
		{
			// Shows the server's title and text as a warning balloon; the last argument is passed
			// to myNotifyIcon as given.
			m_notifyicon.ShowBalloon(info.Title, info.Text, myNotifyIcon.NotifyInfoFlags.Warning, 100);
		}

		private  void _ClientTalk_OnTextMessageData(string txt)
		{
			// The server's text replaces the tray tooltip, overwriting the starting or monitoring
			// text set elsewhere.
			m_notifyicon.Text = txt;
		}
		
		private void OnHostToClient(CommsInfo info)
		{
			Log(info.Message);
		}

		/// <summary>
		/// The menu item's text is used as the adapter key: a checked item is disabled and an
		/// unchecked one enabled, and the check mark is flipped afterwards. EnableInterface can
		/// block this handler for about ten seconds.
		/// </summary>
		private void SystrayMenuClick(object sender, EventArgs e)
		{
			MenuItem targetButton = (MenuItem) sender;
			if (targetButton.Checked) 
			{
				DisableInterface(targetButton.Text);
				targetButton.Checked = false;
			}
			else
			{
				EnableInterface(targetButton.Text);
				targetButton.Checked = true;
			}
		} 
		
		
		/// <summary>
		/// Registers an IpcChannel with port name "myClient", open to the "Everyone" group, with
		/// binary formatters. On failure it reports the error, logs it and exits. On success it
		/// starts StartConnection on a new thread so the constructor does not wait for the server.
		/// </summary>
		private void RegisterChannel()
		{
			
			BinaryClientFormatterSinkProvider myClientProvider = new BinaryClientFormatterSinkProvider();
			BinaryServerFormatterSinkProvider myServerProvider = new BinaryServerFormatterSinkProvider();
			// TypeFilterLevel.Low limits the server formatter to the basic remoting type set for
			// incoming calls.
			myServerProvider.TypeFilterLevel = TypeFilterLevel.Low;


			IDictionary myProperties = new Hashtable();
			myProperties["portName"] = "myClient";
			myProperties["authorizedGroup"] = "Everyone";

 
			IpcChannel chan;
			Thread t;

			try
			{
				chan = new IpcChannel(  myProperties,
										myClientProvider,
										myServerProvider );
			ChannelServices.RegisterChannel(chan, false);
			}
			catch (Exception e)
			{
				MessageBox.Show("ONL failed to connect to the controller service\nPerhaps the service was not started",
								"One Network Limitation", 
								MessageBoxButtons.OK, MessageBoxIcon.Error);
				Log(LOG_ERR, "Fatal error: {0}", e.Message);
				Application.Exit();
				// Returning here keeps the connection thread from being started after Exit has
				// been requested.
				return;
			}	
				t = new Thread(new ThreadStart(this.StartConnection));
				t.Start();
		}

		/// <summary>
		/// Retries once a second until the server accepts the registration, with a new Guid as the
		/// client id on each attempt. Activator.GetObject only builds a proxy, so it is the
		/// RegisterClient call that fails while the server is absent. Any exception counts as
		/// failure, and the loop has no other exit.
		/// </summary>
		private void StartConnection()
		{
			bool done = false;

			while (!done)
			{
				try
				{
					// The ipc URL must match the port and object URI the server registered; this
					// process's own channel uses the different port "myClient".
					_ServerTalk = (ServerTalk) Activator.GetObject(typeof(ServerTalk), "ipc://myChannel/TalkIsGood");
					_ServerTalk.RegisterClient(Guid.NewGuid().ToString(), 
												new delCommsInfo(_ClientTalk.HandleToClient),
												new delBalloonInfo(_ClientTalk.BalloonHandler),
												new delTextMessage(_ClientTalk.TextMessageHandler)
												);
					done = true;
				}
				catch
				{
					done = false;
				}
				if (done == false)
				{
					Thread.Sleep(1000);
				}
				else
				{
					// Changing the tooltip is the only visible sign that registration has
					// succeeded.
					m_notifyicon.Text = "One Network Limitation (Monitoring)" ;
				}
			}
		}
		
		/// <summary>
		/// On an address change, waits one second, logs the location, then polls CheckConnections
		/// up to 10 times with 2-second pauses until it reports a change, and finally runs
		/// CheckPolicy after one more second. With no change detected, CheckPolicy starts about 1 +
		/// 10×2 + 1 = 22 seconds after the event. NetworkChange raises its events off the UI
		/// thread, which is why the checkbox helpers marshal with Invoke.
		/// </summary>
		private void NetworkChange_NetworkAddressChanged(object sender, System.EventArgs e)
		{
			int count;

			Log ("--------------------");
			Log ("Network change event!");
			
			Thread.Sleep(1000);
			CheckLocation();
			
			for (count=0; count < 10 ; count++)
			{
				if (CheckConnections()) 
					break;
				else
				{
					Thread.Sleep(2000);
					Log(LOG_DEBUG, "no change");

				}
			}
			
			Thread.Sleep(1000);
			CheckPolicy();
		}
		
		/// <summary>
		/// Only logs; availability changes do not trigger a policy check.
		/// </summary>
		private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			Log ("--------------------");
			Log ("Network availability event!");
			if (e.IsAvailable)
				Log ("NetworkChange, availability is there");
			else
				Log ("NetworkChange, availablility is lost");
		}

		/// <summary>
		/// Fills every cached adapter from live queries and sets its checkbox. Only Ethernet,
		/// Wireless and Unknown checkboxes get their Enabled state, so dialup checkboxes keep
		/// theirs. GetInterfaceType reads adapter.Type, so Type must already be non-null for each
		/// adapter.
		/// </summary>
		private void GetInitialState()
		{
			Log(LOG_DEBUG, "-- checking connections --");
			foreach (string name in Adapters.Keys) 
			{
				Log(LOG_DEBUG, "getting state for {0}", name);
				NetworkAdapter adapter = Adapters[name];
				adapter.IPAddress   = GetIPNumber  (name);
				adapter.IsEnabled   = IsNetworkConnectionEnabled(name);
				adapter.IsOperational   = OpStatus(name);
				adapter.Type        = GetInterfaceType(name);
				adapter.lastchange  = DateTime.Now.Ticks;
				Log(LOG_DEBUG, "connection is {0}", adapter.IsEnabled);
				Log(LOG_DEBUG, "IsUp is {0}", adapter.IsOperational);
				Log(LOG_DEBUG, "ip address is {0}", adapter.IPAddress);
				if (adapter.Type != null)
					if (adapter.Type.Equals("Ethernet") || adapter.Type.Equals("Wireless") || adapter.Type.Equals("Unknown"))
					{
							EnableCheckbox(adapter.Chb, adapter.IsEnabled);
						
					}
				SetCheckbox(adapter.Chb, adapter.IsOperational);
			}
		}

		/// <summary>
		/// Compares the live enabled flag, operational status and IPv4 address with the cache,
		/// updates the cache and returns true if any adapter changed. For each changed adapter it
		/// stamps lastchange, logs whether it came up or went down (with private-IP and suffix
		/// checks), and updates its checkbox. The cached IPAddress must be non-null for the
		/// comparison.
		/// </summary>
		private bool CheckConnections()
		{
			Log(LOG_DEBUG,"-- checking connections --");
			bool change = false;
			foreach (string name in Adapters.Keys) 
			{
				Log(LOG_DEBUG, "looking at connection {0}", name);
				NetworkAdapter adapter = Adapters[name];
				bool active = false;
				bool enabled = IsNetworkConnectionEnabled(name);

				if (adapter.IsEnabled != enabled)
				{
					Log("-> connection changed to {0}", enabled);
					adapter.IsEnabled = enabled;
					active = true;
				}
				else
					Log (LOG_DEBUG, "connection is {0}", adapter.IsEnabled);


				bool opstatus   = OpStatus(name);
				if (adapter.IsOperational != opstatus)
				{
					Log("-> IsUp changed to {0}", opstatus);
					adapter.IsOperational = opstatus;
					active = true;
				}
				else
					Log(LOG_DEBUG, "IsUp is {0}", opstatus);
				
				
				IPAddress ipAddr= GetIPNumber(name);
				// IPAddress.Equals compares address values, so a connection that stays without
				// IPv4 (IPAddress.None both times) is not counted as a change.
				if (!adapter.IPAddress.Equals(ipAddr))
				{
					Log("-> ip address changed to {0}",ipAddr);
					adapter.IPAddress = ipAddr;
					active = true;
				}
				else 
					Log(LOG_DEBUG, "ip address is {0}",ipAddr);
				
				if (active)
				{
					adapter.lastchange = DateTime.Now.Ticks;
					change = true;
					
					//If connection is up:
					bool isup = (opstatus && IsValidIP(ipAddr));
					
					if (isup)
					{
						Log("{0} changed to up", name );
						if (IsPrivate(adapter.IPAddress))
							Log("ip number is private");
						
						string dnssuffix = GetDNSSuffix(name);
						Log("dnssuffix is {0}",dnssuffix);
						if (SuffixMatchesRegistry(dnssuffix))
						{
							Log("suffix matches registry; this is a connection to the internal network");
						}
					}
					else
					{
						Log("{0} changed to down", name );
					}
					// check vpn
					if (!adapter.IsDialup())
						EnableCheckbox(adapter.Chb, adapter.IsEnabled);
					// Checked shows whether the connection is up, while Enabled, skipped for
					// dialup, follows the enable verb.
					SetCheckbox(adapter.Chb, isup);
				}
				else
				{
					// Unchanged adapters are only traced at debug level; the cache and checkboxes
					// are left as they are.
					bool isup = (opstatus && IsValidIP(ipAddr));
					if  (isup)
					{
						
						Log(LOG_DEBUG, "{0} connection is up", name );
					}
					else 
					{
						Log(LOG_DEBUG, "{0} connection is down", name );
					}		
				}
			}
			return change;
		}

		void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			Log("watcher change");
		}
		
		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}
		/// <summary>
		/// Handles a user click on an adapter checkbox, whose Tag must hold the shell item. The
		/// verb runs only when the requested state differs from the current one; otherwise a
		/// message box says so. An ArgumentException from the verb search, meaning no enable,
		/// disable, connect or disconnect verb exists, is logged.
		/// </summary>
		private void chb_CheckedChanged(object sender, System.EventArgs e)
		{
			if (OperationPending) return;
			
			ToggleMode mode = ToggleMode.Disable;
			CheckBox targetButton = (CheckBox) sender;
			FolderItem2 networkConnection = (FolderItem2) targetButton.Tag;
			if(targetButton.Checked)
				mode = ToggleMode.Enable;
			else
				mode = ToggleMode.Disable;
			
			try
			{
				// Determine if the network connection is currently disabled or not.
				FolderItemVerb enableDisableVerb;

				if (IsNetworkConnectionEnabled(networkConnection, out enableDisableVerb))
				{
					// The network connection is currently enabled.
					if (mode == ToggleMode.Enable)
						MessageBox.Show("Connection is already enabled.");
					else
						enableDisableVerb.DoIt();
				}
				else
				{
					// The network connection is currently disabled.
					if (mode == ToggleMode.Disable)
						MessageBox.Show("Connections is already disabled.");
					else
						enableDisableVerb.DoIt();
				}
				
			}
			catch(ArgumentException ex)
			{
				// The ArgumentException indicates that the network connection does
				// not support being disabled or enabled.
				Log( ex.Message);
			}

		}
		
		/// <summary>
		/// Shell namespace 3 is the Control Panel; its item whose display name is exactly "Network
		/// Connections" is opened as a folder. Returns null if no item has that name.
		/// </summary>
		private static Folder GetNetworkConnectionsFolder()
		{
			Folder networkConnectionsFolder = null;
			Shell32.Shell shell = new Shell32.ShellClass();
			Shell32.Folder foldername = shell.NameSpace(3);
			Shell32.FolderItems items = foldername.Items();
			foreach (FolderItem item in items)
			{
				if (item.Name == "Network Connections")
				{
					networkConnectionsFolder = (Shell32.Folder)item.GetFolder;
					break;
				}
			}

			return networkConnectionsFolder;
		}
		
		/// <summary>
		/// Linear search by exact display name; returns null when no connection has that name.
		/// </summary>
		private static Shell32.FolderItem2 GetNetworkConnection(Shell32.Folder networkConnectionsFolder, string connectionName)
		{
			Shell32.FolderItems items = networkConnectionsFolder.Items();
			foreach (Shell32.FolderItem2 networkConnection in items)
			{
				if (networkConnection.Name == connectionName)
					return networkConnection;
			}

			// No network connection with the specified name exists.
			return null;
		}
		
		/// <summary>
		/// Collects the display names of all items in the folder, after showing the folder's text
		/// in a message box.
		/// </summary>
		private ArrayList GetConnectionNames(Shell32.Folder networkConnectionsFolder)
		{
			ArrayList nc = new ArrayList();
			Shell32.FolderItems items = networkConnectionsFolder.Items();
			MessageBox.Show(networkConnectionsFolder.ToString());
			foreach (Shell32.FolderItem2 networkConnection in items)
			{
				nc.Add(networkConnection.Name);
			}
			return nc;
		}
	
		/// <summary>
		/// name must be a key in Adapters; an unknown name yields a null adapter and the Item
		/// access throws.
		/// </summary>
		private static bool IsNetworkConnectionEnabled(string name)
		{
			return IsNetworkConnectionEnabled(Adapters[name].Item);
		}


		private static bool IsNetworkConnectionEnabled(Shell32.FolderItem2 item)
		{
			FolderItemVerb enableDisableVerb;
			return IsNetworkConnectionEnabled(item, out enableDisableVerb);
		}
	
		/// <summary>
		/// The first verb whose menu text matches decides: "Disa&amp;ble" or "Disc&amp;onnect" mean
		/// enabled (true), and "En&amp;able" or "C&amp;onnect" mean disabled (false). That verb is
		/// returned so callers can DoIt() to flip the state. The match is on exact menu text
		/// including the accelerator ampersand; when nothing matches, ArgumentException is thrown.
		/// </summary>
		private static bool IsNetworkConnectionEnabled(Shell32.FolderItem2 item, out FolderItemVerb enableDisableVerb)
		{
			Shell32.FolderItemVerbs verbs = item.Verbs();
			foreach (FolderItemVerb verb in verbs)
			{
				if (verb.Name == "En&able")
				{
					enableDisableVerb = verb;
					return false;
				}
				if (verb.Name == "Disa&ble")
				{
					enableDisableVerb = verb;
					return true;
				}
				if (verb.Name == "C&onnect")
				{
					enableDisableVerb = verb;
					return false;
				}
				if (verb.Name == "Disc&onnect")
				{
					enableDisableVerb = verb;
					return true;
				}
			}

			throw new ArgumentException("No enable or disable verb found.");
		}
		
		/// <summary>
		/// Returns the menu text of every verb of the item, in the shell's order.
		/// </summary>
		private ArrayList GetData(Shell32.FolderItem2 networkConnection)
		{
			ArrayList data = new ArrayList();
			Shell32.FolderItemVerbs verbs = networkConnection.Verbs();
			foreach (Shell32.FolderItemVerb verb in verbs)
			{
				data.Add(verb.Name);
			}
			return data;
		}
		
		/// <summary>
		/// True if any local interface lists the given address among its DHCP servers.
		/// </summary>
		private bool FindDhcp(IPAddress dhcpAddress)
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces() ) 
			{
				IPInterfaceProperties prop = nic.GetIPProperties();
				foreach ( IPAddress dhcpServer in prop.DhcpServerAddresses)
				{
					if (dhcpServer.Equals(dhcpAddress)) return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Writes identity, MAC, status, type and speed of every interface to the log.
		/// </summary>
		private void DisplayNICInfo()
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

			Log( "Network Adapter Information:");
			foreach (NetworkInterface nic in nics ) 
			{
				Log("\tId: {0}", nic.Id );
				Log("\tPhysical (MAC) Address: {0}",
								 nic.GetPhysicalAddress().ToString());
				Log("\tDescription: {0}", nic.Description );
				Log("\tName: {0}", nic.Name );
				Log("\tOperationalStatus: {0}", nic.OperationalStatus);
				Log("\tInterface type: {0}", nic.NetworkInterfaceType);
				Log("\tSpeed: {0}",  nic.Speed );

				nic.GetIPProperties();
			}
			Log("");
		}
		
		private IPAddress GetIPNumber(string name)
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface nic in nics ) 
			{
				if(name.Equals(nic.Name))
				{
					foreach (IPAddressInformation eip in nic.GetIPProperties().UnicastAddresses)
					{
						if (eip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
							return eip.Address;
					}
				}
				
			}
			return IPAddress.None;
		}
		
		private string GetDNSSuffix(string name)
		{
			string suf = "<none>";
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface nic in nics ) 
			{
				if(name.Equals(nic.Name))
				{
					string s = nic.GetIPProperties().DnsSuffix;
					if (s == "") break;
					suf = s;
					break;
				}
				
			}
			return suf;
		}
		private void GetDNSSuffixes()
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			Log(LOG_DEBUG, "-- list all DNS suffixes --");
			foreach (NetworkInterface nic in nics ) 
			{
				string s = nic.GetIPProperties().DnsSuffix;
				if (s == "") s = "<none>";
				Log("connection {0} has dns suffix {1}", nic.Name, s);
			}
		}
		
		/// <summary>
		/// Returns the description of the named interface, or null if none matches; any failure
		/// while enumerating is rethrown as a plain Exception.
		/// </summary>
		private string GetInterfaceDescription(string InterfaceName)
		{
			NetworkInterface[] nics;
			try
			{
				nics = NetworkInterface.GetAllNetworkInterfaces();
				foreach (NetworkInterface nic in nics ) 
				{
					if(InterfaceName.Equals(nic.Name))
					{
						return nic.Description; 
					}
				}
			}
			catch { throw new Exception("GetInferfaceDescription received no info"); }
			return null;
		}

		/// <summary>
		/// Resolves and caches the adapter's type; the cached Type must be non-null. "Ppp" becomes
		/// "Dialup", and any cached value other than "Unknown" is returned as is. For "Unknown",
		/// shell verbs identify dialup; otherwise the live NetworkInterfaceType is used, with
		/// Ethernet relabelled Wireless when WMI reports 802.11 signal strength for the
		/// description. Example: cached "Unknown", verbs hold "Disa&amp;ble", type Ethernet,
		/// description found by WMI → "Wireless" is stored and returned by later calls without
		/// querying.
		/// </summary>
		private string GetInterfaceType(string InterfaceName)
		{
			NetworkAdapter adapter = Adapters[InterfaceName];
			if (adapter.Type.Equals("Ppp")) adapter.Type = "Dialup";
			if (!adapter.Type.Equals("Unknown")) return adapter.Type;
			if (IsDialup(adapter.Item)) return "Dialup";
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface nic in nics ) {
				if(InterfaceName.Equals(nic.Name))
				{
					string iftype = nic.NetworkInterfaceType.ToString();
					if (iftype == "Ethernet" && IsWireless(nic.Description) )
						iftype = "Wireless";
					adapter.Type = iftype;
					return iftype;
				}
			}  
			// No interface with this name: "Unknown" is returned and the cached Type stays
			// "Unknown", so the next call searches again.
			return "Unknown";
		}

		
		
		/// <summary>
		/// Logs only the first unicast address of the named interface together with its type, then
		/// returns.
		/// </summary>
		private void DisplayIpNumber(string name)
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface nic in nics ) 
			{
				if(name.Equals(nic.Name))
				{
					foreach (IPAddressInformation eip in nic.GetIPProperties().UnicastAddresses)
					{
						Log ("{0} returned with address {1}",name, eip.Address.ToString());
						string iftype = nic.NetworkInterfaceType.ToString();
						if (IsWireless(nic.Description) )
							iftype = "Wireless";
						Log ("{0} type is {1}",name, iftype);
						return;
					}
				}
			}
			Log("recieved no IP info");
		}
		
		/// <summary>
		/// True only when the named interface reports OperationalStatus.Up; false when no interface
		/// has that name.
		/// </summary>
		private bool OpStatus(string name)
		{
			NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
			foreach (NetworkInterface nic in nics ) 
			{
				if(name.Equals(nic.Name))
				{
					//If connection is up:
					return (nic.OperationalStatus == OperationalStatus.Up);
				}
			}  
			return false;
		}

		/// <summary>
		/// Logs every address list and lifetime field of the given interface properties.
		/// </summary>
		private void DisplayInterfaceProperties(IPInterfaceProperties props)
		{
			Log("\t\tDns Suffix : {0}", props.DnsSuffix);
			
			Log("\t\tAnycast Addresses:");
			foreach (IPAddressInformation ipadr in props.AnycastAddresses)
			{
				Log("\t\t\t{0}", ipadr.Address.ToString());
				Log("\t\t\tIsDnsEligible: {0}", ipadr.IsDnsEligible);
				Log("\t\t\tIsTransient: {0}", ipadr.IsTransient);
			}

			Log("\t\tDHCP Server Addresses:");
			foreach(IPAddress dhcpadr in props.DhcpServerAddresses)
				Log("\t\t\t{0}",dhcpadr.ToString());

			Log("\t\tDNS Addresses:");
			foreach(IPAddress dnsadr in props.DnsAddresses)
				Log("\t\t\t{0}",dnsadr.ToString());

			Log("\t\tGateway Addresses:");
			foreach (GatewayIPAddressInformation ipadr in props.GatewayAddresses)
				Log("\t\t\t{0}",ipadr.Address.ToString());

			Log("\t\tUnicast Addresses:");
			foreach(UnicastIPAddressInformation ipadr in props.UnicastAddresses)
			{
				Log("\t\t\tAddress: {0}",ipadr.Address.ToString());
				Log("\t\t\tPreferred Lifetime: {0}",ipadr.AddressPreferredLifetime);
				Log("\t\t\tValid Lifetime: {0}",ipadr.AddressValidLifetime);				
				Log("\t\t\tDHCP Lease Lifetime: {0}",ipadr.DhcpLeaseLifetime);
				Log("\t\t\tPrefix Origin: {0}",ipadr.PrefixOrigin);				
				Log("\t\t\tSuffix Origin: {0}",ipadr.SuffixOrigin);
			}

			Log("\t\tMulticast Addresses:");
			foreach(MulticastIPAddressInformation ipadr in props.MulticastAddresses)
			{
				Log("\t\t\tAddress: {0}",ipadr.Address.ToString());
				Log("\t\t\tPreferred Lifetime: {0}",ipadr.AddressPreferredLifetime);
				Log("\t\t\tValid Lifetime: {0}",ipadr.AddressValidLifetime);				
				Log("\t\t\tDHCP Lease Lifetime: {0}",ipadr.DhcpLeaseLifetime);
				Log("\t\t\tPrefix Origin: {0}",ipadr.PrefixOrigin);				
				Log("\t\t\tSuffix Origin: {0}",ipadr.SuffixOrigin);
			}

			Log("\t\tWINS Server Addresses:");
			foreach(IPAddress winsAddr in props.WinsServersAddresses)
				Log("\t\t\t{0}",winsAddr.ToString());

			Log("");
		}

		/// <summary>
		/// Queries the root\wmi namespace for active MSNdis_80211_ReceivedSignalStrength instances
		/// and logs each instance name with its signal strength value.
		/// </summary>
		private void DisplayTest()
		{
			ManagementScope scope = new ManagementScope("root\\wmi");
			SelectQuery query = new SelectQuery("select * from MSNdis_PhysicalMediumType ");
			ManagementObjectSearcher searcher =
				new ManagementObjectSearcher("root\\wmi",   
				"SELECT * FROM MSNdis_80211_ReceivedSignalStrength Where active=true"); 
			ManagementObjectCollection queryCollection = searcher.Get();
			foreach ( ManagementObject m in queryCollection )
			{
				Log( string.Format(" WEP Status {0} {1} \n",
					m["InstanceName"],
					m["Ndis80211ReceivedSignalStrength"]
					));
				
			}
		}
		/// <summary>
		/// Treats an adapter as wireless when its description equals the InstanceName of an active
		/// MSNdis_80211_ReceivedSignalStrength instance, that is, an adapter reporting 802.11
		/// signal strength. Any WMI failure yields false. Both the searcher and the result
		/// collection are disposed by the using blocks.
		/// </summary>
		private bool IsWireless(string name)
		{				
			try
			{
				using (ManagementObjectSearcher searcher =
					new ManagementObjectSearcher("root\\wmi",   
					"SELECT * FROM MSNdis_80211_ReceivedSignalStrength Where active=true"))
				using (ManagementObjectCollection queryCollection = searcher.Get())
					foreach ( ManagementObject m in queryCollection )
					{
						if (name.Equals(m["InstanceName"])) return true;
					}
			}
			catch { return false; }
			return false;
		}

		/// <summary>
		/// Decided by the first matching verb: connect or disconnect verbs mean a dialup-style
		/// connection, and enable or disable verbs mean a LAN-style one. Throws ArgumentException
		/// when none of the four is present.
		/// </summary>
		private bool IsDialup(Shell32.FolderItem2 networkConnection)
		{
			Shell32.FolderItemVerbs verbs = networkConnection.Verbs();
			foreach (Shell32.FolderItemVerb verb in verbs)
			{
				if (verb.Name == "C&onnect")
					return true;
				if (verb.Name == "Disc&onnect")
					return true;
				if (verb.Name == "En&able")
					return false;
				if (verb.Name == "Disa&ble")
					return false;
			}

			// Should never get here.
			throw new ArgumentException("No enable or disable verb found.");
		}

		private bool IsPrivate(IPAddress ip)
		{
			string ipaddr = ip.ToString();
				if (ipaddr.StartsWith("192.168.")) return true;
				if (ipaddr.StartsWith("10.")) return true;                               
				if (!ipaddr.StartsWith("172.")) return false;
			byte[] b = ip.GetAddressBytes();
			if (b[0]==172 && (b[1] > 15 && b[1] < 32)) return true;  
			return false;
		}

		/// <summary>
		/// Same test as NetworkAdapter.IsValidIP, but on a given address instead of the cached one.
		/// </summary>
		private bool IsValidIP(IPAddress ip)
		{
			string ipaddr = ip.ToString();
			if (ipaddr.Equals("255.255.255.255")) return false;
			return true;
		}
		
		/// <summary>
		/// Delegate types used to re-invoke the UI helpers below on the control's thread.
		/// </summary>
		private delegate void CHBSetEventHandler(CheckBox cb, bool b);
		private delegate void CHBEnableEventHandler(CheckBox cb, bool b);
		private delegate void LabelEventHandler(Label l, string s);
		/// <summary>
		/// Called from event threads as well as the UI thread. Invoke runs the method again on the
		/// control's thread and blocks until it finishes, so OperationPending is reset before the
		/// caller continues. While the flag is set, the CheckedChanged handler ignores the change.
		/// </summary>
		private void SetCheckbox(CheckBox cb, bool b)
		{
			if( cb.InvokeRequired == true )
			{
				cb.Invoke(new CHBSetEventHandler(SetCheckbox), new object[] { cb, b } );
			}
			else
			{
				OperationPending = true;
				cb.Checked = b;
				OperationPending = false;
			}
		}

		/// <summary>
		/// Same marshalling and flag pattern as SetCheckbox, applied to the Enabled property.
		/// </summary>
		private void EnableCheckbox(CheckBox cb, bool b)
		{
			if( cb.InvokeRequired == true )
			{
				cb.Invoke(new CHBEnableEventHandler(EnableCheckbox), new object[] { cb, b } );
			}
			else
			{
				OperationPending = true;
				cb.Enabled = b;
				OperationPending = false;
			}
		}

		/// <summary>
		/// Marshals a label text change to the label's thread in the same way.
		/// </summary>
		private void SetLabel(Label l, string s)
		{
			if( l.InvokeRequired == true )
			{
				l.Invoke(new LabelEventHandler(SetLabel), new object[] { l, s } );
			}
			else
			{
				l.Text = s;
			}
		}
		
		/// <summary>
		/// Only logs whether the machine counts as internal and whether a dialup tunnel with a
		/// private address is up; it changes no state.
		/// </summary>
		private void CheckLocation()
		{
			string location;
			string type;
			if (ShouldEnforcePolicy()) 
				location = "Internal"; 
			else 
				location = "External";
			if (ShouldEnforceStrictPolicy())
				type = "tunnel detected";
			else
				type = "";
			Log(LOG_DEBUG, "location is now {0} {1}",location, type);
		}

		/// <summary>
		/// Returns true at the first adapter that is up, enabled, and either has a DNS suffix in
		/// the registry list or is Dialup with a private IPv4 address. It uses live queries rather
		/// than the cache, and GetInterfaceType may update the cached Type.
		/// </summary>
		private bool ShouldEnforcePolicy()
		{
			foreach (string name in Adapters.Keys) 
			{
				bool opstatus      = OpStatus(name);
				if (opstatus)
				{
					bool connectionStatus = IsNetworkConnectionEnabled (name);
					if (connectionStatus)
					{
						// Internal network if dnssuffix == correct !!!;
						bool match = SuffixMatchesRegistry(GetDNSSuffix(name));
						if (match)
							return true;
						
						string type        = GetInterfaceType(name);
						bool privateip     = IsPrivate (GetIPNumber(name));
						// VPN interface needs to be dialup connection with private ip
						if (type.Equals("Dialup"))
						{
							if (privateip)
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
		/// The dialup-with-private-IPv4 branch of ShouldEnforcePolicy alone: true when such a
		/// tunnel connection is up and enabled.
		/// </summary>
		private bool ShouldEnforceStrictPolicy()
		{
			foreach (string name in Adapters.Keys) 
			{
				bool opstatus      = OpStatus(name);
				if (opstatus)
				{
					bool connectionStatus = IsNetworkConnectionEnabled (name);
					if (connectionStatus)
					{
						
						string type        = GetInterfaceType(name);
						bool privateip     = IsPrivate (GetIPNumber(name));
						// VPN interface needs to be dialup connection with private ip
						if (type.Equals("Dialup"))
						{
							if (privateip)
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
		/// Applies the policy. On an external network it re-enables Ethernet and wireless once and
		/// stops. Otherwise it refreshes the cache, and if any adapter has a matching suffix it
		/// keeps one preferred adapter and disables the others. Without one, it keeps the first
		/// live Ethernet, else a public dialup, else a wireless adapter, and disables competing
		/// adapters. With none of these live, it enables everything.
		/// </summary>
		private void CheckPolicy()
		{
			// ################ policy part ###################################

			bool tunnel_present = ShouldEnforceStrictPolicy();
			// Both checks run before anything is disabled, so tunnel_present reflects the state at
			// the start of the check.
			bool internalnetwork = ShouldEnforcePolicy();
			
			CheckLocation();
			
			Log ("--------------------");
			Log ("policy check!");
			if (!internalnetwork)
			{
				Log(LOG_INFO, "Not connected to internal network, policy is not enforced!");
				if (PolicyEnforcementActive)
				{
					Log("Returning from policy enforcement or first time");
					EnableAllEthernet();
					EnableAllWireless();
					PolicyEnforcementActive = false;
				}
				return;
			}
			
			// Set here so a later external result triggers the one-time re-enable above.
			PolicyEnforcementActive = true;

			// Type is refreshed first because the loops below depend on IsDialup, IsEthernet and
			// IsWireless.
			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap = Adapters[name];
				adap.Type = GetInterfaceType(name);
				adap.IPAddress = GetIPNumber(name);
				adap.IsEnabled   = IsNetworkConnectionEnabled(name);
				adap.IsOperational   = OpStatus(name);
				adap.HasMatchingSuffix = SuffixMatchesRegistry(GetDNSSuffix(name));
				Log(LOG_DEBUG, "{0} -> network type is {1}",name, adap.Type);

			}
			
			// find valid interfaces and give them priority
			bool foundvalid = false;
			string goodinterface="";
			string goodinterfacetype="";

			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap = Adapters[name];
				if (adap.HasMatchingSuffix && 
					adap.IsEnabled && 
					adap.IsOperational&&
					adap.IsValidIP())
				{
					string type = adap.Type;
					foundvalid = true;
					// && binds tighter than ||, so a candidate replaces the best when it is
					// Ethernet and the best is not, when it is Dialup and the best is Wireless, or
					// when there is no best yet. Example with keys in order Wireless A, Dialup B,
					// Ethernet C: A is taken, B replaces it, and C replaces B; a later Ethernet D
					// does not replace C.
					if ((type.Equals("Ethernet") && !goodinterfacetype.Equals("Ethernet")) ||
						(type.Equals("Dialup")   &&  goodinterfacetype.Equals("Wireless") ||
						 goodinterfacetype.Equals("")))
					{
						
						Log(LOG_DEBUG, "Found new or better matching interface {0}", name);
						goodinterface= name;
						goodinterfacetype = type;
					}
				}
			}
			if (foundvalid)
			{
				Log("One of the interface has a valid DNSSuffix, disable all others");
				// scan again, and disable everthing that has no matching suffix
				foreach (string name in Adapters.Keys) 
				{
					NetworkAdapter adap = Adapters[name];
					
					// Dialup connections with a private IPv4 address are left untouched as
					// tunnels. Enabled adapters that are not up or have no IPv4 address are
					// disabled only when they are Ethernet or Wireless.
					if (!adap.IsDialup() || !IsPrivate(adap.IPAddress))
						{
							if (adap.IsEnabled)
							{
								if (adap.IsOperational && adap.IsValidIP())
								{
									if (adap.HasMatchingSuffix) 
									{
										if (!name.Equals(goodinterface)) 
										{
											Log(LOG_INFO, "Found {0} with matching DNS suffix, but this is an extra interface, disabeling...", name);
											if (adap.IsEthernet() || adap.IsWireless()) EnableCheckbox(adap.Chb, false);
											DisableInterface(name);
										}
										else
											Log(LOG_INFO, "Found {0} with matching DNS suffix", name);
									}
									else
									{
										Log("Found {0} enabled, but has wrong dnssuffix, disabeling...", name);
										if (adap.IsEthernet() || adap.IsWireless()) EnableCheckbox(adap.Chb, false);
										DisableInterface(name);
									}
								}
								else
								{
									if (adap.IsEthernet() || adap.IsWireless())
									{
										EnableCheckbox(adap.Chb, false);
										DisableInterface(name);
									}
								}
							}
						}
				}
				// When a suffix match was found, the type-based ranking below is skipped.
				return;
			}


			// get the info from everything again....
			
			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap = Adapters[name];
				// Checkboxes are set from fresh live queries, while the Ethernet test below uses
				// the cache refreshed at the top of this method.
				bool isen   = IsNetworkConnectionEnabled(name);
				// update connection is operational status		
				bool isops   = OpStatus(name);
				
				if (isen)
					EnableCheckbox(adap.Chb, true);

				// update checkbox
				SetCheckbox(adap.Chb,isops);
				
				// The first qualifying Ethernet adapter in key order wins. Adapters later in the
				// order are not visited, so their checkboxes are not updated by this loop.
				if ((adap.IsEnabled  &&
					adap.IsOperational &&
					adap.IsValidIP()) &&
				    adap.IsEthernet()
					)
				{
					Log("Ethernet adapter found ({0})=> disable all other ethernet, closing all dialup, disable all wireless",name);
					
					DisableAllEthernetBut(name);
					DisableAllWireless();
					DisableAllDialup();
					return;
				}
			}
			
			Log("no ethernet adapters up");

			foreach (string name in Adapters.Keys)
			{
				NetworkAdapter adap = Adapters[name];
				// A dialup connection with a private address is only logged and the search
				// continues. A public one makes Ethernet and wireless disabled, keeping just one
				// public dialup.
				if (adap.IsDialup() &&
					adap.IsEnabled   && 
					adap.IsOperational &&
					adap.IsValidIP())
				{
					// enable all vpn connections or connections with private ip
					if (IsPrivate(adap.IPAddress))
					{
						Log("VPN adapter {0} found (IP is private), no action",name);
					}
					else
					{
						Log("Dialup adapter found ({0})=> disable all ethernet, disable all wireless, disable all otehr dialup",name);
						DisableAllEthernet();
						DisableAllWireless();
						DisableAllDialupButOne();
						return;
					}
				}
			}


			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap = Adapters[name];

				if (adap.IsWireless()  &&
					adap.IsEnabled     &&
					adap.IsOperational &&
					adap.IsValidIP())
				{
					// With a tunnel, only Ethernet, Unknown and Wireless adapters that are down or
					// lack IPv4 are disabled. Without one, other wireless adapters are disabled
					// and Ethernet is re-enabled.
					if (tunnel_present)
					{
						Log("Wireless adapter found ({0}), Tunnel Present ! => disable all ethernet, disable all other wireless",name);
						DisableAllNoneParticipating(name);
					}
					else
					{
						Log("Wireless adapter found ({0}), => enable all ethernet, disable all other wireless",name);
						DisableAllWirelessBut(name);
						EnableAllEthernet();
					}
					return;
				}
			}
			
			// Reached when no Ethernet, public dialup or wireless adapter is live.
			Log("No active adapter found => enable all ethernet, enable all wireless");
			EnableAllEthernet();
			EnableAllWireless();
			
		}

		/// <summary>
		/// Runs the disable or disconnect verb only when the connection is currently enabled, and
		/// returns without waiting for it to take effect. Throws when the name is unknown or no
		/// verb is found.
		/// </summary>
		private void DisableInterface(string name)
		{
			NetworkAdapter adapter = Adapters[name];
			FolderItemVerb enableDisableVerb;
			if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb))
			{
				Log("*** Disable {0}", adapter.Item.Name);
				enableDisableVerb.DoIt();
			}
		}
		
		/// <summary>
		/// Returns at once if already enabled. Otherwise it runs the enable or connect verb, then
		/// re-reads the verbs once a second, up to 10 times, until they show the enabled state. It
		/// returns after about 10 seconds either way, blocking the calling thread meanwhile.
		/// </summary>
		private void EnableInterface(string name)
		{
			NetworkAdapter adapter = Adapters[name];
			Shell32.FolderItemVerb enableDisableVerb;
			if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb)) return;
			Log("*** Enable {0}", adapter.Item.Name);
			enableDisableVerb.DoIt();
			for (int i=0; i < 10 ; i++)
			{
			Thread.Sleep(1000);
				if (IsNetworkConnectionEnabled(adapter.Item, out enableDisableVerb))
				{
					return;
				}
			}
		}

		/// <summary>
		/// Refreshes each adapter's Type and enables the Ethernet and Unknown ones. Each enable can
		/// block about 10 seconds, so three disabled adapters can take about 30 seconds.
		/// </summary>
		private void EnableAllEthernet()
		{
			Log("Starting all Ethernet adapters...");
			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap=Adapters[name];
				adap.Type = GetInterfaceType(name);
				string iftype   =adap.Type;
				Log(LOG_DEBUG, "{0} -> network type is {1}",name, iftype);
				if (iftype != null)
					if (iftype.Equals("Ethernet") || iftype.Equals("Unknown"))
					{
						EnableCheckbox(adap.Chb, true);
						EnableInterface(name);
					}
			}
		}
		
		private void DisableAllEthernet()
		{
			DisableAllEthernetBut(null);
		}
		
		/// <summary>
		/// A null IfName excludes no adapter. Unknown types are handled like Ethernet, and their
		/// checkbox is greyed before the verb runs.
		/// </summary>
		private void DisableAllEthernetBut(string IfName)
		{
			Log("Stopping all Ethernet adapters, except {0}...", IfName);
			foreach (string name in Adapters.Keys) 
			{
				if ((IfName==null) || !name.Equals(IfName))
				{
					NetworkAdapter adap=Adapters[name];
					adap.Type = GetInterfaceType(name);
					string iftype   =adap.Type;
					Log(LOG_DEBUG, "{0} -> network type is {1}",name, iftype);
					if (iftype != null)
						if (iftype.Equals("Ethernet") || iftype.Equals("Unknown"))
						{
							EnableCheckbox(adap.Chb, false);
							DisableInterface(name);
						}
				}
			}
		}

		/// <summary>
		/// Disables Ethernet, Unknown and Wireless adapters other than IfName, but only those whose
		/// cached state is not operational or has no IPv4 address; they are not queried again.
		/// </summary>
		private void DisableAllNoneParticipating(string IfName)
		{
			Log("Stopping all Ethernet/Wireless adapters that are not active except {0}", IfName);
			foreach (string name in Adapters.Keys) 
			{
				if (!name.Equals(IfName))
				{
					NetworkAdapter adap=Adapters[name];
					adap.Type = GetInterfaceType(name);
					string iftype   =adap.Type;
					if (iftype != null)
						if (iftype.Equals("Ethernet") || iftype.Equals("Unknown") || iftype.Equals("Wireless"))
						{
							if (!adap.IsOperational || !IsValidIP(adap.IPAddress))
							{
								EnableCheckbox(adap.Chb, false);
								DisableInterface(name);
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
		/// Uses the cached Type without refreshing it; a null IfName excludes none.
		/// </summary>
		private void DisableAllWirelessBut(string IfName)
		{
			Log("Stopping all Wireless adapters");
			foreach (string name in Adapters.Keys) 
			{
				if ((IfName==null) || !name.Equals(IfName))
				{
					NetworkAdapter adap=Adapters[name];
					
					if (adap.IsWireless())
					{
						EnableCheckbox(adap.Chb, false);
						DisableInterface(name);
					}
				}
			}
		}

		private void EnableAllWireless()
		{
			Log("Starting all Wireless adapters...");
			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap=Adapters[name];
				if (adap.IsWireless())
				{
					EnableCheckbox(adap.Chb, true);
					EnableInterface(name);
				}
			}
		}

		private void DisableAllDialup()
		{
			DisableAllDialupBut(null);
		}

		/// <summary>
		/// Dialup connections with a private IPv4 address, read live, are never disabled here.
		/// </summary>
		private void DisableAllDialupBut(string IfName)
		{
			Log("Stopping all Dialup adapters...");
			foreach (string name in Adapters.Keys) 
			{
				if ((IfName==null) || !name.Equals(IfName))
				{
					NetworkAdapter adap=Adapters[name];

					if (adap.IsDialup() && !IsPrivate(GetIPNumber(name)))
					{
						DisableInterface(name);
					}
				}
			}
		} 
		/// <summary>
		/// Collects operational public dialup connections keyed by lastchange ticks. SortedList
		/// orders the keys ascending, so the one with the earliest change is kept and the rest are
		/// disabled. Example: A at 100 and B at 250 keeps A and disables B. The ticks must be
		/// distinct, since SortedList.Add throws ArgumentException on a duplicate key.
		/// </summary>
		private void DisableAllDialupButOne()
		{
			Log("Stopping all Dialup adapters...");
			SortedList sl = new SortedList();
			foreach (string name in Adapters.Keys) 
			{
				NetworkAdapter adap=Adapters[name];
				if (adap.IsDialup() && adap.IsOperational && adap.IsValidIP() && !IsPrivate(GetIPNumber(name)))
				{
					sl.Add(adap.lastchange, name);
				}
			}
			bool first = true;
			foreach (long nr in sl.Keys)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					DisableInterface(sl[nr].ToString());
				}
			}
		}


		/// <summary>
		/// Runs a full policy check on demand.
		/// </summary>
		private void button1_Click(object sender, System.EventArgs e)
		{
			CheckPolicy();
		}

		/// <summary>
		/// Re-enables Ethernet and Unknown adapters on demand.
		/// </summary>
		private void button2_Click(object sender, System.EventArgs e)
		{
			EnableAllEthernet();
		}

		private void groupBox1_Enter(object sender, System.EventArgs e)
		{
		
		}


		private void groupBox3_Enter(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Saves the log to a user-chosen file. The suggested name is "ONL-", the first three
		/// characters of ProductVersion, "-", and a yyyyMMddHHmmss timestamp. Substring(0,3)
		/// requires a version string at least three characters long.
		/// </summary>
		private void button1_Click_1(object sender, System.EventArgs e)
		{
			
			string nu = DateTime.Now.ToString("yyyyMMddHHmmss");
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.FileName = string.Format("ONL-{0}-{1}.txt", Application.ProductVersion.Substring(0,3),nu);
			if (sfd.ShowDialog() == DialogResult.Cancel) 
			{
				return;
			}
			logControl1.WriteToFile(sfd.FileName);
		}

		/// <summary>
		/// The registry value is a comma-separated list; each trimmed, non-empty entry matches when
		/// the suffix equals it or ends with "." plus it. Both sides get a leading dot, so suffix
		/// "a.b.c" matches entry "b.c" (".a.b.c" ends with ".b.c") but "xb.c" does not. The
		/// comparison is case-sensitive, and an empty value matches nothing.
		/// </summary>
		bool SuffixMatchesRegistry(string suffix)
		{
			string regstr = GetRegistryKey();
			if (!regstr.Equals(""))
			{
				string[] strs = regstr.Split(new Char[] {','});

				foreach (string str in strs)
				{
					string entry = str.Trim();
					if (entry != "" && ("." + suffix).EndsWith("." + entry)) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Opens HKLM\Software\&lt;CompanyName&gt;\&lt;ProductName&gt; for writing, creating it
		/// with an empty "dnssuffix" string when missing. Returns that value, or "" when it is
		/// absent; a non-string value would make the cast throw.
		/// </summary>
		string GetRegistryKey()
		{
			RegistryKey key;
			string keyname = "Software\\" + Application.CompanyName
				+ "\\" + Application.ProductName;
			
			key = Registry.LocalMachine.OpenSubKey(keyname, true);
			
			if (key == null)
			{
				key = Registry.LocalMachine.CreateSubKey(keyname);
				key.SetValue("dnssuffix","",RegistryValueKind.String);
			}
			
			object o = key.GetValue("dnssuffix");
			key.Close();
			if (o == null) return "";

			return (string) o;
		}

		private void textBox1_KeyUp(object sender, KeyEventArgs e)
		{
			// Pressing Enter in the text box calls SetRegistryEntry.
			if (e.KeyCode == Keys.Return)
				SetRegistryEntry();
		}

		private void button2_Click_1(object sender, System.EventArgs e)
		{
			// Saves the registry entry, then re-reads the adapter state so CheckPolicy sees
			// current values.
			SetRegistryEntry();
			this.CheckConnections();
			this.CheckPolicy();

		}

		void SetRegistryEntry()
		{
			string keyname = "Software\\" + Application.CompanyName
				+ "\\" + Application.ProductName;

			RegistryKey key = Registry.LocalMachine.OpenSubKey(keyname, true);
			
		}

		private void cbShowTrace_CheckedChanged(object sender, System.EventArgs e)
		{
			
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.button1 = new System.Windows.Forms.Button();
			this.logControl1 = new myLogControl();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.logControl1);
			this.groupBox1.Controls.Add(this.button1);
			this.groupBox1.Location = new System.Drawing.Point(12, 13);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(625, 210);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Program output";
			this.groupBox1.Enter += new System.EventHandler(this.groupBox1_Enter);
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.Location = new System.Drawing.Point(531, 20);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(68, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "write to file";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click_1);
			// 
			// logControl1
			// 
			this.logControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.logControl1.Location = new System.Drawing.Point(9, 51);
			this.logControl1.Name = "logControl1";
			this.logControl1.ShowTrace = false;
			this.logControl1.Size = new System.Drawing.Size(590, 144);
			this.logControl1.TabIndex = 3;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(649, 235);
			this.Controls.Add(this.groupBox1);
			this.Name = "Form1";
			this.Text = "One Network Limitation";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Requires StartConnection to have completed registration; before that, _ServerTalk is
		/// null.
		/// </summary>
		private void button3_Click_1(object sender, System.EventArgs e)
		{
			this._ServerTalk.SendMessageToServer(new CommsInfo("hoi"));
		}

		/// <summary>
		/// A user close only hides the window and cancels the close, so monitoring continues in the
		/// tray; closes for any other reason, such as Application.Exit or a Windows shutdown, go
		/// ahead.
		/// </summary>
		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				this.Hide();
				e.Cancel = true;
			}
		}


	}
}
