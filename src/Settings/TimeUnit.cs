/*
 * Units for time values, from Seconds to Days; Seconds is the default value.
 */
namespace GdSystemMonitor.Service.Settings;

public enum TimeUnit
{
    Seconds,
    Minutes,
    Hours,
    Days
}
