using System;
using System.Drawing;
using System.Windows.Forms;

namespace InterfaceSelector
{
	/// <summary>
	/// Form1's tray icon. Text and balloons are set from the remoting threads too, so they are
	/// passed to the thread that made the icon.
	/// </summary>
	public class myNotifyIcon
	{
		public enum NotifyInfoFlags
		{
			Warning = ToolTipIcon.Warning
		}

		private NotifyIcon notifyIcon = new NotifyIcon();
		private Control uiThread = new Control();

		public myNotifyIcon()
		{
			// the handle ties uiThread to the thread that makes the icon
			IntPtr handle = uiThread.Handle;
		}

		private delegate void TextEventHandler(string s);
		public string Text
		{
			get { return notifyIcon.Text; }
			set
			{
				if (uiThread.InvokeRequired == true)
					uiThread.Invoke(new TextEventHandler(delegate(string s) { Text = s; }), new object[] { value });
				else
					notifyIcon.Text = value;
			}
		}

		public bool Visible
		{
			get { return notifyIcon.Visible; }
			set { notifyIcon.Visible = value; }
		}

		public Icon Icon
		{
			get { return notifyIcon.Icon; }
			set { notifyIcon.Icon = value; }
		}

		public ContextMenu ContextMenu
		{
			get { return notifyIcon.ContextMenu; }
			set { notifyIcon.ContextMenu = value; }
		}

		public event EventHandler DoubleClick
		{
			add { notifyIcon.DoubleClick += value; }
			remove { notifyIcon.DoubleClick -= value; }
		}

		private delegate void BalloonEventHandler(string title, string text, NotifyInfoFlags flags, int timeout);
		public void ShowBalloon(string title, string text, NotifyInfoFlags flags, int timeout)
		{
			if (uiThread.InvokeRequired == true)
			{
				uiThread.Invoke(new BalloonEventHandler(ShowBalloon), new object[] { title, text, flags, timeout });
			}
			else
			{
				notifyIcon.BalloonTipTitle = title;
				notifyIcon.BalloonTipText = text;
				notifyIcon.BalloonTipIcon = (ToolTipIcon)flags;
				notifyIcon.ShowBalloonTip(timeout);
			}
		}
	}
}
