/*
 * Builds a modal dialog entirely in code. The constructor stacks the wrapped message over a
 * right-aligned row of Chinese-labelled buttons picked by the MessageBoxButton value, and each
 * button sets DialogResult when clicked. Show returns ShowDialog's result.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPFMusicDownload
{
    /// <summary>
    /// A small modal message window.
    /// </summary>
    public class UMessageBox : Window
    {
        private UMessageBox(string text, string caption, MessageBoxButton button, Window owner)
        {
            Title = caption;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            // With no owner it centres on the screen instead.
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Owner = owner;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // YesNo kinds get 是 and 否, others 确定; 取消 is then added for OKCancel and YesNoCancel,
            // so YesNoCancel shows three buttons, with 否 and 取消 both false.
            if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel)
            {
                buttons.Children.Add(MakeButton("是", true));
                buttons.Children.Add(MakeButton("否", false));
            }
            else
            {
                buttons.Children.Add(MakeButton("确定", true));
            }
            if (button == MessageBoxButton.OKCancel || button == MessageBoxButton.YesNoCancel)
                buttons.Children.Add(MakeButton("取消", false));
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = text, MaxWidth = 360, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
            panel.Children.Add(buttons);
            Content = panel;
        }

        private Button MakeButton(string text, bool result)
        {
            Button b = new Button { Content = text, MinWidth = 70, Margin = new Thickness(5, 0, 0, 0) };
            // Setting DialogResult closes a window shown with ShowDialog and becomes its return
            // value.
            b.Click += (s, e) => DialogResult = result;
            return b;
        }

        public static bool? Show(string text, string caption)
        {
            return Show(text, caption, MessageBoxButton.OK, null);
        }

        /// <summary>
        /// True for OK or Yes, false for Cancel or No.
        /// </summary>
        public static bool? Show(string text, string caption, MessageBoxButton button, Window owner)
        {
            // Closing from the title bar leaves DialogResult unset, and ShowDialog then returns
            // false.
            return new UMessageBox(text, caption, button, owner).ShowDialog();
        }
    }
}
