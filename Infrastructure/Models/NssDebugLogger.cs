using System;
using System.Diagnostics;

namespace Infrastructure.Models
{
    public static class NssDebugLogger
    {
        /// <summary>
        /// One log entry for a caught exception: its type, message and stack trace.
        /// </summary>
        public static string ExceptionMessageFormatter(Exception ex)
        {
            return $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}";
        }

        /// <summary>
        /// Fits HidDeviceAccess.LogDelegate; the message goes to the trace listeners.
        /// </summary>
        public static void AlexaLog(string Message)
        {
            Trace.WriteLine(Message, "NssAlexaStateHandler");
        }
    }
}
