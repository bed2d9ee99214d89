/*
 * Tests ServerTalk and ClientTalk over one IPC channel inside the test domain. The static
 * constructor first builds the Client, whose static constructor opens port "onltest", then
 * publishes ServerTalk there, so every test shares one server and one Client. Each test registers
 * under a user ID of its own and checks one direction of traffic.
 */
using System;
using System.Runtime.Remoting;
using ClientServerCommunication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ServerTalk served at ipc://onltest/TalkIsGood, as the service serves it, and a ClientTalk
    /// registered with it, as the tray program registers.
    /// </summary>
    public class CommunicationTests
    {
        private const string Url = "ipc://onltest/TalkIsGood";
        private static readonly Client client;

        static CommunicationTests()
        {
            client = new Client();
            // Singleton mode makes every call to this URL reach one ServerTalk instance.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerTalk), "TalkIsGood", WellKnownObjectMode.Singleton);
        }

        [Fact]
        public void RegisteringRaisesNewUserAndConnects()
        {
            string user = null;
            // NewUser is static, so this delegate stays set for later tests; user is read right
            // after Register, so the test expects the callback to have run during RegisterClient.
            ServerTalk.NewUser = delegate(string id) { user = id; };
            client.Register(Url, "user-1");
            Assert.Equal("user-1", user);
            Assert.True(ServerTalk.IsConnected());
        }

        [Fact]
        public void MessageReachesClient()
        {
            client.Register(Url, "user-2");
            ServerTalk.SendMessageToClient("*", "hello {0}");
            // No WaitFor here: the test expects the message in Lines, the literal "{0}" included,
            // by the time SendMessageToClient returns.
            Assert.True(client.Has(client.Lines, "hello {0}"));
        }

        [Fact]
        public void BalloonReachesClient()
        {
            client.Register(Url, "user-3");
            ServerTalk.ShowBalloon("Title", "eth1 is disabled");
            Assert.True(client.Has(client.Balloons, "Title: eth1 is disabled"));
        }

        [Fact]
        public void TextReachesClient()
        {
            client.Register(Url, "user-4");
            ServerTalk.SetTextMessage("One Network Limitation (Enforcing)");
            Assert.True(client.Has(client.Texts, "One Network Limitation (Enforcing)"));
        }

        [Fact]
        public void MessageReachesServer()
        {
            CommsInfo received = null;
            ServerTalk.OnData = delegate(CommsInfo info) { received = info; };
            // Register returns the ServerTalk proxy; the message goes through it back to OnData in
            // this domain.
            client.Register(Url, "user-5").SendMessageToServer(new CommsInfo("hoi"));
            Assert.Equal("hoi", received.Message);
        }

        [Fact]
        public void BeforeAnyClientNothingIsSentAndNothingThrows()
        {
            // Statics belong to one AppDomain, so in a new domain ServerTalk has no client
            // registered, whatever the other tests did.
            AppDomain domain = AppDomain.CreateDomain("no client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(NoClient.Send);
            }
            finally
            {
                // Unloading in finally drops the domain even when Send throws; the exception still
                // fails the test.
                AppDomain.Unload(domain);
            }
        }
    }

    static class NoClient
    {
        /// <summary>
        /// Runs inside the other domain, so it is static and takes no arguments, fitting
        /// DoCallBack's delegate.
        /// </summary>
        public static void Send()
        {
            ServerTalk.ShowBalloon("Title", "text");
            ServerTalk.SetTextMessage("text");
            ServerTalk.SendMessageToClient("*", "text");
            // Reaching here with a client registered throws, which surfaces through DoCallBack and
            // fails the test.
            if (ServerTalk.IsConnected())
                throw new InvalidOperationException("a client is registered");
        }
    }
}
