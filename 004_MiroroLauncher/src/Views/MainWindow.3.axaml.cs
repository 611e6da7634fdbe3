using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Data;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Closed += (_, _) => NotificationSysteme.Retirer();

        // If DataContext isn't a MainWindowViewModel, the cast throws and the click is ignored.
        VoirNews.Click += (_, _) => { try { ((MainWindowViewModel)DataContext!).Sheets.OpenNews(); } catch { } };
        VoirPatch.Click += (_, _) => { try { ((MainWindowViewModel)DataContext!).Sheets.OpenPatch(); } catch { } };
        VoirPatchMobile.Click += (_, _) => { try { ((MainWindowViewModel)DataContext!).Sheets.OpenPatch(); } catch { } };
        LogoBlock.PointerPressed += (_, _) => { try { ((MainWindowViewModel)DataContext!).OpenDiscordLink(); } catch { } };

        // Ouvrir Compte depuis la popup tap (cache + focus champ)
        OpenAccountSheetRequested += target =>
        {
            try { ((MainWindowViewModel)DataContext!).Sheets.OpenAccount(); } catch { }
            // Background priority lets the account sheet open first; a box that isn't found is
            // skipped.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Only "password", in any case, picks the password box; any other value picks the
                // username box.
                var boxName = target.Equals("password", StringComparison.OrdinalIgnoreCase)
                    ? "AccountPasswordTextBox"
                    : "AccountUsernameTextBox";

                this.FindControl<TextBox>(boxName)?.Focus();
            }, Avalonia.Threading.DispatcherPriority.Background);
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        try { NotifOverlay.DataContext = null; } catch { }
        base.OnClosed(e);
    }

    public event Action<string>? OpenAccountSheetRequested;
}
