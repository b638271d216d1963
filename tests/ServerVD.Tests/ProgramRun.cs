/*
 * Runs the server program inside an application domain of its own and reaches it across the domain
 * boundary. ProgramRun prepares a temporary working folder, environment variables and an
 * app.config built from a settings string, then executes the program's entry point on a thread.
 * ProgramDomain is created inside that domain before the program starts, so it can collect every
 * log line and drive MainForm by reflection on the UI thread. Client and RawClient export their
 * listening port in SERVERVD_CLIENT_PORT, and the tests create them before their ProgramRun. Most
 * checks poll with WaitFor, because the program reacts asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AudioSDK_Server;
using AudioSDK_Server.Util;

namespace ServerVD.Tests
{
    /// <summary>
    /// Lives in the program's application domain: collects its log and reaches into its MainForm.
    /// </summary>
    public class ProgramDomain : MarshalByRefObject
    {
        /// <summary>
        /// The program's threads append to this list while the test thread reads it through
        /// remoting, so both sides take the lock.
        /// </summary>
        private readonly List<string> log = new List<string>();

        public ProgramDomain()
        {
            // Subscribing in the constructor captures startup lines, because this object exists
            // before the program thread starts. Only the type and the message are kept.
            AudioSDK_Server.Util.Log.MessageLogged += (type, component, message, meta) =>
            {
                lock (log)
                    log.Add(type + ": " + message);
            };
        }

        public string[] Lines()
        {
            lock (log)
                return log.ToArray();
        }

        private MainForm form;

        // Kept once found: Mono drops a form from OpenForms when it recreates its handle.
        private MainForm Form
        {
            get
            {
                // Waits up to 15 s for the form to appear and returns null if none does.
                if (form == null && ProgramRun.WaitFor(() => Application.OpenForms.OfType<MainForm>().Any()))
                    form = Application.OpenForms.OfType<MainForm>().First();
                return form;
            }
        }

        /// <summary>Calls a MainForm method on its UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            var form = Form;
            // NonPublic is included so that private handlers such as trayMenuQuit_Click and
            // SaveLogFile can be called.
            var info = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Invoke runs the call on the form's UI thread and blocks until it returns. The result
            // then crosses back into the test's domain.
            return form.Invoke((Func<object>) (() => info.Invoke(form, args)));
        }

        /// <summary>
        /// Calls an SDK callback on this thread, as the SDK does; returns its code and arguments.
        /// </summary>
        public object[] Callback(string method, params object[] args)
        {
            // Reflection writes out-parameter results back into args, which is why returning args
            // afterwards exposes the values a Get callback produced.
            var code = typeof(MainForm).GetMethod(method).Invoke(Form, args);
            return new[] {code}.Concat(args).ToArray();
        }

        public object Field(string name)
        {
            var form = Form;
            // Only private instance fields are found.
            var info = typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return form.Invoke((Func<object>) (() => info.GetValue(form)));
        }

        /// <summary>
        /// Returns null when the field itself is null.
        /// </summary>
        public string FieldType(string name) => Field(name)?.GetType().Name;

        /// <summary>
        /// The window title comes first, then the event log text, both read on the UI thread.
        /// </summary>
        public string WindowText() => (string) Call("get_Text") + "\n" + ((RichTextBox) Field("TextEventLog")).Text;

        public void Log(string message) => AudioSDK_Server.Util.Log.Info("Test", message);
        public void LogDebug(string message) => AudioSDK_Server.Util.Log.Debug("Test", message);
        /// <summary>
        /// Does the same as choosing Quit in the tray menu.
        /// </summary>
        public void Quit() => Call("trayMenuQuit_Click", null, EventArgs.Empty);
    }

    /// <summary>
    /// The client driver stand-in, listening on a free port that SERVERVD_CLIENT_PORT names.
    /// </summary>
    public sealed class Client : IDisposable
    {
        public readonly ClientDriver.ClientDriver Driver;
        private readonly StringWriter output = new StringWriter();

        public Client(string version, params string[] devices)
        {
            // The driver writes through a synchronized wrapper around output.
            Driver = new ClientDriver.ClientDriver(Version.Parse(version), devices.Select(ClientDriver.Device.Parse))
            {
                Output = TextWriter.Synchronized(output)
            };
            // Port 0 lets the system pick a free port, and Driver.Port reports the chosen one
            // afterwards.
            Driver.Start(0);
            // The variable is process-wide, so the most recently created Client or RawClient wins.
            Environment.SetEnvironmentVariable("SERVERVD_CLIENT_PORT", Driver.Port.ToString());
        }

        public string Output
        {
            get
            {
                // Reads under a lock on the same writer the driver was given, so a read does not
                // interleave with a write through it.
                lock (Driver.Output)
                    return output.ToString();
            }
        }

        /// <summary>
        /// Throws if no device has that id.
        /// </summary>
        public ClientDriver.Device Device(int id) => Driver.Devices.First(d => d.Id == id);

        public void Dispose() => Driver.Stop();
    }

    /// <summary>
    /// A client of one channel, written by the test itself, for replies the stand-in never sends.
    /// </summary>
    public sealed class RawClient : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <param name="serve">Talks to the channel once it connected and named itself.</param>
        public RawClient(Action<Socket> serve)
        {
            listener.Start();
            Environment.SetEnvironmentVariable("SERVERVD_CLIENT_PORT", ((IPEndPoint) listener.LocalEndpoint).Port.ToString());
            new Thread(() =>
            {
                // Only one connection is accepted. The 4-byte length and the message it announces
                // are read and discarded before serve takes over.
                var socket = listener.AcceptSocket();
                socket.Receive(new byte[BitConverter.ToInt32(Read(socket, 4), 0)]);
                serve(socket);
            }) {IsBackground = true}.Start();
        }

        /// <summary>
        /// Each frame is a 4-byte length in machine byte order followed by the data, the same
        /// layout the constructor reads.
        /// </summary>
        public static void Send(Socket socket, byte[] data) => socket.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());

        private static byte[] Read(Socket socket, int count)
        {
            var data = new byte[count];
            socket.Receive(data);
            return data;
        }

        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// Runs the program through its own entry point in an application domain of its own, with its
    /// own App.config settings, working folder (for the XML config file) and SDK stand-in log.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// This folder is also the new domain's base folder and the place where the program's
        /// executable is expected.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(ProgramRun).Assembly.Location);

        /// <summary>
        /// The folder name is unique per run, so logs and configs from separate runs stay apart.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "servervd-" + Guid.NewGuid().ToString("N"));
        public readonly ProgramDomain Program;
        private readonly AppDomain domain;
        private readonly Thread thread;

        /// <param name="settings">appSettings as "Key=value;Key=value".</param>
        public ProgramRun(string settings = "", string xmlConfig = null, string session = null)
        {
            Directory.CreateDirectory(Work);
            // The current directory and the variables below are process-wide, so each ProgramRun
            // replaces what the previous one set. The relative XML config file lands in Work.
            Environment.CurrentDirectory = Work;
            if (xmlConfig != null)
                File.WriteAllText("OAOlyComServerAppCustom.config", xmlConfig);
            Environment.SetEnvironmentVariable("SERVERVD_SDK_LOG", Path.Combine(Work, "sdk.log"));
            // A null session deletes the variable, so tests without a session run without it.
            Environment.SetEnvironmentVariable("SERVERVD_SESSION_PROTOCOL", session);
            // Files the program keeps under this folder land in Work, where AppSettingsAreRead
            // looks for its log.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Work);
            var config = Path.Combine(Work, "app.config");
            // For example, "Debug=yes;ForceMode=RDP" becomes two add elements. Empty entries are
            // skipped, so an empty string gives empty appSettings. An entry without "=" throws at
            // kv[1], and values are neither escaped nor allowed to contain "=".
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings>" + string.Concat(
                settings.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('='))
                    .Select(kv => $"<add key=\"{kv[0]}\" value=\"{kv[1]}\"/>")) + "</appSettings></configuration>");

            domain = AppDomain.CreateDomain("program", null, new AppDomainSetup {ApplicationBase = Bin, ConfigurationFile = config});
            // Created before the program thread starts, so its log handler is in place for the
            // first line. The test holds a proxy to it.
            Program = (ProgramDomain) domain.CreateInstanceAndUnwrap(typeof(ProgramDomain).Assembly.FullName, typeof(ProgramDomain).FullName);
            // ExecuteAssembly blocks until the program's Main returns, so the thread ends exactly
            // when the program exits. Exited relies on this.
            thread = new Thread(() => domain.ExecuteAssembly(Path.Combine(Bin, "OAOlyComServerApp.exe")));
            thread.Start();
        }

        /// <summary>
        /// The SDK log reads as empty until the program has created its file.
        /// </summary>
        public string Sdk => File.Exists(Path.Combine(Work, "sdk.log")) ? File.ReadAllText(Path.Combine(Work, "sdk.log")) : "";
        public string Log => string.Join("\n", Program.Lines());

        public bool Exited(int milliseconds = 15000) => thread.Join(milliseconds);

        /// <summary>Waits up to 15 s for the condition.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            // The condition is checked before the first sleep, so a true condition returns at
            // once. Otherwise it is checked at 0, 100 and so on up to 15000 ms, at most 151 times.
            for (var waited = 0; !condition(); waited += 100)
            {
                if (waited >= milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public bool Logged(string text) => WaitFor(() => Log.Contains(text));
        public bool SdkSaid(string text) => WaitFor(() => Sdk.Contains(text));

        public void Dispose()
        {
            // Quit is sent only while the program still runs, and the wait for it to exit is
            // capped at 15 s.
            if (thread.IsAlive)
            {
                try
                {
                    Program.Quit();
                }
                catch (Exception)
                {
                    // the program quit on its own meanwhile
                }
                thread.Join(15000);
            }
            try
            {
                // An unload failure is ignored so that disposal does not fail the test.
                AppDomain.Unload(domain);
            }
            catch (CannotUnloadAppDomainException)
            {
            }
        }
    }
}
