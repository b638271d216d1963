/*
 * Declares the managed side of the Audio SDK's native server library. Plain calls start and stop
 * it and push device connects, disconnects, button presses and motion into it. The SetFP_ calls
 * hand it managed delegates, which it later calls back to read or write one device's setting. Each
 * callback returns a uint status; a read also writes its result through the ref argument or the
 * StringBuilder.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AudioSDK_Server
{
    // Callbacks through which the Audio SDK reads and writes a device's settings.
    public delegate uint GetUserID(uint dwDeviceID, StringBuilder userID);
    public delegate uint SetUserID(uint dwDeviceID, string userID);
    /// <summary>
    /// A getter callback stores its value in pVal, which the native caller owns, and reports
    /// success or failure in its return value.
    /// </summary>
    public delegate uint GetMicSensitivity(uint dwDeviceID, ref uint pVal);
    public delegate uint SetMicSensitivity(uint dwDeviceID, uint newVal);
    public delegate uint GetLedControlMode(uint dwDeviceID, ref uint pVal);
    public delegate uint SetLedControlMode(uint dwDeviceID, uint newVal);
    public delegate uint GetControlLED(uint dwDeviceID, uint color, ref uint pVal);
    public delegate uint SetControlLED(uint dwDeviceID, uint color, uint newVal);
    public delegate uint GetControlFunctionLED(uint dwDeviceID, ref uint pVal);
    public delegate uint SetControlFunctionLED(uint dwDeviceID, uint newVal);

    /// <summary>
    /// The Audio SDK's server DLL: notifications about devices and the session, and registration
    /// of the device setting callbacks. Calls answer S_SUCCESS (0) or S_FAIL (1).
    /// </summary>
    public static class OlyDllWrapper
    {
        /// <summary>
        /// The library is resolved by name when the first of these methods is called; if it can't
        /// be found then, that call throws DllNotFoundException.
        /// </summary>
        private const string DLL = "OlySvd.dll";

        [DllImport(DLL)] public static extern int OlysvdInitialize();
        [DllImport(DLL)] public static extern int OlysvdTerminate();

        [DllImport(DLL)] public static extern int NotifyConnectHidDevice(uint dwDeviceID, uint dwPid, uint dwVid, uint dwTypeId);
        /// <summary>
        /// With no CharSet given, path is passed as an ANSI string.
        /// </summary>
        [DllImport(DLL)] public static extern int NotifyConnectDvrDevice(uint dwDeviceID, uint dwPid, uint dwVid, string path);
        [DllImport(DLL)] public static extern int NotifyDisconnectDevice(uint dwDeviceID);
        [DllImport(DLL)] public static extern int NotifyDisconnectSession();
        [DllImport(DLL)] public static extern int NotifyButtonEvent(uint dwDeviceID, uint dwMessage, uint dwState);
        [DllImport(DLL)] public static extern int NotifyMotionEvent(uint dwDeviceID, uint dwMotion);

        /// <summary>
        /// The native side keeps only a function pointer made from fp. The caller must keep the
        /// delegate object referenced for as long as the library may call it, or the garbage
        /// collector can free it.
        /// </summary>
        [DllImport(DLL)] public static extern int SetFP_GetUserID(GetUserID fp);
        [DllImport(DLL)] public static extern int SetFP_SetUserID(SetUserID fp);
        [DllImport(DLL)] public static extern int SetFP_GetMicSensitivity(GetMicSensitivity fp);
        [DllImport(DLL)] public static extern int SetFP_SetMicSensitivity(SetMicSensitivity fp);
        [DllImport(DLL)] public static extern int SetFP_GetLEDControlMode(GetLedControlMode fp);
        [DllImport(DLL)] public static extern int SetFP_SetLEDControlMode(SetLedControlMode fp);
        [DllImport(DLL)] public static extern int SetFP_GetControlLED(GetControlLED fp);
        [DllImport(DLL)] public static extern int SetFP_SetControlLED(SetControlLED fp);
        [DllImport(DLL)] public static extern int SetFP_GetControlFnLED(GetControlFunctionLED fp);
        [DllImport(DLL)] public static extern int SetFP_SetControlFnLED(SetControlFunctionLED fp);
    }
}
