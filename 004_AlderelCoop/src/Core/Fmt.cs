/*
 * Formats byte counts and time spans as short text by picking the largest fitting unit.
 */
using System;

namespace AlderelCoop.Core
{
    public static class Fmt
    {
        static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Bytes(double n)
        {
            int u = 0;
            // Divides by 1024 until below 1024 or at TB: 1536 becomes "1.5 KB", 500 stays "500 B".
            while (Math.Abs(n) >= 1024 && u < Units.Length - 1) { n /= 1024; u++; }
            return u == 0 ? n.ToString("0") + " B" : n.ToString("0.0") + " " + Units[u];
        }

        public static string Duration(TimeSpan t)
        {
            if (t.TotalHours >= 1) return (int)t.TotalHours + " h " + t.Minutes + " min";
            if (t.TotalMinutes >= 1) return (int)t.TotalMinutes + " min " + t.Seconds + " s";
            // Negative spans fall through to here and show as "0 s".
            return Math.Max(0, (int)t.TotalSeconds) + " s";
        }
    }
}
