using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// The tray program, started as Mono starts it (its Main), on a thread of its own in an
    /// AppDomain of its own, since a domain holds one IPC channel named "ipc". Reads and clicks
    /// what a user sees, on the program's UI thread.
    /// </summary>
    public class FormHost : MarshalByRefObject
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private Thread program;
        private Form form;

        public static FormHost Start()
        {
            AppDomain domain = AppDomain.CreateDomain("tray", null, AppDomain.CurrentDomain.SetupInformation);
            FormHost host = (FormHost)domain.CreateInstanceAndUnwrap(typeof(FormHost).Assembly.FullName, typeof(FormHost).FullName);
            host.Run();
            return host;
        }

        private void Run()
        {
            Control.CheckForIllegalCrossThreadCalls = true;
            program = new Thread(delegate() { AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InterfaceSelector.exe")); });
            program.SetApartmentState(ApartmentState.STA);
            program.IsBackground = true; // the test run may end while the program runs
            program.Start();
        }

        public bool Ended(int seconds)
        {
            return program.Join(seconds * 1000);
        }

        public string TrayText()
        {
            return (string)On(delegate { return TrayIcon.Text; });
        }

        public bool TrayIconShown()
        {
            return (bool)On(delegate { return TrayIcon.Visible && TrayIcon.Icon != null; });
        }

        /// <summary>
        /// The window's state, whether it is shown, and whether it is in the taskbar.
        /// </summary>
        public string Window()
        {
            return (string)On(delegate { return string.Format("{0} {1} {2}", form.WindowState, form.Visible, form.ShowInTaskbar); });
        }

        public string[] Lines()
        {
            return (string[])On(delegate
            {
                ListBox list = (ListBox)form.Controls["groupBox1"].Controls["logControl1"].Controls[0];
                string[] lines = new string[list.Items.Count];
                list.Items.CopyTo(lines, 0);
                return lines;
            });
        }

        /// <summary>
        /// The last balloon's title, text and icon.
        /// </summary>
        public string[] Balloon()
        {
            return (string[])On(delegate
            {
                NotifyIcon icon = (NotifyIcon)TrayIcon.GetType().GetField("notifyIcon", Private).GetValue(TrayIcon);
                return new string[] { icon.BalloonTipTitle, icon.BalloonTipText, icon.BalloonTipIcon.ToString() };
            });
        }

        public void DoubleClickTrayIcon()
        {
            On(delegate
            {
                NotifyIcon icon = (NotifyIcon)TrayIcon.GetType().GetField("notifyIcon", Private).GetValue(TrayIcon);
                return typeof(NotifyIcon).GetMethod("OnDoubleClick", Private).Invoke(icon, new object[] { EventArgs.Empty });
            });
        }

        public void Close()
        {
            On(delegate { form.Close(); return null; });
        }

        /// <summary>
        /// Clicks "write to file", then in the save dialog saves into dir under the name offered,
        /// or cancels. Returns the name offered.
        /// </summary>
        public string WriteToFile(string dir, bool save)
        {
            Form1();
            form.BeginInvoke((MethodInvoker)delegate { ((Button)form.Controls["groupBox1"].Controls["button1"]).PerformClick(); });
            Form dialog = OpenForm("DialogForm");
            return (string)On(delegate
            {
                string offered = null;
                foreach (Control c in dialog.Controls)
                {
                    if (c is ComboBox && c.Text.EndsWith(".txt"))
                    {
                        offered = c.Text;
                        c.Text = Path.Combine(dir, offered);
                    }
                }
                foreach (Control c in dialog.Controls)
                {
                    if (c is Button && c.Text == (save ? "Save" : "Cancel"))
                        ((Button)c).PerformClick();
                }
                return offered;
            }, dialog);
        }

        /// <summary>
        /// Ends the program and frees its IPC port.
        /// </summary>
        public void Exit()
        {
            On(delegate { Application.Exit(); return null; });
            Ended(10);
            foreach (IChannel channel in ChannelServices.RegisteredChannels)
                ChannelServices.UnregisterChannel(channel);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private InterfaceSelector.myNotifyIcon TrayIcon
        {
            get { return (InterfaceSelector.myNotifyIcon)form.GetType().GetField("m_notifyicon", Private).GetValue(form); }
        }

        private void Form1()
        {
            if (form == null)
                form = OpenForm("Form1");
        }

        private object On(Func<object> f)
        {
            Form1();
            return On(f, form);
        }

        private static object On(Func<object> f, Control c)
        {
            return c.Invoke(f);
        }

        private static Form OpenForm(string typeName)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end)
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f.GetType().Name == typeName)
                        return f;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(typeName + " did not open");
        }
    }
}
