// Stand-in of GallaTor's small extensions: a date format and a Serilog filter.
using Serilog;
using Serilog.Configuration;
using Serilog.Filters;
using System;

namespace GallaTor.Extensions
{
    public static class DateTimeOffsetExtensions
    {
        /// <summary>
        /// Formats the date with the current culture.
        /// </summary>
        public static string ToCustomString(this DateTimeOffset value, string format) => value.ToString(format);
    }
}

namespace GallaTor.Logging.Serilog
{
    public static class LoggerFilterConfigurationExtensions
    {
        /// <summary>
        /// Drops the events whose source context is the full name of <typeparamref name="T"/>.
        /// </summary>
        public static LoggerConfiguration ExcludeLoggerOfType<T>(this LoggerFilterConfiguration filter) =>
            filter.ByExcluding(Matching.FromSource<T>());
    }
}
