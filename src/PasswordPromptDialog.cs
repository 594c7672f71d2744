/*
 * Modal password prompt built entirely in code, with a message, a PasswordBox and OK and Cancel
 * buttons stacked in one panel. The caller shows it with ShowDialog and reads Password afterwards.
 * OK yields true, and both Cancel and closing through the title bar yield false.
 */
using System.Windows;
using System.Windows.Controls;

namespace VpnApp;

public class PasswordPromptDialog : Window
{
    private readonly PasswordBox _passwordInput;

    /// <summary>
    /// Read live from the box, so it can still be read after the window has closed.
    /// </summary>
    public string Password => _passwordInput.Password;

    public PasswordPromptDialog(string message)
    {
        Title = "CyreTor";
        Width = 360;
        Height = 180;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x1a, 0x1a, 0x24));

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = System.Windows.Media.Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        _passwordInput = new PasswordBox { Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 16) };
        stack.Children.Add(_passwordInput);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var okButton = new Button { Content = "OK", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        // Setting DialogResult is only valid on a window opened with ShowDialog; on a modeless
        // window it throws.
        okButton.Click += (_, _) => { DialogResult = true; Close(); };
        var cancelButton = new Button { Content = "Отмена", Padding = new Thickness(16, 6, 16, 6) };
        cancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        stack.Children.Add(buttons);

        Content = stack;
    }
}
