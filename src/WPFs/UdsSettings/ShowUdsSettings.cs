/*
 * Opens the settings window as a topmost modal dialog on the plugin UI thread, and blocks the
 * caller until it closes.
 */
using System.Windows;

namespace LormeDor.Plugin.Front.UDS.WPFs.UdsSettings
{
    public class ShowUdsSettings
    {
        public static void ShowPopup((Resto.Front.Api.UI.IViewManager, Resto.Front.Api.IReceiptPrinter) obj, bool updateSettings)
        {
            UiDispatcher.DispatcherCallback(() => new UdsSettingsWpf(obj, updateSettings) { AllowsTransparency = true, Owner = null, Topmost = true }.ShowDialog());
        }
    }
}
