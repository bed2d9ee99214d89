using System;

namespace ClientServerCommunication
{
    /// <summary>
    /// A balloon that the service asks the UI to show from its tray icon.
    /// </summary>
    [Serializable]
    public class BalloonInfo
    {
        private String _Title;
        private String _Text;

        public BalloonInfo(String Title, String Text)
        {
            _Title = Title;
            _Text = Text;
        }

        public String Title
        {
            get { return _Title; }
        }

        public String Text
        {
            get { return _Text; }
        }
    }
}
