using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

/// <summary>Outgoing mail setup: the account to send from, its app password and the SMTP server.
/// Closes with DialogResult true once saved.</summary>
public sealed class EmailSettingsWindow : Window
{
    readonly Store _store;
    readonly TextBox _from = new(), _name = new(), _host = new(), _port = new();
    readonly PasswordBox _pw = new();
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public EmailSettingsWindow(Store store)
    {
        _store = store;
        Title = "Email setup";
        Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cfg = EmailService.LoadCfg(store);
        _from.Text = cfg.From; _name.Text = cfg.DisplayName; _host.Text = cfg.Host; _port.Text = cfg.Port.ToString();
        if (EmailService.GetAppPassword(store) is { } pw) _pw.Password = pw;

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "ZalveMex sends through your own account. For Gmail, make an app password (Google Account → Security → App passwords) and paste it here.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Foreground = Brushes.DimGray,
        });
        void Row(string label, Control box)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2), FontWeight = FontWeights.SemiBold });
            box.Padding = new Thickness(4);
            panel.Children.Add(box);
        }
        Row("Your email address", _from);
        Row("Your name (shown to recipients)", _name);
        Row("App password", _pw);
        Row("SMTP server", _host);
        Row("Port", _port);
        panel.Children.Add(_status);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var save = new Button { Content = "Save", IsDefault = true, Padding = new Thickness(18, 5, 18, 5), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 5, 14, 5) };
        save.Click += (_, _) => Save();
        buttons.Children.Add(save); buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
    }

    void Save()
    {
        var from = _from.Text.Trim();
        if (!from.Contains('@')) { Say("Enter the full email address you send from."); return; }
        if (_pw.Password.Trim().Length == 0) { Say("Paste the app password for that account."); return; }
        int port = int.TryParse(_port.Text, out var p) && p > 0 ? p : 587;
        var host = _host.Text.Trim().Length > 0 ? _host.Text.Trim() : "smtp.gmail.com";
        EmailService.SaveCfg(_store, EmailService.LoadCfg(_store) with { From = from, DisplayName = _name.Text.Trim(), Host = host, Port = port });
        EmailService.SetAppPassword(_store, _pw.Password.Trim());
        DialogResult = true;
        Close();
    }

    void Say(string msg) { _status.Text = msg; _status.Foreground = Brushes.IndianRed; }
}
