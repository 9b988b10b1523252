/*
 * Formats a UTC timestamp as local time with four fractional-second digits for log messages, or
 * returns 'never' for null.
 */
namespace GdSystemMonitor.Service.Utilities
{
    public static class DateTimeExtensions
    {
        public static string ToLocalFormattedString(this DateTime? utcDateTime)
        {
            if (utcDateTime == null) return "never";
            var dateTime = utcDateTime.Value;
            dateTime = dateTime.ToLocalTime();
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.ffff");
        }
    }
}
