/*
 * Every message goes through one private Write, which raises MessageLogged; with no subscribers
 * the message is simply dropped. The Exception overloads first fold the exception's type name and
 * message into the text.
 */
using System;

namespace AudioSDK_Server.Util
{
    /// <summary>
    /// The program's log: every message goes to the subscribers of MessageLogged.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Debug is the zero value; MainForm shows only the levels above it unless Debug is on.
        /// </summary>
        public enum Type
        {
            Debug,
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Flags, so values may be combined; Write passes only None, so these methods never set
        /// Success.
        /// </summary>
        [Flags]
        public enum Meta
        {
            None = 0,
            Success = 1
        }

        public delegate void MessageLoggedHandler(Type messageType, string component, string message, Meta metaInfo);

        public static event MessageLoggedHandler MessageLogged;

        public static void Debug(string component, string message) => Write(Type.Debug, component, message);
        public static void Info(string component, string message) => Write(Type.Info, component, message);
        public static void Warn(string component, string message) => Write(Type.Warning, component, message);
        public static void Error(string component, string message) => Write(Type.Error, component, message);

        public static void Debug(string component, string message, Exception exception) =>
            Write(Type.Debug, component, WithException(message, exception));

        public static void Error(string component, string message, Exception exception) =>
            Write(Type.Error, component, WithException(message, exception));

        private static string WithException(string message, Exception exception)
        {
            // Only the exception's type name and message are kept, not its stack or inner
            // exception: "Open failed" with an IOException "Disk full" becomes "Open failed
            // IOException: Disk full".
            return exception == null ? message : message + " " + exception.GetType().Name + ": " + exception.Message;
        }

        private static void Write(Type type, string component, string message)
        {
            // Subscribers run synchronously on the logging thread, and an exception thrown by one
            // reaches the caller of Debug, Info, Warn or Error.
            MessageLogged?.Invoke(type, component, message, Meta.None);
        }
    }
}
