/*
 * Writes each trace message as one entry in the Windows Application event log under the source
 * "LorlaRel", prefixed with the method name when one is given.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace LorlaRel.Common
{
    public static class Diagnostics
    {
        public static void Trace(string method, string message)
        {
            Trace(method + ": " + message);
        }

        public static void Trace(string message)
        {
            eventLog.WriteEntry(message);
        }

        static EventLog eventLog = new EventLog("Application", ".", "LorlaRel");
    }
}
