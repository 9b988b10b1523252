/*
 * Declares checks and control of Windows services by name; every call takes a log prefix, and all
 * except restart return a bool.
 */
namespace GdSystemMonitor.Service.Helpers;

public interface IWindowsServiceHelper
{
    bool IsRunning(string serviceName, string logPrefix);
    bool StartService(string serviceName, string logPrefix);
    bool StopService(string serviceName, string logPrefix);
    void RestartService(string serviceName, string logPrefix);
}
