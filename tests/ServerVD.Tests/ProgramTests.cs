/*
 * Starts the program through ProgramRun with different settings, mostly without any client or
 * session, so it reaches its no-session state. The tests check startup messages, the two settings
 * sources, log display and colours, the saved log, window hiding and shutdown. AutomaticRetry=true
 * keeps the program alive after the no-session warning, which most tests need so they can call
 * into MainForm before disposing.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AudioSDK_Server.Util;
using Xunit;

namespace ServerVD.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Waiting for this text marks the point where startup has finished logging.
        /// </summary>
        const string NoSession = "not running in a terminal service session";

        [Fact]
        public void WithoutASessionItWarnsAndQuitsUnlessAutomaticRetry()
        {
            // Without AutomaticRetry the program exits on its own, yet still terminates the SDK.
            using (var run = new ProgramRun())
            {
                Assert.True(run.Exited());
                Assert.Contains(NoSession, run.Log);
                Assert.Contains("OlysvdTerminate = S_SUCCESS", run.Sdk);
            }
            using (var run = new ProgramRun("AutomaticRetry=true"))
            {
                Assert.True(run.Logged(NoSession));
                // With retry it is still running after 3 s.
                Assert.False(run.Exited(3000));
            }
        }

        [Fact]
        public void AppSettingsAreRead()
        {
            // With RDP forced and no channel available, the "could not connect" line shows that
            // startup is done before the other lines are checked.
            using (var run = new ProgramRun("Debug=yes;ForceMode=RDP;OverrideDrivePath=/recorder;PretendDeviceSettings=true;AutomaticRetry=true"))
            {
                Assert.True(run.Logged("could not connect to the virtual channel"));
                Assert.Contains("Debug Mode: Yes", run.Log);
                Assert.Contains("Virtual Channel Mode: RDP (forced: Yes)", run.Log);
                Assert.Contains("Manual Mode: Yes", run.Log);
                Assert.Contains("pretend only: Yes", run.Log);
                Assert.Equal("/recorder", run.Program.Call("FindDrive"));
                Assert.Equal(FormWindowState.Normal, run.Program.Call("get_WindowState"));
                // Exactly one log file is created, under Work, because ProgramRun points
                // XDG_CONFIG_HOME there.
                Assert.Single(Directory.GetFiles(Path.Combine(run.Work, "Minoza", "ServerVD"), "*-OAOlyComServerApp.log"));
            }
        }

        [Fact]
        public void XmlConfigFileSetsModeManualPathAndDebug()
        {
            // ProgramRun writes this XML to the working folder as OAOlyComServerAppCustom.config.
            const string xml = "<config><mode>ica</mode><manual>true</manual><path>/rec</path><debug>true</debug></config>";
            using (var run = new ProgramRun("AutomaticRetry=true", xml))
            {
                Assert.True(run.Logged("could not connect to the virtual channel"));
                // The config file's name appears in the window itself, not only in the log.
                Assert.Contains("Using configuration file OAOlyComServerAppCustom.config", run.Program.WindowText());
                Assert.Contains("Virtual Channel Mode: ICA (forced: Yes)", run.Log);
                Assert.Contains("Debug Mode: Yes", run.Log);
                Assert.Equal("/rec", run.Program.Call("FindDrive"));
            }
        }

        [Fact]
        public void LogLevelsPickTheColourAndOnlyDebugModeShowsDebugLines()
        {
            using (var run = new ProgramRun("AutomaticRetry=true"))
            {
                Assert.True(run.Logged(NoSession));
                // Both lines enter through the program's own log. With Debug unset, only the info
                // line reaches the window.
                run.Program.LogDebug("a debug line");
                run.Program.Log("an info line");
                var text = run.Program.WindowText();
                Assert.Contains("an info line", text);
                Assert.DoesNotContain("a debug line", text);
                Assert.Equal(Color.Orange, run.Program.Call("ColorFromLogLevel", Log.Type.Warning, Log.Meta.None));
                Assert.Equal(Color.Green, run.Program.Call("ColorFromLogLevel", Log.Type.Info, Log.Meta.Success));
                Assert.Equal(Color.Gray, run.Program.Call("ColorFromLogLevel", Log.Type.Debug, Log.Meta.None));
            }
        }

        [Fact]
        public void SaveDebugLogWritesTheHistory()
        {
            using (var run = new ProgramRun("Debug=true;AutomaticRetry=true"))
            {
                Assert.True(run.Logged(NoSession));
                var file = Path.Combine(run.Work, "saved.log");
                // The saved file contains lines logged before the call, in the "[component] Type:
                // message" form.
                run.Program.Call("SaveLogFile", file);
                var saved = File.ReadAllText(file);
                Assert.Contains("[Main] Info: Starting Linux ServerVD engine...", saved);
                Assert.Contains("[Main] Warning: ServerVD initialized correctly, but is " + NoSession, saved);
            }
        }

        [Fact]
        public void QuitTellsTheSdkAndTerminatesIt()
        {
            using (var run = new ProgramRun("AutomaticRetry=true"))
            {
                Assert.True(run.Logged(NoSession));
                // Quitting notifies the SDK of the session's end and then terminates it.
                run.Program.Quit();
                Assert.True(run.Exited());
                Assert.Contains("NotifyDisconnectSession = S_SUCCESS", run.Sdk);
                Assert.Contains("OlysvdTerminate = S_SUCCESS", run.Sdk);
            }
        }

        [Fact]
        public void ClosingTheWindowOnlyHidesIt()
        {
            using (var run = new ProgramRun("Debug=true;AutomaticRetry=true"))
            {
                Assert.True(run.Logged(NoSession));
                Assert.Equal(true, run.Program.Call("get_ShowInTaskbar"));
                // Close is called on the UI thread, just as a user closing the window would
                // trigger it.
                run.Program.Call("Close");
                // Without a window manager X keeps the window state Normal; the taskbar flag tells.
                Assert.Equal(false, run.Program.Call("get_ShowInTaskbar"));
                Assert.Equal(false, run.Program.Call("get_IsDisposed"));
                // The program keeps running after the close.
                Assert.False(run.Exited(1000));
                // The tray menu's show command brings the window back into the taskbar.
                run.Program.Call("trayMenuShowConsole_Click", null, System.EventArgs.Empty);
                Assert.Equal(true, run.Program.Call("get_ShowInTaskbar"));
            }
        }
    }
}
