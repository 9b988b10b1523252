/*
 * Exposes a Settings object alongside a LoadSettings method.
 */
namespace GdSystemMonitor.Service.Settings;

public interface ISettingsService
{
    public Settings Settings { get; }
    void LoadSettings();
}
