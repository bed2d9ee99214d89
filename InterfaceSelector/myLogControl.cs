using System;
using System.IO;
using System.Windows.Forms;

namespace InterfaceSelector
{
	/// <summary>
	/// The log view of Form1: one line a message, each with its time.
	/// </summary>
	public class myLogControl : UserControl
	{
		private const int LOG_DEBUG = 1;

		private ListBox listBox1 = new ListBox();
		private Control uiThread = new Control();
		private bool showTrace;

		public myLogControl()
		{
			// the handle ties uiThread to the thread that makes the control, before the list has one
			IntPtr handle = uiThread.Handle;
			listBox1.Dock = DockStyle.Fill;
			listBox1.IntegralHeight = false;
			Controls.Add(listBox1);
		}

		/// <summary>
		/// Whether debug lines show.
		/// </summary>
		public bool ShowTrace
		{
			get { return showTrace; }
			set { showTrace = value; }
		}

		public void Log(params object[] p)
		{
			Log(string.Join(" ", p));
		}

		public void Log(string str, params object[] message)
		{
			AddLine(message.Length == 0 ? str : string.Format(str, message));
		}

		public void Log(int type, string str, params object[] message)
		{
			if (type == LOG_DEBUG && !showTrace)
				return;
			Log(str, message);
		}

		/// <summary>
		/// Writes the lines shown to the file.
		/// </summary>
		public void WriteToFile(string path)
		{
			using (StreamWriter sw = new StreamWriter(path))
			{
				foreach (object line in listBox1.Items)
					sw.WriteLine(line);
			}
		}

		private delegate void LineEventHandler(string line);
		private void AddLine(string line)
		{
			if (uiThread.InvokeRequired == true)
			{
				uiThread.Invoke(new LineEventHandler(AddLine), new object[] { line });
			}
			else
			{
				listBox1.Items.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.Now, line));
				listBox1.TopIndex = listBox1.Items.Count - 1;
			}
		}
	}
}
