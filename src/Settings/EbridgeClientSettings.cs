/*
 * Holds the single enable flag for the client process watchdog.
 */
namespace GdSystemMonitor.Service.Settings
{
    public class EbridgeClientSettings
    {
        public bool IsWatchdogEnabled { get; set; }
    }
}
