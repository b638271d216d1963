/*
 * Runs a normally hidden tray window that relays USB dictation devices reported by a
 * remote-session virtual channel driver to a native SDK, and serves that SDK's device-setting
 * queries. Load reads the app settings and XML config and initializes the SDK; Initialize then
 * opens a driver connection, registers the SDK callbacks and starts a communication thread. That
 * thread drains device events into SDK notifications and starts background drive searches for
 * storage devices. SDK callbacks reach devices through the per-device proxies the thread creates.
 * The device and mount maps and the quitting flag are shared under lock(this). A one-second
 * watchdog rebuilds the connection when the thread dies, and closing or logoff tears it down
 * through Shutdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using AudioSDK_Server.Util;
using Microsoft.Win32;
using AlmeLor;
using AlmeLor.Button;
using AlmeLor.Device;
using AlmeLor.ICAv3;
using AlmeLor.ICAv4;
using AlmeLor.RDPv3;
using AlmeLor.RDPv4;
using Button = AlmeLor.Button.Button;

namespace AudioSDK_Server
{
    public class MainForm : Form
    {
        private const string LOGGER = "Main";
        private const string LOGGER_THREAD = "CommThread";

        /// <summary>
        /// Used in two ways: as the millisecond sleep between event batches for drivers that need
        /// polling, and as the number of one-second attempts in a storage drive search.
        /// </summary>
        private const int POLLING_INTERVAL = 30; // ms
        /// <summary>
        /// Passed as the timeout to every ReadEventcode call, so one empty read blocks the
        /// communication thread for at most this long before it can check the quitting flag again.
        /// </summary>
        private const uint EVT_READ_TIMEOUT = 1000;

        /// <summary>
        /// Compared against the int results of the wrapper calls, and also returned as a uint from
        /// the SDK callbacks, where it converts to 0.
        /// </summary>
        private const int S_SUCCESS = 0;
        private const int S_FAIL = 1;
        /// <summary>
        /// Returned to the SDK when a device ID has no proxy, or when a device call fails with any
        /// protocol error other than NotSupported.
        /// </summary>
        private const uint E_OA_DEVICE_COMMUNICATION_ERROR = 0x800C0100;
        private const uint E_OA_UNSUPPORTED_PROPERTY = 0x800C0014;

        /// <summary>
        /// File.Exists resolves these relative names against the process working directory, and the
        /// custom file wins when both exist.
        /// </summary>
        private const string CUSTOM_CONFIG = "OAOlyComServerAppCustom.config";
        private const string DEFAULT_CONFIG = "OAOlyComServerAppDefault.config";
        private const string WINDOW_TITLE = "OAOlyComServerApp";
        /// <summary>
        /// Once logHistory holds this many lines, each new line pushes out the oldest one.
        /// </summary>
        private const int LOG_MAXLEN = 100000; // Lines

        /// <summary>
        /// firstConnectionAttempt decides whether a failed connection may end the application.
        /// connectedLastAttempt suppresses repeated connect warnings and controls whether Shutdown
        /// sends disconnect notifications.
        /// </summary>
        private bool firstConnectionAttempt = true;
        private bool connectedLastAttempt = false;

        /// <summary>
        /// Null means no remote session was found, and FindDrive then searches local drive letters.
        /// forcedMode records that the config fixed the mode, so the remote mode is not detected
        /// again.
        /// </summary>
        private RemoteMode? mode = null;
        private bool forcedMode = false;

        private bool debug = false;
        private bool manualMode = false;
        private string manualPath = null;
        private bool remapFsButtons = false;
        private bool massStorageMode = false;
        /// <summary>
        /// Set from AutomaticRetry. It keeps a failed first connection from quitting, so the
        /// watchdog goes on retrying.
        /// </summary>
        private bool keepRunning = false;
        private DeviceClass massStorageDevice = DeviceClass.DS_7000;
        private bool enableDeviceSettings = true;
        private bool pretendDeviceSettings = false;
        private readonly HashSet<uint> connectedDevices = new HashSet<uint>();
        /// <summary>
        /// Maps device ID to the proxy that SDK callbacks use. A key's presence also marks a device
        /// as connected, which is how duplicate connects are detected. It is read and changed under
        /// lock(this).
        /// </summary>
        private readonly Dictionary<uint, IDriverDeviceProxy> initializedDevices = new Dictionary<uint, IDriverDeviceProxy>();
        /// <summary>
        /// Maps device ID to the drive a detection task found and possibly remapped. Entries are
        /// written by background tasks under lock(this) and removed on disconnect or Shutdown.
        /// </summary>
        private Dictionary<uint, Mount> driveMounts = new Dictionary<uint, Mount>();
        /// <summary>
        /// Index 0 is A and index 25 is Z. MountDrive walks this array backwards, so remapping
        /// tries Z first.
        /// </summary>
        private readonly string[] drives = {
            "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M",
            "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"};
        /// <summary>
        /// Holds the formatted lines that traySaveLog_Click writes out, bounded by LOG_MAXLEN.
        /// </summary>
        private Queue<string> logHistory = new Queue<string>();

        private IDriverCommunication driverCom = null;
        private Thread mainComThread = null;
        /// <summary>
        /// quitApplication separates a real quit from a close that should only hide the window.
        /// quitting tells the communication thread to stop and keeps the watchdog from restarting
        /// it.
        /// </summary>
        private bool quitApplication = false;
        private bool quitting = false;
        private bool loaded = false;

        private IContainer components;
        private RichTextBox TextEventLog;
        private NotifyIcon trayNotifyIcon;
        private ContextMenuStrip trayIconMenu;
        private ToolStripMenuItem trayMenuShowConsole;
        private ToolStripMenuItem trayMenuQuit;
        private System.Windows.Forms.Timer watchdogTimer;
        private ToolStripMenuItem traySaveLog;

        /// <summary>
        /// Records one storage drive. OrigPath is where the drive was found, and NetDrive is the
        /// drive letter, with colon, that a UNC path was mapped to, or null when no mapping was
        /// needed.
        /// </summary>
        private class Mount
        {
            public string OrigPath { get; set; }
            public string NetDrive { get; set; }
            /// <summary>
            /// Prefers the mapped letter: NetDrive "Z:" yields "Z:\", otherwise OrigPath is
            /// returned unchanged. This path is what the SDK is told about.
            /// </summary>
            public string Path
            {
                get
                {
                    return NetDrive != null ? NetDrive + @"\" : OrigPath;
                }
            }
        }

        /// <summary>
        /// These fields hold the callback delegates for as long as the form lives, so the instances
        /// given to the SetFP_ calls stay reachable from managed code.
        /// </summary>
        private GetUserID getUserIDCallbackDeg;
        private SetUserID setUserIDCallbackDeg;
        private GetMicSensitivity getMicSensitivityCallbackDeg;
        private SetMicSensitivity setMicSensitivityCallbackDeg;
        private GetLedControlMode getLedControlModeCallbackDeg;
        private SetLedControlMode setLedControlModeCallbackDeg;
        private GetControlLED getControlLEDCallbackDeg;
        private SetControlLED setControlLEDCallbackDeg;
        private GetControlFunctionLED getControlFunctionLEDCallbackDeg;
        private SetControlFunctionLED setControlFunctionLEDCallbackDeg;

        public MainForm()
        {
            InitializeComponent();
            this.Text = WINDOW_TITLE + " (" + Application.ProductVersion + ")";

            // The helper window's FormClosed is the signal to really quit. It sets quitApplication
            // so MainForm_FormClosing does not just minimise.
            WndProcReceiver fakeWin = new WndProcReceiver();
            fakeWin.FormClosed += delegate(object sender, FormClosedEventArgs args)
            {
                quitApplication = true;
                Close();
            };
            // Unhandled exceptions are only logged. On session end the tracked sessions are torn
            // down through UserLogoff, and FormClosing unsubscribes from SessionEnded again.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionThrown;
            SystemEvents.SessionEnded += UserLogoff;
            fakeWin.Show();
            /* This is a LOT of work to provide an Application.Run context without showing a window
             * We need to manually signal when the application quits, but close events will be
             * suppressed for logoffs and restarts, unless we use a fake window to keep Windows
             * from killing our process first. */
        }

        /// <summary>
        /// Assumes the exception object is an Exception. It logs the message and stack and does not
        /// stop the process from terminating.
        /// </summary>
        private void UnhandledExceptionThrown(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error(LOGGER, "An unhandled exception was received: " + ((Exception)e.ExceptionObject).Message);
            Log.Error(LOGGER, ((Exception)e.ExceptionObject).StackTrace);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Mono raises Load again when the Debug branch below recreates the window handle.
            if (loaded)
                return;
            loaded = true;

            // Subscribing before anything else is logged routes every later Log call into the
            // window, the history queue and, once debug is set, the log file.
            Log.MessageLogged += Log_MessageLogged;
            Log.Info(LOGGER, "Starting Linux ServerVD engine...");

            /* Load configuration */
            LoadConfig();
            Log.Debug(LOGGER, "Configuration:");
            Log.Debug(LOGGER, "  Debug Mode: " + (debug ? "Yes" : "No"));
            // A forced mode from the config is kept. Otherwise the session type is detected here
            // for the log, and EstablishVirtualChannelConnection detects it again.
            if (!forcedMode)
                mode = TerminalSessionHelpers.DetermineRemoteMode();
            if (mode.HasValue)
                Log.Debug(LOGGER, string.Format("  Virtual Channel Mode: {0} (forced: {1})", mode.Value, forcedMode ? "Yes" : "No"));
            else
                Log.Debug(LOGGER, "  Virtual Channel Mode: Not detected (running locally?)");
            Log.Debug(LOGGER, "  Manual Mode: " + (manualMode ? "Yes" : "No"));
            Log.Debug(LOGGER, "  Manual Mode Path: " + (manualPath == "" ? "Autodetect" : manualPath));
            Log.Debug(LOGGER, "  Device Setting: " + (enableDeviceSettings ? "Yes" : "No") + " (pretend only: "
                + (pretendDeviceSettings ? "Yes" : "No"));

            // The designer starts the form minimized and out of the taskbar. Debug mode shows it
            // and enables the save-log tray item.
            if (debug)
            {
                /* Display window */
                WindowState = FormWindowState.Normal;
                ShowInTaskbar = true;
                traySaveLog.Visible = true;
            }

            /* Initialize Minoza Server VD */
            if (OlyDllWrapper.OlysvdInitialize() == S_SUCCESS)
                LogMessage("Minoza ServerVD interface initialized successfully", Color.Black);

            /* General Startup */
            Initialize();
        }

        /// <summary>
        /// Runs at load and on each watchdog restart. On success it registers callbacks, starts the
        /// communication thread and enables the watchdog. Otherwise it either keeps the watchdog
        /// running for a retry or closes the application.
        /// </summary>
        private void Initialize()
        {
            bool proceed = true;

            try
            {
                bool connectSuccess = EstablishVirtualChannelConnection();

                // Only a first-attempt failure without AutomaticRetry ends the program. For
                // example, with AutomaticRetry=true and no channel, proceed stays true while
                // driverCom is null, so the warnings below are logged and the watchdog keeps
                // calling Initialize every second.
                if (firstConnectionAttempt && !connectSuccess && !keepRunning)
                    proceed = false;
            }
            catch (DllNotFoundException)
            {
                Log.Error(LOGGER, "Fatal: Failed to load Citrix communication DLL");
                proceed = false;
            }
            catch (Exception ex)
            {
                Log.Error(LOGGER, "Failed establishing virtual channel:", ex);
                proceed = false;
            }

            // A thread is started only when a driver object exists, and a dead thread is what the
            // watchdog watches for.
            if (proceed && driverCom != null)
            {
                Log.Info(LOGGER, "Virtual channel established!");

                /* Register SDK callbacks */
                if (enableDeviceSettings)
                    RegisterSdkCallbacks();

                /* Start main thread */
                mainComThread = new Thread(CommunicationThread);
                mainComThread.Start();

                /* Start watchdog */
                watchdogTimer.Enabled = true;

                Log.Info(LOGGER, "ServerVD is operating normally");
            }
            else if (mode == null)
            {
                // connectedLastAttempt becomes true after the first pass that proceeds, so these
                // messages appear once rather than on every watchdog retry.
                if (!connectedLastAttempt)
                    Log.Warn(LOGGER, "ServerVD initialized correctly, but is not running in a terminal service " +
                                        "session, so no device events are being relayed.");
            }
            else if (!connectedLastAttempt)
            {
                Log.Error(LOGGER, "ServerVD could not connect to the virtual channel. Please make sure the driver " +
                                    "is installed on the Linux client and try again.");
            }

            // quitApplication must be set before Close, or MainForm_FormClosing would cancel the
            // close and only minimize the window.
            if (!proceed)
            {
                quitApplication = true;
                Close();
                return;
            }
            else
            {
                // This is also set when proceed holds but no driver was created. Shutdown then
                // still sends SDK disconnect notifications later.
                connectedLastAttempt = true;
                watchdogTimer.Enabled = true;
            }

            firstConnectionAttempt = false;
            quitting = false;
        }

        /// <summary>
        /// Each delegate is stored in a field first and then handed to the wrapper. Callbacks are
        /// registered only when DeviceSettings is enabled, and they reach devices through
        /// DevicePassthrough.
        /// </summary>
        private void RegisterSdkCallbacks()
        {
            Log.Info(LOGGER, "Registering AudioSDK callbacks");

            getUserIDCallbackDeg = GetUserIDCallback;
            setUserIDCallbackDeg = SetUserIDCallback;
            getMicSensitivityCallbackDeg = GetMicSensitivityCallback;
            setMicSensitivityCallbackDeg = SetMicSensitivityCallback;
            getLedControlModeCallbackDeg = GetLEDControlModeCallback;
            setLedControlModeCallbackDeg = SetLEDControlModeCallback;
            getControlLEDCallbackDeg = GetControlLEDCallback;
            setControlLEDCallbackDeg = SetControlLEDCallback;
            getControlFunctionLEDCallbackDeg = GetControlFnLEDCallback;
            setControlFunctionLEDCallbackDeg = SetControlFnLEDCallback;

            OlyDllWrapper.SetFP_GetUserID(getUserIDCallbackDeg);
            OlyDllWrapper.SetFP_SetUserID(setUserIDCallbackDeg);
            OlyDllWrapper.SetFP_GetMicSensitivity(getMicSensitivityCallbackDeg);
            OlyDllWrapper.SetFP_SetMicSensitivity(setMicSensitivityCallbackDeg);
            OlyDllWrapper.SetFP_GetLEDControlMode(getLedControlModeCallbackDeg);
            OlyDllWrapper.SetFP_SetLEDControlMode(setLedControlModeCallbackDeg);
            OlyDllWrapper.SetFP_GetControlLED(getControlLEDCallbackDeg);
            OlyDllWrapper.SetFP_SetControlLED(setControlLEDCallbackDeg);
            OlyDllWrapper.SetFP_GetControlFnLED(getControlFunctionLEDCallbackDeg);
            OlyDllWrapper.SetFP_SetControlFnLED(setControlFunctionLEDCallbackDeg);
        }

        /// <summary>
        /// Clears every callback pointer in the wrapper with null. Shutdown calls this under the
        /// lock before disposing the proxies, so no callback is registered while proxies are being
        /// disposed.
        /// </summary>
        private void UnregisterSdkCallbacks()
        {
            OlyDllWrapper.SetFP_GetUserID(null);
            OlyDllWrapper.SetFP_SetUserID(null);
            OlyDllWrapper.SetFP_GetMicSensitivity(null);
            OlyDllWrapper.SetFP_SetMicSensitivity(null);
            OlyDllWrapper.SetFP_GetLEDControlMode(null);
            OlyDllWrapper.SetFP_SetLEDControlMode(null);
            OlyDllWrapper.SetFP_GetControlLED(null);
            OlyDllWrapper.SetFP_SetControlLED(null);
            OlyDllWrapper.SetFP_GetControlFnLED(null);
            OlyDllWrapper.SetFP_SetControlFnLED(null);
        }

        /// <summary>
        /// Turns a device protocol error into the SDK result code: NotSupported becomes
        /// E_OA_UNSUPPORTED_PROPERTY, and every other code becomes E_OA_DEVICE_COMMUNICATION_ERROR.
        /// </summary>
        private uint MarshalException(ProtocolError pe)
        {
            if (pe.ErrorCode == ProtocolCode.NotSupported)
            {
                Log.Debug(LOGGER, " => ret E_OA_UNSUPPORTED_PROPERTY");
                return E_OA_UNSUPPORTED_PROPERTY;
            }

            Log.Debug(LOGGER, " => ret E_OA_DEVICE_COMMUNICATION_ERROR");
            return E_OA_DEVICE_COMMUNICATION_ERROR;
        }

        /// <summary>
        /// The ref parameter is the value slot passed through to the SDK's out value. WriteFn
        /// operations ignore it.
        /// </summary>
        private delegate uint ReadFn(IDriverDeviceProxy proxy, ref uint outVal);

        /// <summary>
        /// Adapts a write-only operation to the ReadFn overload by passing a local dummy value, so
        /// both paths share the same lookup, lock and error mapping.
        /// </summary>
        private uint DevicePassthrough(uint deviceId, WriteFn fn)
        {
            uint nil = 0;
            return DevicePassthrough(deviceId, ref nil, (IDriverDeviceProxy p, ref uint _dummy) => fn(p));
        }

        /// <summary>
        /// Looks up the device's proxy and runs fn on it. A missing or null proxy returns the
        /// communication error, and a ProtocolError is mapped to an SDK code. Any other exception
        /// leaves this method. In pretend mode it returns success without touching pval or the
        /// device.
        /// </summary>
        private uint DevicePassthrough(uint deviceId, ref uint pval, ReadFn fn)
        {
            if (pretendDeviceSettings)
            {
                Log.Debug(LOGGER, string.Format("Pretending to call device function on {0}", deviceId));
                return S_SUCCESS;
            }

            // Holding the lock during fn keeps the communication thread and Shutdown from removing
            // or disposing the proxy mid-call, and it also serializes all SDK calls to devices.
            lock (this)
            {
                IDriverDeviceProxy proxy;
                if (initializedDevices.TryGetValue(deviceId, out proxy))
                {
                    if (proxy != null)
                    {
                        try
                        {
                            return fn(proxy, ref pval);
                        }
                        catch (ProtocolError pe)
                        {
                            return MarshalException(pe);
                        }
                    }
                }

                Log.Debug(LOGGER, string.Format("[{0}] CB Wrapper: device ID not found", deviceId));
                return E_OA_DEVICE_COMMUNICATION_ERROR;
            }
        }

        private delegate uint WriteFn(IDriverDeviceProxy proxy);

        /// <summary>
        /// Appends the author ID to the caller's buffer, so any text already in it stays in front
        /// of the ID.
        /// </summary>
        public uint GetUserIDCallback(uint dwDeviceID, StringBuilder userID)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Getting Author ID...", dwDeviceID));
                string val = proxy.GetAuthorId();
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS ({1})", dwDeviceID, val));
                userID.Append(val);
                return S_SUCCESS;
            });
        }

        public uint SetUserIDCallback(uint dwDeviceID, string userID)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Setting Author ID (=> {1})...", dwDeviceID, userID));
                proxy.SetAuthorId(userID);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS", dwDeviceID));
                return S_SUCCESS;
            });
        }

        /// <summary>
        /// The sensitivity enum is cast to uint for the SDK, and SetMicSensitivityCallback casts
        /// the value back.
        /// </summary>
        public uint GetMicSensitivityCallback(uint dwDeviceID, ref uint pVal)
        {
            return DevicePassthrough(dwDeviceID, ref pVal, (IDriverDeviceProxy proxy, ref uint res) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Getting Mic Sens...", dwDeviceID));
                res = (uint)proxy.GetMicrophoneSensitivity();
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS ({1})", dwDeviceID, (MicSens)res));
                return S_SUCCESS;
            });
        }

        public uint SetMicSensitivityCallback(uint dwDeviceID, uint newVal)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Setting Mic Sens (=> {1})...", dwDeviceID, (MicSens)newVal));
                proxy.SetMicrophoneSensitivity((MicSens)newVal);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS", dwDeviceID));
                return S_SUCCESS;
            });
        }

        public uint GetLEDControlModeCallback(uint dwDeviceID, ref uint pVal)
        {
            return DevicePassthrough(dwDeviceID, ref pVal, (IDriverDeviceProxy proxy, ref uint res) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Getting LED Ctrl Mode...", dwDeviceID));
                res = (uint)proxy.GetLedControlMode();
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS ({1})", dwDeviceID, (LedCtrlMode)res));
                return S_SUCCESS;
            });
        }

        public uint SetLEDControlModeCallback(uint dwDeviceID, uint newVal)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Setting LED Ctrl Mode (=> {1})...",
                    dwDeviceID, (LedCtrlMode)newVal));
                proxy.SetLedControlMode((LedCtrlMode)newVal);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS", dwDeviceID));
                return S_SUCCESS;
            });
        }

        /// <summary>
        /// color selects the LED, and the LED state is returned through pVal as its numeric value.
        /// </summary>
        public uint GetControlLEDCallback(uint dwDeviceID, uint color, ref uint pVal)
        {
            return DevicePassthrough(dwDeviceID, ref pVal, (IDriverDeviceProxy proxy, ref uint res) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Getting LED ({1})...", dwDeviceID, (DrLedType)color));
                res = (uint)proxy.GetDrLedState((DrLedType)color);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS ({1}", dwDeviceID, (DrLedState)res));
                return S_SUCCESS;
            });
        }

        public uint SetControlLEDCallback(uint dwDeviceID, uint color, uint newVal)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                Log.Debug(LOGGER, string.Format(
                    "[{0}] Setting LED ({1}) => {2})...", dwDeviceID, (DrLedType)color, (DrLedState)newVal));
                proxy.SetDrLedState((DrLedType)color, (DrLedState)newVal);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS", dwDeviceID));
                return S_SUCCESS;
            });
        }

        public uint GetControlFnLEDCallback(uint dwDeviceID, ref uint pVal)
        {
            return DevicePassthrough(dwDeviceID, ref pVal, (IDriverDeviceProxy proxy, ref uint res) =>
            {
                Log.Debug(LOGGER, string.Format("[{0}] Getting Func LED...", dwDeviceID));
                RmFunctionLeds colors = proxy.GetRmFunctionLeds();
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS (f1: {1} f2: {2} f3: {3} f4: {4})",
                    dwDeviceID, colors.f1, colors.f2, colors.f3, colors.f4));
                // Packs the four LED states into bits 0 to 3. For example, f1=1, f2=0, f3=1, f4=0
                // gives 1 | 0 | 4 | 0 = 5. The casts apply before each shift.
                res = (uint)colors.f1 | (uint)colors.f2 << 1 | (uint)colors.f3 << 2 | (uint)colors.f4 << 3;
                return S_SUCCESS;
            });
        }

        public uint SetControlFnLEDCallback(uint dwDeviceID, uint newVal)
        {
            return DevicePassthrough(dwDeviceID, (proxy) =>
            {
                // Unpacks the inverse of the getter's bit layout. For example, newVal 0x0A gives
                // f1=0, f2=1, f3=0, f4=1. Bits above bit 3 are ignored.
                RmFunctionLeds colors = new RmFunctionLeds
                {
                    f1 = (RmFunctionLedState)(newVal & 0x01),
                    f2 = (RmFunctionLedState)((newVal & 0x02) >> 1),
                    f3 = (RmFunctionLedState)((newVal & 0x04) >> 2),
                    f4 = (RmFunctionLedState)((newVal & 0x08) >> 3)
                };
                Log.Debug(LOGGER, string.Format("[{0}] Setting Func LED (=> f1: {1} f2: {2} f3: {3} f4: {4})...",
                        dwDeviceID, colors.f1, colors.f2, colors.f3, colors.f4));
                proxy.SetRmFunctionLeds(colors);
                Log.Debug(LOGGER, string.Format("[{0}]  => S_SUCCESS", dwDeviceID));
                return S_SUCCESS;
            });
        }

        /// <summary>
        /// Builds an ordered list of driver types with their constructor arguments and keeps the
        /// first one that constructs. It returns false immediately when no remote mode is known and
        /// storage-only mode is off.
        /// </summary>
        private bool EstablishVirtualChannelConnection()
        {
            driverCom = null;
            Tuple<Type, string, object[]>[] provTypes;

            if (massStorageMode)
            {
                /* Mass storage mode explicitly specified */
                provTypes = new[] { Tuple.Create(typeof(MassStorageDriver), "Mass Storage",
                    new object[] { massStorageDevice }) };
            }
            else
            {
                // Detection runs again here, so a retry after the session type changed picks up
                // the new type.
                if (!forcedMode)
                    mode = TerminalSessionHelpers.DetermineRemoteMode();

                /* try all drivers */
                if (mode == RemoteMode.ICA)
                {
                    // The v4 driver is tried before v3, and the loop below stops at the first
                    // success.
                    provTypes = new[] {
                        Tuple.Create(typeof(IcaDriverCommunicationV4), "ICA v4.0", new object[]{}),
                        Tuple.Create(typeof(IcaDriverCommunicationV3), "ICA v3.0", new object[]{}),
                    };
                }
                else if (mode == RemoteMode.RDP)
                {
                    provTypes = new[] {
                        Tuple.Create(typeof(RdpDriverCommunicationV4), "RDP v4.0", new object[]{}),
                        Tuple.Create(typeof(RdpDriverCommunicationV3), "RDP v3.0", new object[]{}),
                    };
                }
                else
                {
                    return false;
                }
            }

            foreach (Tuple<Type, string, object[]> provType in provTypes)
            {
                Type type = provType.Item1;
                string modeStr = provType.Item2;
                object[] args = provType.Item3;

                Log.Debug(LOGGER, "Attempting to create " + modeStr + " connection...");
                try
                {
                    // Activator wraps constructor exceptions in TargetInvocationException, which
                    // is why the inner exception is logged. Exceptions of other types pass up to
                    // Initialize's catch.
                    driverCom = (IDriverCommunication) Activator.CreateInstance(type, args);
                    break;
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Log.Debug(LOGGER, "Error creating driver: ", e.InnerException);
                }
                catch (NotSupportedException)
                {
                    Log.Debug(LOGGER, "Client driver not supported by " + modeStr);
                }
            }

            return driverCom != null;
        }

        /// <summary>
        /// Stops the communication thread, tells the SDK that devices and the session are gone,
        /// then, under the lock, unmaps drives, clears callbacks and disposes proxies. The order
        /// keeps the thread from adding devices while they are being removed.
        /// </summary>
        private void Shutdown()
        {
            if (mainComThread != null)
            {
                // Join waits until the thread reaches its next quitting check, which happens after
                // the current event batch and any polling sleep.
                lock(this)
                    quitting = true; // Signal com thread to abort
                mainComThread.Join();
            }

            // Disconnect notifications are sent only after a pass that proceeded, so a session
            // that never connected is not reported as disconnected.
            if (connectedLastAttempt)
            {
                /* Disconnect all device bindings */
                foreach (uint dwDeviceId in initializedDevices.Keys)
                {
                    if (OlyDllWrapper.NotifyDisconnectDevice(dwDeviceId) != S_SUCCESS)
                        Log.Warn(LOGGER_THREAD, "NotifyDisconnectDevice: S_FAIL");
                }

                /* Indicate that RDP is shutting down */
                if (OlyDllWrapper.NotifyDisconnectSession() != S_SUCCESS)
                    Log.Warn(LOGGER_THREAD, "NotifyDisconnectSession: S_FAIL");
            }

            // Detection tasks and SDK callbacks take the same lock to record a mount or use a proxy.
            lock (this)
            {
                /* Unmount drives */
                foreach (KeyValuePair<uint, Mount> kv in driveMounts)
                    UnmapDevice(kv.Key);

                UnregisterSdkCallbacks();
                foreach (IDriverDeviceProxy proxy in initializedDevices.Values)
                    (proxy as IDisposable)?.Dispose();

                initializedDevices.Clear();
                driveMounts.Clear();
            }

            connectedLastAttempt = false;
        }

        /// <summary>
        /// Also runs on session end, when the form may not see a normal close. It shuts down the
        /// relay and terminates the SDK interface.
        /// </summary>
        private void UserLogoff(object sender, object args)
        {
            Shutdown();
            if (OlyDllWrapper.OlysvdTerminate() != S_SUCCESS)
                Log.Warn(LOGGER_THREAD, "OlysvdTerminate: S_FAIL");
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close is turned into hiding the window to the tray. Only a close through the
            // quit paths or a Windows shutdown continues to the teardown.
            if (!quitApplication && e.CloseReason != CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                return;
            }

            Shutdown();
            if (OlyDllWrapper.OlysvdTerminate() != S_SUCCESS)
                Log.Warn(LOGGER_THREAD, "OlysvdTerminate: S_FAIL");

            SystemEvents.SessionEnded -= UserLogoff;
        }

        /// <summary>
        /// Expects lower-cased input. "yes" and "true" give true, and anything else, including null
        /// from a missing setting, gives false.
        /// </summary>
        public Boolean ReadBool(string raw)
        {
            switch (raw)
            {
                case "yes":
                case "true":
                    return true;
                case "no":
                case "false":
                    return false;
                default:
                    return false;
            }
        }

        /* Set default values for settings, then override with config file if desired */
        private void LoadConfig()
        {
            // App settings are read first, then the XML file, when present, overrides mode, manual
            // mode, path and debug.
            string configSource = null;

            /* Application settings */
            debug = ReadBool(ConfigurationManager.AppSettings["Debug"]?.ToLower());
            // A missing DeviceSettings entry defaults to "true", so callbacks are registered
            // unless they are switched off explicitly.
            enableDeviceSettings = ReadBool(ConfigurationManager.AppSettings["DeviceSettings"]?.ToLower() ?? "true");
            pretendDeviceSettings = ReadBool(ConfigurationManager.AppSettings["PretendDeviceSettings"]?.ToLower() ?? "false");

            /* Driver settings */
            switch (ConfigurationManager.AppSettings["ForceMode"]?.ToLower())
            {
                case "ica":
                    mode = RemoteMode.ICA;
                    break;
                case "rdp":
                    mode = RemoteMode.RDP;
                    break;
                default:
                    mode = null;
                    break;
            }
            // Any value other than "ica" or "rdp" leaves the mode unforced, so it is detected at
            // runtime.
            forcedMode = mode != null;

            string overridePath = ConfigurationManager.AppSettings["OverrideDrivePath"];
            // A non-blank path turns on manual mode, and FindDrive then returns this path without
            // searching.
            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                manualMode = true;
                manualPath = overridePath;
            }

            massStorageMode = ReadBool(ConfigurationManager.AppSettings["StorageOnly"]?.ToLower());
            switch (ConfigurationManager.AppSettings["StoragePhony"]?.ToLower())
            {
                case "ds3500":
                    massStorageDevice = DeviceClass.DS_3500;
                    break;
                case "ds5500":
                    massStorageDevice = DeviceClass.DS_5500;
                    break;
                case "ds7000":
                    massStorageDevice = DeviceClass.DS_7000;
                    break;
                case "ds9000":
                    massStorageDevice = DeviceClass.DS_9000;
                    break;
                case "ds9500":
                    massStorageDevice = DeviceClass.DS_9500;
                    break;
                default:
                    massStorageDevice = DeviceClass.DS_7000;
                    break;
            }

            keepRunning = ReadBool(ConfigurationManager.AppSettings["AutomaticRetry"]?.ToLower());

            /* LFH settings */
            remapFsButtons = ReadBool(ConfigurationManager.AppSettings["RemapFsButtons"]?.ToLower());

            /***** Load config file *****/
            if (File.Exists(CUSTOM_CONFIG))
                configSource = CUSTOM_CONFIG;
            else if (File.Exists(DEFAULT_CONFIG))
                configSource = DEFAULT_CONFIG;

            // Without either file, the app-settings values stand.
            if (configSource == null)
            {
                LogMessage("No configuration file found, using default settings", Color.Black);
                return;
            }
            LogMessage("Using configuration file " + configSource, Color.Black);

            XmlDocument config = new XmlDocument();
            // A null resolver keeps the XML loader from fetching external resources that the
            // document references.
            config.XmlResolver = null;
            config.Load(configSource);

            // Other text leaves the mode from app settings in place, and forcedMode is recomputed
            // from the result.
            switch (config.GetElementsByTagName("mode")[0].InnerText)
            {
                case "ica":
                    mode = RemoteMode.ICA;
                    break;
                case "rdp":
                    mode = RemoteMode.RDP;
                    break;
            }
            forcedMode = mode != null;

            // Only the literal "true" or "false" changes manualMode. The path element is then
            // applied only if manual mode is on at that point.
            switch (config.GetElementsByTagName("manual")[0].InnerText)
            {
                case "true":
                    manualMode = true;
                    break;
                case "false":
                    manualMode = false;
                    break;
            }

            string path = config.GetElementsByTagName("path")[0].InnerText;
            if (manualMode)
                manualPath = path;
            // The returns only end the method early. Any other text keeps the debug value from app
            // settings.
            switch (config.GetElementsByTagName("debug")[0].InnerText)
            {
                case "true":
                    debug = true;
                    return;
                case "false":
                    debug = false;
                    return;
            }
        }

        /// <summary>
        /// Runs on its own thread until quitting is set, an exception occurs or the aliveness check
        /// fails. Every exit is only logged, and the watchdog then sees a dead thread and
        /// reconnects.
        /// </summary>
        private void CommunicationThread()
        {

            try
            {
                /* Determine the remote connection type from the driver */
                RemoteMode? driverMode = driverCom.Mode;
                // The driver's own report of the session type overrides detection, which affects
                // how FindDrive searches for storage drives.
                if (driverMode != null)
                    mode = driverCom.Mode;

                /* Log driver info */
                Log.Info(LOGGER, string.Format("Channel established. Client Version: {0}.{1}.",
                    driverCom.ClientMajorVersion, driverCom.ClientMinorVersion));
                Log.Debug(LOGGER, "Driver requires polling: " + (driverCom.RequiresPolling ? "Yes" : "No"));

                /* Initial device query */
                try
                {
                    List<DeviceData> devList = driverCom.GetConnectedDevices();
                    if (devList != null)
                    {
                        Log.Info(LOGGER, string.Format("Found {0} devices:", devList.Count));
                        // ConnectDevice expects the lock to be held, as in HandleDeviceEvent.
                        lock (this)
                        {
                            foreach (DeviceData dev in devList)
                            {
                                Log.Info(LOGGER, string.Format("[{0}] {1} ({2:x4}:{3:x4})", dev.ID,
                                    dev.DisplayString(), dev.UsbVid, dev.UsbPid));
                                ConnectDevice(dev);
                            }
                        }
                    }
                }
                catch (NotSupportedException)
                {
                    Log.Debug(LOGGER, "Driver does not support preemptive device listing");
                }

                /* Begin polling for events */
                do
                {
                    // quitting is read under the same lock Shutdown uses to set it.
                    lock (this)
                    {
                        if (quitting) return;
                    }

                    DeviceEvent evt;
                    // This drains every event the driver reports as queued before sleeping or
                    // checking aliveness. A failed read or a None event ends the batch.
                    do
                    {
                        // A failed read or a None event ends the batch. Otherwise the batch goes
                        // on while the event says more events are queued.
                        if (!driverCom.ReadEventcode(out evt, EVT_READ_TIMEOUT) ||
                            evt.type == DeviceEventType.None)
                            break;

                        if (!HandleDeviceEvent(evt))
                            Log.Debug(LOGGER_THREAD, "Received invalid device event");

                    } while (evt.queuedEvents > 0);

                    // Drivers that deliver events on their own are read again immediately, and
                    // polling drivers wait POLLING_INTERVAL milliseconds between batches.
                    if (driverCom.RequiresPolling)
                        Thread.Sleep(POLLING_INTERVAL);
                } while (driverCom.CheckAlive());

                // The thrown exception sends a failed aliveness check into the same logging path
                // as other failures.
                throw new Exception("Virtual Channel aliveness check failed");
            }
            catch (Exception e)
            {
                Log.Debug(LOGGER_THREAD, "Failing with exception:", e);
            }
        }

        /// <summary>
        /// A drive counts as taken if its found path or its mapped path matches. For example, a UNC
        /// share mapped to "Z:" blocks the local candidate "Z:\" as well.
        /// </summary>
        private bool DriveMounted(string drv)
        {
            // Detection tasks run this while another may record its mount.
            lock (this)
                foreach (KeyValuePair<uint, Mount> kv in driveMounts)
                {
                    if (kv.Value.OrigPath == drv || kv.Value.Path == drv)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Returns the first candidate that is not already mounted and contains a DSS_FLDA folder,
        /// or null. The search depends on mode: session share paths for RDP, \\Client\X$ shares for
        /// ICA, and local drive letters otherwise.
        /// </summary>
        private string FindDrive()
        {
            /* Manual mode - just return the user-specified path */
            if (!string.IsNullOrEmpty(manualPath))
                return manualPath;

            if (mode == RemoteMode.RDP)
            {
                try
                {
                    // Exceptions from the share helper end the RDP search, and the method then
                    // returns null.
                    using (TsShareHelper tsHelper = new TsShareHelper())
                    {
                        foreach (string cur in tsHelper.GetUncPaths())
                        {
                            Log.Debug(LOGGER_THREAD, "Trying " + cur + "...");
                            if (!DriveMounted(cur) && Directory.Exists(Path.Combine(cur, "DSS_FLDA")))
                                return cur;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(LOGGER_THREAD, "FindDrive failed", e);
                }
            }
            else if (mode == RemoteMode.ICA)
            {
                foreach (string cur in drives)
                {
                    // Path.Combine(@"\\Client\", "C$") gives @"\\Client\C$", the client drive
                    // share tried for each letter A to Z.
                    string drivePath = Path.Combine(@"\\Client\", cur + "$");
                    if (!DriveMounted(drivePath) && Directory.Exists(Path.Combine(drivePath, "DSS_FLDA")))
                        return drivePath;
                }
            }
            else
            {
                // With no remote mode, plain drive roots such as "C:\" are checked.
                foreach (string cur in drives)
                {
                    string drivePath = cur + @":\";
                    if (!DriveMounted(drivePath) && Directory.Exists(Path.Combine(drivePath, "dss_flda")))
                        return drivePath;
                }
            }

            return null;
        }

        /// <summary>
        /// A local path is returned as a Mount without a mapping. A UNC path is mapped to the
        /// highest free letter, and null is returned when no letter from Z down to A can be mapped.
        /// </summary>
        private Mount MountDrive(string drive)
        {
            Mount driveObj = new Mount { OrigPath = drive };

            Log.Debug(LOGGER_THREAD, "Found drive at " + drive);
            if (drive.StartsWith(@"\\"))
            {
                Log.Debug(LOGGER_THREAD, " => Drive is UNC path, attempting to remap...");

                /* SDK scans backwards from Z: to find mounted DSS */
                for (int i = drives.Length - 1; i >= 0; --i)
                {
                    string destDrive = drives[i];
                    Log.Debug(LOGGER_THREAD, " => Trying " + destDrive + @":\...");

                    using (TsShareHelper tsHelper = new TsShareHelper())
                    {
                        // A return value of 0 means success. The first letter that maps ends the
                        // loop, so NetDrive is set at most once.
                        int ret = tsHelper.MapUncPath(drive, destDrive);
                        if (ret == 0)
                        {
                            driveObj.NetDrive = destDrive + ":";
                            break;
                        }
                        Log.Debug(LOGGER_THREAD, string.Format(
                            " => Could not map to {0}:\\: error {1}!", destDrive, ret));
                    }
                }

                if (driveObj.NetDrive == null)
                {
                    Log.Error(LOGGER_THREAD, "Failed to map DVR mass storage");
                    return null;
                }

                Log.Debug(LOGGER_THREAD, "Device mapped successfully");
            }

            return driveObj;
        }

        /// <summary>
        /// Callers hold lock(this). The device is registered with the SDK, its proxy is stored, and
        /// for storage-capable classes a background drive search is started.
        /// </summary>
        private void ConnectDevice(DeviceData dev)
        {
            Log.Debug(LOGGER_THREAD, string.Format("Connecting {0} (USB: {1:x4}:{2:x4}, ID: {3})",
                dev.DisplayString(), dev.UsbVid, dev.UsbPid, dev.ID));

            // A repeated connect, including one triggered by a button event, is ignored, so the
            // SDK is told of each ID only once.
            if (initializedDevices.ContainsKey(dev.ID))
            {
                Log.Debug(LOGGER_THREAD, "Ignoring duplicate device connection");
                return;
            }

            if (OlyDllWrapper.NotifyConnectHidDevice(dev.ID, dev.UsbPid, dev.UsbVid,
                DeviceClassHelper.GetDeviceTypeId(dev.DeviceClass)) != S_SUCCESS)
                Log.Warn(LOGGER_THREAD, "NotifyConnectHidDevice: S_FAIL");

            // The proxy is stored even when the SDK notification failed, so callbacks can still
            // reach the device.
            initializedDevices.Add(dev.ID, driverCom.CreateDeviceProxy((int)dev.ID));

            // If the device has internal storage, do ODMS stuff
            if (DeviceClassHelper.GetDeviceTypeId(dev.DeviceClass) == 3 || dev.DeviceClass == DeviceClass.RM_4015P)
            {
                // The task runs without the caller's lock and takes it only to record the mount,
                // so the communication thread is not blocked during the search.
                Log.Debug(LOGGER_THREAD, "Starting detection thread...");
                Task.Run(() =>
                {
                    // Tries FindDrive up to POLLING_INTERVAL (30) times, sleeping one second after
                    // each miss, which gives the search about 30 seconds.
                    string drv = null;
                    /* Search 30 seconds */
                    for (int i = 0; i < POLLING_INTERVAL; ++i)
                    {
                        drv = FindDrive();
                        if (drv != null)
                            break;
                        Thread.Sleep(1000);
                    }

                    if (drv != null)
                    {
                        Mount driveObj = MountDrive(drv);

                        if (driveObj == null)
                        {
                            Log.Error(LOGGER_THREAD, "Failed to mount " + drv + " for ODMS");
                            return;
                        }

                        // The mount is recorded before the SDK is notified, so a later search
                        // skips this drive, and Shutdown or a disconnect unmaps it even if the
                        // notification fails.
                        lock (this)
                            driveMounts[dev.ID] = driveObj;
                        if (OlyDllWrapper.NotifyConnectDvrDevice(dev.ID, dev.UsbPid, dev.UsbVid, driveObj.Path) != S_SUCCESS)
                        {
                            Log.Warn(LOGGER_THREAD, "NotifyConnectDvrDevice: S_FAIL");
                            return;
                        }
                    }
                    else
                    {
                        Log.Debug(LOGGER_THREAD, "Did not find a drive within 30 seconds");
                    }
                });
            }
        }

        /* De-init a device */
        private void UnmapDevice(uint deviceId)
        {
            // Only drives that were remapped to a letter are unmapped. The caller removes the map
            // entry, and a local path needs no undo.
            Mount driveObj;
            if (driveMounts.TryGetValue(deviceId, out driveObj))
            {
                if (driveObj.NetDrive != null)
                {
                    Log.Debug(LOGGER_THREAD, "Unmapping network drive " + driveObj.Path + " (" + driveObj.OrigPath + ")");
                    using (TsShareHelper tsHelper = new TsShareHelper())
                    {
                        tsHelper.UnmapPath(driveObj.NetDrive, true);
                    }
                }
            }
        }

        /* Handle a device fully disconnecting */
        private void DisconnectDevice(DeviceData device)
        {
            /* Device disconnected - notify subsystem and remove from list */
            Log.Debug(LOGGER_THREAD, string.Format("Device disconnected: {0} (ID: {1})", device.DisplayString(), device.ID));
            // The SDK is notified first. Then the proxy is disposed and removed, and any mapped
            // drive is released. An unknown ID passes through these steps without effect.
            if (OlyDllWrapper.NotifyDisconnectDevice(device.ID) != S_SUCCESS)
                Log.Warn(LOGGER_THREAD, "NotifyDisconnectDevice: S_FAIL");

            if (initializedDevices.TryGetValue(device.ID, out IDriverDeviceProxy proxy))
                (proxy as IDisposable)?.Dispose();
            initializedDevices.Remove(device.ID);
            UnmapDevice(device.ID);
            driveMounts.Remove(device.ID);
        }

        /* Button press/release */
        private void FireButton(DeviceData device, Button b, bool pressed)
        {
            // When remapping is on, the table below, which is built on every call, rewrites
            // foot-switch buttons for RS_28 and RS_31. For example, RS_31 FsRew becomes FsListen,
            // and a press of it then sends a Play press and release.
            if (remapFsButtons)
            {
                // Use identical mappings that Net Messenger has
                Dictionary<DeviceClass, Dictionary<Button, Button?>> btnMappings =
                    new Dictionary<DeviceClass, Dictionary<Button, Button?>>
                    {
                        /* RS28QD: FS_REW -> PLAYBACK_REW (etc.) */
                        {
                            DeviceClass.RS_28, new Dictionary<Button, Button?>
                            {
                                {
                                    Button.FsRew, Button.Rew
                                },
                                {
                                    Button.FsFf, Button.Ff
                                },
                                {
                                    Button.FsListen, Button.FsListen
                                }
                            }
                        },
                        /* RS31QN: FS_FF -> PLAYBACK_REW (etc.) */
                        {
                            DeviceClass.RS_31, new Dictionary<Button, Button?>
                            {
                                {
                                    Button.FsFf, Button.Rew
                                },
                                {
                                    Button.FsTop, Button.Ff
                                },
                                {
                                    Button.FsRew, Button.FsListen
                                },
                                {
                                    Button.FsListen, Button.Index
                                }
                            }
                        }
                    };


                Dictionary<Button, Button?> deviceMappings;
                Button? remappedButton;
                if (btnMappings.TryGetValue(device.DeviceClass, out deviceMappings) &&
                    deviceMappings.TryGetValue(b, out remappedButton))
                {
                    // A mapping entry of null would drop the event. Buttons without an entry, and
                    // devices of other classes, pass through unchanged.
                    if (!remappedButton.HasValue)
                        return; // Button disabled
                    b = remappedButton.Value;
                }

                /* Special case: use Play to emulate Listen */
                switch (b)
                {
                    // FsListen is emulated with complete taps: a press sends Play pressed then
                    // released, and a release sends Stop pressed then released.
                    case Button.FsListen:
                        if (pressed)
                        {
                            FireButtonReal(device, Button.Play, true);
                            FireButtonReal(device, Button.Play, false);
                        }
                        else
                        {
                            FireButtonReal(device, Button.Stop, true);
                            FireButtonReal(device, Button.Stop, false);
                        }
                        break;
                    default:
                        FireButtonReal(device, b, pressed);
                        break;
                }                
            }
            else
            {
                FireButtonReal(device, b, pressed);
            }
        }

        private void FireButtonReal(DeviceData device, Button b, bool pressed)
        {
            uint wndMsgCode = ButtonHelper.GetWindowMessageCode(b);
            int ret;

            // The SDK is sent 1 for a push and 2 for a release, together with the window message
            // code for the button. A non-zero result is only logged.
            if (!pressed)
            {
                ret = OlyDllWrapper.NotifyButtonEvent(device.ID, wndMsgCode, 2);
                Log.Debug(LOGGER_THREAD, string.Format("[{0}] {1}: Release button {2} (WND {3}) = {4}",
                    device.ID, device.DisplayString(), b, wndMsgCode, ret));
            }
            else
            {
                ret = OlyDllWrapper.NotifyButtonEvent(device.ID, wndMsgCode, 1);
                Log.Debug(LOGGER_THREAD, string.Format("[{0}] {1}: Push button {2} (WND {3}) = {4}",
                    device.ID, device.DisplayString(), b, wndMsgCode, ret));
            }

            if (ret != S_SUCCESS) Log.Warn(LOGGER_THREAD, "NotifyButtonEvent: S_FAIL");
        }

        private bool HandleDeviceEvent(DeviceEvent eventDescr)
        {
            // The device descriptor is rebuilt from each event, and the USB vendor and product
            // values are truncated to 16 bits.
            DeviceData device = new DeviceData
            {
                ID = eventDescr.deviceId,
                DeviceClass = eventDescr.deviceClass,
                UsbPid = (ushort)eventDescr.usbProduct,
                UsbVid = (ushort)eventDescr.usbVendor
            };

            if (eventDescr.type == DeviceEventType.ButtonEvent)
            {
                /* Device state update */
                lock (this)
                {
                    // A button event from an unknown device connects it instead, and that event's
                    // button is not fired.
                    if (!initializedDevices.ContainsKey(eventDescr.deviceId))
                    {
                        ConnectDevice(device);
                    }
                    else
                    {
                        // Buttons are fired on a pool thread, outside the lock and off the
                        // communication thread, so SDK notification calls do not delay event
                        // reading.
                        Task.Run(() =>
                        {
                            FireButton(device, eventDescr.buttonEventCode.Value, eventDescr.buttonEventValue == 1);
                        });
                    }
                }
            }
            else if (eventDescr.type == DeviceEventType.Connect ||
                eventDescr.type == DeviceEventType.Disconnect)
            {
                /* Device state update */
                lock (this)
                {
                    // Connect and disconnect run under the lock because callbacks and Shutdown use
                    // the same maps.
                    if (eventDescr.type == DeviceEventType.Connect)
                    {
                        ConnectDevice(device);
                    }
                    else /* Disconnect */
                    {
                        DisconnectDevice(device);
                    }
                }
            }
            else if (eventDescr.type == DeviceEventType.Motion)
            {
                /* Motion event - specific to gyro signals */
                Log.Debug(LOGGER_THREAD, string.Format("[{0}] {1}: Motion = {2}",
                    device.ID, device.DisplayString(), eventDescr.motionType));

                // Motion types other than PickUp and DropDown are logged but not sent to the SDK.
                switch (eventDescr.motionType)
                {
                    case MotionType.PickUp:
                        // PickUp is sent as 2 and DropDown as 1.
                        OlyDllWrapper.NotifyMotionEvent(device.ID, 2);
                        break;
                    case MotionType.DropDown:
                        OlyDllWrapper.NotifyMotionEvent(device.ID, 1);
                        break;
                }
            }

            return true;
        }

        /* Debug logging stuff */
        private string DefaultLogFileName()
        {
            // Uses local time without separators inside the time part, since colons cannot appear
            // in Windows file names.
            return DateTime.Now.ToString("yyyy-MM-ddTHHmmss") + "-OAOlyComServerApp.log";
        }

        private void SaveLogFile(string filename)
        {
            using (StreamWriter w = new StreamWriter(filename))
            {
                // Buffered writing with one flush at the end writes up to LOG_MAXLEN lines in one
                // pass.
                w.AutoFlush = false;
                foreach (string line in logHistory)
                {
                    w.WriteLine(line);
                }
                w.Flush();
            }
        }

        private StreamWriter logStream = null;

        /// <summary>
        /// Info messages flagged Success are shown in green, and all other Info messages in black.
        /// </summary>
        private Color ColorFromLogLevel(Log.Type level, Log.Meta meta)
        {
            switch (level)
            {
                case Log.Type.Debug: return Color.Gray;
                case Log.Type.Info:
                    return meta.HasFlag(Log.Meta.Success) ? Color.Green : Color.Black;
                case Log.Type.Warning: return Color.Orange;
                case Log.Type.Error: return Color.Red;
                default: return Color.Black;
            }
        }

        private void Log_MessageLogged(Log.Type messageType, string component, string message, Log.Meta metaInfo)
        {
            // In debug mode the log file is created under the roaming application data folder on
            // the first message, with AutoFlush so each line is on disk right away.
            if (debug)
            {
                if (logStream == null)
                {
                    string logsDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Minoza", "ServerVD");
                    if (!Directory.Exists(logsDir))
                        Directory.CreateDirectory(logsDir);

                    logStream = new StreamWriter(Path.Combine(logsDir, DefaultLogFileName()));
                    logStream.AutoFlush = true;
                }

                logStream.WriteLine(string.Format("{0}: [{1}] {2}",
                    DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), messageType, message));
            }

            // Outside debug mode only levels that compare above zero reach the window, while every
            // message still goes to the console and the history.
            if (debug || messageType > 0)
                LogMessage(message, ColorFromLogLevel(messageType, metaInfo));

            string line = string.Format("{0}: [{1}] {2}: {3}", DateTime.Now, component, messageType, message);
            Console.WriteLine(line);

            // Keeps the queue bounded. At LOG_MAXLEN the oldest line is dropped before the new one
            // is added.
            if (logHistory.Count == LOG_MAXLEN)
                logHistory.Dequeue();
            logHistory.Enqueue(line);
        }

        private void LogMessage(string message, Color c)
        {
            // Calls from other threads are posted to the UI thread, where the same method runs
            // again and then refreshes the control.
            if (TextEventLog.InvokeRequired)
            {
                TextEventLog.BeginInvoke((Action)delegate()
                {
                    LogMessage(message, c);
                    /* Force a screen update */
                    TextEventLog.Refresh();
                });
                return;
            }

            // The timestamp uses a 24-hour clock followed by an AM/PM marker, for example
            // "14:05:09 PM - ".
            string timestamp = DateTime.Now.ToString("HH:mm:ss tt") + " - ";
            TextEventLog.SelectionStart = TextEventLog.Text.Length;
            TextEventLog.SelectionColor = c;
            // The first line is scrolled to before its line break is added. Later lines are
            // appended with their break and then scrolled to.
            if (TextEventLog.Lines.Length == 0)
            {
                TextEventLog.AppendText(timestamp + message);
                TextEventLog.ScrollToCaret();
                TextEventLog.AppendText(Environment.NewLine);
            }
            else
            {
                TextEventLog.AppendText(timestamp + message + Environment.NewLine);
                TextEventLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Undoes the minimize and taskbar hiding that a user close applies.
        /// </summary>
        private void trayMenuShowConsole_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Setting quitApplication makes the following close run the full teardown instead of
        /// hiding the window.
        /// </summary>
        private void trayMenuQuit_Click(object sender, EventArgs e)
        {
            quitApplication = true;
            Close();
        }

        /// <summary>
        /// Offers a time-stamped default name and writes the in-memory history to the chosen file.
        /// </summary>
        private void traySaveLog_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog {
                Filter = "Log files (*.log)|*.log",
                FileName = DefaultLogFileName()
            };
            if (dlg.ShowDialog() == DialogResult.OK)
                SaveLogFile(dlg.FileName);
        }

        /// <summary>
        /// Ticks every second on the UI thread. When the communication thread is missing or dead
        /// and no shutdown is in progress, it tears down any previous connection and runs
        /// Initialize again.
        /// </summary>
        private void watchdogTimer_Tick(object sender, EventArgs e)
        {
            if (mainComThread == null || !mainComThread.IsAlive)
            {
                // Shutdown sets quitting, and Initialize clears it at the end, so a restart that
                // is still underway is not started twice.
                if (!quitting)
                {
                    /* Attempt reconnect */
                    if (driverCom != null)
                    {
                        Log.Warn("Watchdog", "Virtual channel communication has failed, attempting to restart.");
                        Shutdown();
                    }
                    Initialize();
                }
            }
        }

        /// <summary>
        /// Releases the designer components container, which owns the tray icon, its menu and the
        /// watchdog timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form starts minimized and out of the taskbar, with the save-log item hidden and the
        /// watchdog at a one-second interval. Load and Initialize change these later, and the
        /// constructor replaces the title set here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.TextEventLog = new System.Windows.Forms.RichTextBox();
            this.trayNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayIconMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.trayMenuShowConsole = new System.Windows.Forms.ToolStripMenuItem();
            this.traySaveLog = new System.Windows.Forms.ToolStripMenuItem();
            this.trayMenuQuit = new System.Windows.Forms.ToolStripMenuItem();
            this.watchdogTimer = new System.Windows.Forms.Timer(this.components);
            this.trayIconMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // TextEventLog
            // 
            this.TextEventLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TextEventLog.Location = new System.Drawing.Point(13, 13);
            this.TextEventLog.Name = "TextEventLog";
            this.TextEventLog.Size = new System.Drawing.Size(732, 310);
            this.TextEventLog.TabIndex = 0;
            this.TextEventLog.Text = "";
            // 
            // trayNotifyIcon
            // 
            this.trayNotifyIcon.ContextMenuStrip = this.trayIconMenu;
            this.trayNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("trayNotifyIcon.Icon")));
            this.trayNotifyIcon.Text = "Minoza Server VD";
            this.trayNotifyIcon.Visible = true;
            // 
            // trayIconMenu
            // 
            this.trayIconMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.trayMenuShowConsole,
            this.traySaveLog,
            this.trayMenuQuit});
            this.trayIconMenu.Name = "trayIconMenu";
            this.trayIconMenu.Size = new System.Drawing.Size(156, 92);
            // 
            // trayMenuShowConsole
            // 
            this.trayMenuShowConsole.Name = "trayMenuShowConsole";
            this.trayMenuShowConsole.Size = new System.Drawing.Size(155, 22);
            this.trayMenuShowConsole.Text = "&Show Console";
            this.trayMenuShowConsole.Click += new System.EventHandler(this.trayMenuShowConsole_Click);
            // 
            // traySaveLog
            // 
            this.traySaveLog.Name = "traySaveLog";
            this.traySaveLog.Size = new System.Drawing.Size(155, 22);
            this.traySaveLog.Text = "Save debug log";
            this.traySaveLog.Visible = false;
            this.traySaveLog.Click += new System.EventHandler(this.traySaveLog_Click);
            // 
            // trayMenuQuit
            // 
            this.trayMenuQuit.Name = "trayMenuQuit";
            this.trayMenuQuit.Size = new System.Drawing.Size(155, 22);
            this.trayMenuQuit.Text = "&Quit";
            this.trayMenuQuit.Click += new System.EventHandler(this.trayMenuQuit_Click);
            // 
            // watchdogTimer
            // 
            this.watchdogTimer.Interval = 1000;
            this.watchdogTimer.Tick += new System.EventHandler(this.watchdogTimer_Tick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(757, 335);
            this.Controls.Add(this.TextEventLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.Text = "OALSXVD";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.trayIconMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
