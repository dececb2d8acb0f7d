using System;

namespace Ivy
{
    /// <summary>
    /// Unix time in seconds, the form times are stored in and exchanged with the server.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// A DateTime of unspecified kind counts as local time.
        /// </summary>
        public static long GetTimestamp(DateTime dateTime)
        {
            return (dateTime.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
        }

        public static DateTime GetDateTime(long timestamp)
        {
            return DateTime.UnixEpoch.AddSeconds(timestamp).ToLocalTime();
        }
    }
}
