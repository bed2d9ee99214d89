/*
 * Gathers what a server pushes to a ClientTalk into three string lists, and gives the tests
 * polling helpers. The static constructor runs once per AppDomain and opens the IPC channel that
 * carries the server's calls back, so it has run before any Register hands the server this
 * ClientTalk's handlers. Test parallelization is off for the whole assembly, so the tests that
 * share this channel run one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ClientServerCommunication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A ClientTalk registered the way Form1 registers it, keeping what the server sends it. The
    /// test domain's own IPC channel (port "onltest") carries the calls back.
    /// </summary>
    public class Client
    {
        public readonly ClientTalk Talk = new ClientTalk();
        public readonly List<string> Lines = new List<string>();
        public readonly List<string> Balloons = new List<string>();
        public readonly List<string> Texts = new List<string>();

        static Client()
        {
            // Full type filtering lets this channel accept calls whose arguments the default Low
            // level refuses, such as delegates and object references.
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties["portName"] = "onltest";
            ChannelServices.RegisterChannel(new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), server), false);
        }

        public Client()
        {
            Talk.OnData += delegate(CommsInfo info) { Add(Lines, info.Message); };
            Talk.OnBalloonData += delegate(BalloonInfo info) { Add(Balloons, info.Title + ": " + info.Text); };
            Talk.OnTextMessageData += delegate(string txt) { Add(Texts, txt); };
        }

        /// <summary>
        /// Registers with the ServerTalk at url, trying until it answers, as Form1.StartConnection does.
        /// </summary>
        public ServerTalk Register(string url, string userID)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    ServerTalk server = (ServerTalk)Activator.GetObject(typeof(ServerTalk), url);
                    // Hands over the ClientTalk's three handlers; each message the server then
                    // sends lands in Lines, Balloons or Texts through the events hooked in the
                    // constructor.
                    server.RegisterClient(userID, Talk.HandleToClient, Talk.BalloonHandler, Talk.TextMessageHandler);
                    return server;
                }
                catch
                {
                    // Any failure, such as a server not yet listening, is retried every 20 ms;
                    // after 60 s the last exception is rethrown.
                    if (DateTime.Now > end)
                        throw;
                    Thread.Sleep(20);
                }
            }
        }

        public bool Has(List<string> list, string part)
        {
            // Matches a substring, so "eth1 is disabled" finds a line that holds it anywhere.
            lock (list)
                return list.Exists(delegate(string s) { return s.Contains(part); });
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // A condition already true returns at once; otherwise it polls every 100 ms and
            // returns false once the deadline passes, never throwing.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static void Add(List<string> list, string s)
        {
            // Takes the same lock as Has, so an append and a read never overlap.
            lock (list)
                list.Add(s);
        }
    }
}
