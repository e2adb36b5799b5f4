using System.Windows;
using System.Windows.Controls;

namespace RPCViewerDnDUtility.CommonClasses
{
    /// <summary>
    /// The message boxes of a transfer. type 1 is an error with OK; 3 and 4 are a Yes/No
    /// question. Each gives true for Yes or OK. owner may be null: the drag-and-drop modes have no
    /// window to own the box, so it then shows on top of the desktop.
    /// </summary>
    public static class CommonUtilityFunctions
    {
        public static bool ShowMsgBox(Window owner, string message, int type, string caption)
        {
            MessageBoxButton buttons = type == 1 ? MessageBoxButton.OK : MessageBoxButton.YesNo;
            MessageBoxImage image = type == 1 ? MessageBoxImage.Error : MessageBoxImage.Question;
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, message, caption, buttons, image)
                : MessageBox.Show(message, caption, buttons, image, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
            return result == MessageBoxResult.Yes || result == MessageBoxResult.OK;
        }

        /// <summary>
        /// The Yes/No question with a check box to give the same answer for the remaining files:
        /// ticked with Yes it sets rememberOverwrite, ticked with No rememberSkip.
        /// </summary>
        public static bool ShowMsgBoxWithRemAll(Window owner, string message, ref bool rememberOverwrite, ref bool rememberSkip, int type, string caption)
        {
            Window dialog = new Window
            {
                Title = caption,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                Topmost = true
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            CheckBox remember = new CheckBox { Content = "Do this for all remaining files", Margin = new Thickness(0, 16, 0, 16) };
            panel.Children.Add(remember);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button yes = new Button { Content = "Yes", Width = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            yes.Click += delegate { dialog.DialogResult = true; };
            Button no = new Button { Content = "No", Width = 80, IsCancel = true };
            buttons.Children.Add(yes);
            buttons.Children.Add(no);
            panel.Children.Add(buttons);
            dialog.Content = panel;

            bool answer = dialog.ShowDialog() == true;
            if (remember.IsChecked == true)
            {
                if (answer)
                {
                    rememberOverwrite = true;
                }
                else
                {
                    rememberSkip = true;
                }
            }
            return answer;
        }
    }
}
