/*
 * Formatting helpers for Unix-millisecond timestamps, byte counts and elapsed time.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace OvpnKlient
{
    static class Util
    {
        /// <summary>
        /// Current UTC time in Unix milliseconds, the unit used by Date and the info cache.
        /// </summary>
        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        public static string Bytes(long b)
        {
            if (b < 1024) return b + " B";
            double v = b / 1024d; string[] u = { "KB", "MB", "GB", "TB" }; int i = 0;
            // Units step by 1024, stopping at TB. For example, 1536000 gives 1500 KB, then 1.46 MB
            // with two decimals.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(v >= 100 ? "0" : v >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture) + " " + u[i];
        }

        public static string Dur(TimeSpan t)
        {
            // Hours are not wrapped at 24, so 26 h 5 min 7 s gives "26:05:07".
            return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        public static string Date(long ms)
        {
            // Zero or a negative value means no timestamp and shows a dash.
            if (ms <= 0) return "—";
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
    }
}
