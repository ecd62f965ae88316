/*
 * Shows a standard MessageBox while a 1×1 transparent, borderless window at the screen origin is
 * open, and closes that window afterwards. The public overloads differ only in which
 * MessageBox.Show overload they wrap and return its result.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Lorsalia.Utilities.Generic
{
    public static class WpfUtilities
    {
        public static MessageBoxResult MessageBoxForSplashScreen(string messageBoxText)
        {
            return WithSplashScreenWorkaround(() => MessageBox.Show(messageBoxText));
        }

        public static MessageBoxResult MessageBoxForSplashScreen(string messageBoxText, string caption)
        {
            return WithSplashScreenWorkaround(() => MessageBox.Show(messageBoxText, caption));
        }

        public static MessageBoxResult MessageBoxForSplashScreen(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return WithSplashScreenWorkaround(() => MessageBox.Show(messageBoxText, caption, button, icon));
        }

        /// <summary>
        /// The helper window stays out of the taskbar and is closed in finally, so it never
        /// outlives the box, even when Show throws.
        /// </summary>
        private static MessageBoxResult WithSplashScreenWorkaround(Func<MessageBoxResult> action)
        {
            Window transparentHelperWindow = new Window()
            {
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                Top = 0,
                Left = 0,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false
            };

            try
            {
                transparentHelperWindow.Show();
                return action();
            }
            finally
            {
                transparentHelperWindow.Close();
            }
        }
    }
}
