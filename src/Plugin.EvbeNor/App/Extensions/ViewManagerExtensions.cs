/*
 * Asks for the B_ADM permission while the plugin window is minimized, so that the popup can be
 * seen. It returns true when the popup yields a result, and the finally block maximizes the window
 * again even if the check throws.
 */
using Resto.Front.Api.UI;
using System.Windows;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ViewManagerExtensions
    {
        public static bool ShowCheckPermissionPopup(this IViewManager viewManager, Window view)
        {
            try
            {
                view.Dispatcher.Invoke(() => { view.WindowState = WindowState.Minimized; });
                return viewManager.ShowCheckPermissionPopup("B_ADM", true) != null;
            }
            finally
            {
                view.Dispatcher.Invoke(() => { view.WindowState = WindowState.Maximized; });
            }
        }
    }
}
