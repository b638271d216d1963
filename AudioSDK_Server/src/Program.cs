using System;
using System.Windows.Forms;

namespace AudioSDK_Server
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (ObjectDisposedException)
            {
                // Mono's message loop touches the form after it closed itself while loading,
                // as it does when it quits without a session.
            }
        }
    }
}
