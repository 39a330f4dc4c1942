/*
 * Builds a fixed-size WPF window that shows the current licence status and this machine's hardware
 * summary, with buttons to copy that summary and to import a .lic file. The constructor is
 * private, so windows are opened through OpenLicenseWindow, which can limit itself to one opening
 * by using a static flag. Button actions are wrapped by AddButton, which puts any exception
 * message into the status text instead of letting it leave the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace App.Activation
{
    internal sealed class LicenseWindow : Window
    {
        /// <summary>
        /// Shared by all calls. Only calls with onlyOnce true check or set it, so calls with
        /// onlyOnce false always open a window.
        /// </summary>
        private static bool alreadyOpened;
        internal static void OpenLicenseWindow(Window owner, bool onlyOnce)
        {
            if (onlyOnce && alreadyOpened)
                return;
            // The flag is set before Show, so it stays true even if building or showing the window
            // throws.
            if (onlyOnce)
                alreadyOpened = true;
            new LicenseWindow(owner).Show();
        }
        private readonly TextBlock statusText;
        private LicenseWindow(Window owner)
        {
            Title = "ASPSessions · Lizenz";
            Width = 660;
            Height = 420;
            ResizeMode = ResizeMode.NoResize;
            // With a null owner the window centres on the screen and Owner is left unset.
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            if (owner != null)
                Owner = owner;
            var root = new StackPanel { Margin = new Thickness(22) };
            Content = root;
            root.Children.Add(new TextBlock { Text = "ASPSessions aktivieren", FontSize = 23, FontWeight = FontWeights.Bold });
            // Kept as a field so that the import handler and AddButton's catch block can overwrite
            // the status text later.
            statusText = new TextBlock { Text = LicenseManager.StatusMessage, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 14) };
            root.Children.Add(statusText);
            root.Children.Add(new TextBlock { Text = "Sende diese Geraete-ID und Hardwarebindung an den Hersteller:", Margin = new Thickness(0, 0, 0, 8) });
            var deviceIdBox = new TextBox { Text = LicenseService.GetHardwareSummary(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 115, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(deviceIdBox);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 10) };
            root.Children.Add(buttons);
            AddButton(buttons, "Geraete-ID kopieren", () => Clipboard.SetText(deviceIdBox.Text));
            AddButton(buttons, "Lizenz importieren", delegate
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "ASPSessions-Lizenz (*.lic)|*.lic", CheckFileExists = true };
                // ShowDialog returns bool?, so cancelling (false) or a null result leaves the
                // status text unchanged.
                if (dialog.ShowDialog(this) != true)
                    return;
                LicenseResult result = LicenseManager.ImportLicense(dialog.FileName);
                statusText.Text = result.Message;
                if (result.IsValid)
                    statusText.Text += "\nBitte Indikator im Chart neu laden (F5), damit auch die Historie berechnet wird.";
            });
            root.Children.Add(new TextBlock { Text = "Beta: zeitlich begrenzt. Lifetime: ohne Ablaufdatum. Beide Lizenzen sind an diesen Rechner gebunden.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray });
        }
        /// <summary>
        /// Wraps each action in try/catch so an exception message replaces the status text.
        /// </summary>
        private void AddButton(Panel panel, string caption, Action action)
        {
            var button = new Button { Content = caption, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 10, 0) };
            button.Click += delegate
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    statusText.Text = ex.Message;
                }
            };
            panel.Children.Add(button);
        }
    }
}
