/*
 * Declares checks, stops and starts of Windows processes by name or executable path, including a
 * start as the logged-in user.
 */
namespace GdSystemMonitor.Service.Helpers;

public interface IWindowsProcessHelper
{
    bool IsRunning(string processName, string logPrefix);
    bool Stop(string processName, string logPrefix);
    bool Start(string exePath, string logPrefix);
    bool StartAsLoggedInUser(string exePath, string logPrefix);
}
