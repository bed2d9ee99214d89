using System;

namespace ClientServerCommunication
{
    /// <summary>
    /// A log line or message that crosses the IPC channel between the service and the UI.
    /// </summary>
    [Serializable]
    public class CommsInfo
    {
        private String _Message;

        public CommsInfo(String Message)
        {
            _Message = Message;
        }

        public String Message
        {
            get { return _Message; }
        }
    }
}
