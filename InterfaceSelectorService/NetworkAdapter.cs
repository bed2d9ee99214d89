/*
 * Models network adapters and a name-keyed pool of them. NetworkAdapter carries status flags, an
 * address, a type string and a Shell32 folder item. NetworkAdapterPool stores adapters in a
 * hashtable whose key is the adapter name.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Net;
using System.Collections;
using Shell32;


namespace InterfaceSelectorService
{
    public class NetworkAdapter
    {        
        public string Name;
        public bool IsEnabled;
        public bool IsOperational;
        public IPAddress IPAddress;
        public bool HasMatchingSuffix;

        public string Type;
        public FolderItem2 Item;
        public long lastchange;

        
        public bool IsDialup()
        {
            // The match is exact and case-sensitive, and a null Type gives false.
            return this.Type != null && this.Type.Equals("Dialup");
        }

        public bool IsEthernet()
        {
            return this.Type != null && this.Type.Equals("Ethernet");
        }

        public bool IsWireless()
        {
            return this.Type != null && this.Type.Equals("Wireless");
        }

        public bool IsValidIP()
        {
            // IPAddress must be set before this call, or it throws.
            string ip = this.IPAddress.ToString();
            return !ip.Equals("255.255.255.255");
        }       

    }

    

    public class NetworkAdapterPool : DictionaryBase
    {

        public void Add(string name, NetworkAdapter adapter)
        {
            // Throws ArgumentException on a duplicate name; use the indexer setter to replace.
            InnerHashtable.Add(name, adapter);
        }

        public NetworkAdapter this[string name]
        {
            // A missing name yields null rather than an exception.
            get { return (NetworkAdapter)InnerHashtable[name]; }
            set { InnerHashtable[name] = value; }
        }

        public ICollection Keys
        {
            get { return InnerHashtable.Keys; }
        }

        public bool ContainsKey(string name)
        {
            return InnerHashtable.ContainsKey(name);
        }
    }

}
