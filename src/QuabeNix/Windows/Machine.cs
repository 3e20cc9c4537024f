using System;
using System.Net;

namespace QuabeNix.Windows
{
    public static class Machine
    {
        /// <summary>The computer's fully qualified host name, or null when the name can't be resolved.</summary>
        [CanBeNull]
        public static string DetermineHostName(Action<string> writeLog, Action<object> debug)
        {
            try
            {
                var hostName = Dns.GetHostEntry(Environment.MachineName).HostName;
                writeLog("host name: " + hostName);
                return hostName;
            }
            catch (Exception e)
            {
                debug(e);
                return null;
            }
        }
    }
}
