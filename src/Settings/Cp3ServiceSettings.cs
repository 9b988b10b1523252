/*
 * Holds the web service watchdog's enable flag and a read-only base URL.
 */
namespace GdSystemMonitor.Service.Settings
{
    public class Cp3ServiceSettings
    {
        public bool IsWatchdogEnabled { get; set; }
        public string BaseUrl {
            get {
                return _baseUrl;
            }
        }
        private string _baseUrl = "";
    }
}
