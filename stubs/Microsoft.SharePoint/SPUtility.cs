// Stand-in for SharePoint: the utilities that the web part calls.
using System;
using System.IO;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public enum IconSize { Size16, Size32 }

    public static class SPUtility
    {
        /// <summary>The icon file name for a file's extension: "ic" + extension, "icgen" when it has none.</summary>
        public static string MapToIcon(SPWeb web, string fileName, string progId, IconSize size)
        {
            string ext = Path.GetExtension(fileName ?? "").TrimStart('.').ToLowerInvariant();
            return (ext == "" ? "icgen" : "ic" + ext) + (size == IconSize.Size32 ? "32" : "") + ".gif";
        }

        public static DateTime GetServerNow(SPWeb web)
        {
            return DateTime.Now;
        }

        /// <summary>The span from one time to a later one as text, such as "3 days ago".</summary>
        public static string TimeDeltaAsString(DateTime from, DateTime to)
        {
            TimeSpan span = to - from;
            if (span.TotalMinutes < 1) return "A few seconds ago";
            if (span.TotalHours < 1) return Ago((int)span.TotalMinutes, "minute");
            if (span.TotalDays < 1) return Ago((int)span.TotalHours, "hour");
            return Ago((int)span.TotalDays, "day");
        }

        private static string Ago(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? "" : "s") + " ago";
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string value)
        {
            return HttpUtility.HtmlEncode(value);
        }
    }
}
