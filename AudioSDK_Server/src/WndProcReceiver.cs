using System.Windows.Forms;

namespace AudioSDK_Server
{
    /// <summary>
    /// The hidden helper window MainForm shows so that the program has a window that the session
    /// closes at logoff or restart. It never becomes visible; its closing quits the program.
    /// </summary>
    public class WndProcReceiver : Form
    {
        public WndProcReceiver()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Text = "OAOlyComServerApp helper";
        }

        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
                CreateHandle();
            base.SetVisibleCore(false);
        }
    }
}
