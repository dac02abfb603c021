using System.Diagnostics;

namespace Launcher
{
    /// <summary>
    /// Each write returns silently if the target log does not exist, so logging is skipped on
    /// machines where the service has not registered it.
    /// </summary>
    class DebugLog
    {
        /// <summary>
        /// A new EventLog is created and disposed on every call. WriteEntry can still throw if the
        /// source is registered to another log.
        /// </summary>
        public static void WriteDbgLog2Outlog(string log)
        {

            if (!EventLog.Exists("OutLog"))
            {
                return;
            }
            using (var outlog = new EventLog())
            {
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";
                outlog.WriteEntry(log);
            }
        }

        public static void WriteDbgLog2Inlog(string log)
        {

            if (!EventLog.Exists("PowerBiosServerLog"))
            {
                return;
            }
            using (var inlog = new EventLog())
            {
                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
                inlog.WriteEntry(log);
            }
        }
    }
}
