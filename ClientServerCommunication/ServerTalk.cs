/*
 * Links one host and one client through delegates on objects derived from MarshalByRefObject. A
 * client calls RegisterClient with its three callbacks. These are kept in one static slot, and the
 * static NewUser hook is told the user ID. The host then pushes data, balloon notices and text to
 * that client through the static senders. The client calls SendMessageToServer, which raises the
 * static OnData. ClientTalk turns the same three callback shapes into events on its side.
 */
using System;

namespace ClientServerCommunication
{
    public delegate void delUserInfo(String UserID);
    public delegate void delCommsInfo(CommsInfo info);
    public delegate void delBalloonInfo(BalloonInfo info);
    public delegate void delTextMessage(String txt);

    public class ServerTalk : MarshalByRefObject
    {
        /// <summary>
        /// Holds one registered client's ID and its three callbacks, fixed at construction.
        /// </summary>
        class ClientWrap
        {
            private delCommsInfo _HostToClient;
            private delBalloonInfo _BalloonInfo;
            private delTextMessage _Message;
            private String _UserID = "";   

            public ClientWrap(String UserID, delCommsInfo HostToClient, delBalloonInfo binfo, delTextMessage htxt)
            {
                _UserID = UserID;
                _HostToClient = HostToClient;
                _BalloonInfo = binfo;
                _Message = htxt;
            }

            public String UserID
            {
                get { return _UserID; }
            }

            public delCommsInfo HostToClient
            {
                get { return _HostToClient; }
            }

            public delBalloonInfo SendBalloonInfo
            {
                get { return _BalloonInfo; }
            }

            public delTextMessage SendTextMessage
            {
                get { return _Message; }
            }
        }

        public static delUserInfo NewUser;
        public static delCommsInfo OnData;
        /// <summary>
        /// The only client slot, shared by every ServerTalk instance and the static senders. Each
        /// RegisterClient replaces it, so only the latest client receives anything.
        /// </summary>
        static ClientWrap cw;

        public void RegisterClient(String UserID, 
        delCommsInfo htc, delBalloonInfo binfo, delTextMessage tmesg)
        {
            cw = new ClientWrap(UserID, htc, binfo, tmesg);

            if (NewUser != null)
            {
                // Let the UI know we have a new client
                NewUser(UserID);
            }
        }

        public static bool IsConnected()
        {
            return cw != null;
        }

        /// <summary>
        /// UserID is not used, so the message goes to whichever client is stored. Any exception
        /// thrown by the callback is swallowed.
        /// </summary>
        public static void SendMessageToClient(String UserID, String Message)
        {
            if (cw == null)
                return;

            try
            {
                cw.HostToClient(new CommsInfo(Message));
            }
            catch
            {
            }
        }

        /// <summary>
        /// There is no null check here. With no client registered, the NullReferenceException is
        /// caught by the empty catch, so the call does nothing.
        /// </summary>
        public static void ShowBalloon(String Title, string Text)
        {
            try
            {
                cw.SendBalloonInfo(new BalloonInfo(Title, Text));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Behaves like ShowBalloon: with no client, or if the callback throws, the failure is
        /// silently ignored.
        /// </summary>
        public static void SetTextMessage(string txt)
        {
            try
            {
                cw.SendTextMessage(txt);
            }
            catch
            {
            }
        }

        public void SendMessageToServer(CommsInfo Message)
        {
            if (OnData != null)
            {
                // Let the UI know we've 
                // got some client data
                OnData(Message);
            }
        }

        /// <summary>
        /// Returning null gives the object an unlimited lease, so remoting does not drop it between
        /// calls.
        /// </summary>
        public override object InitializeLifetimeService()    
        {         
            return null;    
        }
    }

    public class ClientTalk : MarshalByRefObject
    {
        public event delCommsInfo OnData;
        public event delBalloonInfo OnBalloonData;
        public event delTextMessage OnTextMessageData;

        /// <summary>
        /// Matches delCommsInfo, so it fits RegisterClient's htc parameter. It forwards only when a
        /// handler is subscribed.
        /// </summary>
        public void HandleToClient(CommsInfo info)
        {
            if (OnData != null)
            {
                OnData(info);
            }
        }

        public void BalloonHandler(BalloonInfo info)
        {
            if (OnBalloonData != null)
            {
                OnBalloonData(info);
            }
        }

        public void TextMessageHandler(string txt)
        {
            if (OnTextMessageData != null)
            {
                OnTextMessageData(txt);
            }
        }

        public override object InitializeLifetimeService()    
        {         
            return null;    
        }
    }
}
