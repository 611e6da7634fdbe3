using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Raw;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Animation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.Controls.Primitives;
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    private readonly TrayIcon? _trayIcon;
    private NativeMenuItem? _trayOpenItem;
    private NativeMenuItem? _trayQuitItem;
    private Button? _loginButton;
    private Button? _createAccountButton;
    private Button? _forgotPasswordButton;
    private MainWindowViewModel? _wiredViewModel;

    // Etat de fermeture : la fermeture est annulee puis relancee une fois
    // l'arret du ViewModel termine.
    private bool _shutdownInProgress;
    private bool _shutdownCompleted;

    // Tray surface its one-time message only when the window is minimized/hidden,
    // so the user has context: the launcher is still running and can be reopened
    // from the tray icon.
    private bool _trayNotificationShown;

    // ANIMATIONS — mise au repos. Nous les coupons des que la fenetre est
    // inactive depuis ~30 s, ou reduite, jusqu'a la prochaine interaction.
    // La classe "anime" active les animations de la fenetre.
    private readonly DispatcherTimer _reposAnimations;
    private bool _animationsAuRepos;

    public MainWindow()
    {
        InitializeComponent();
        Icon = LoadWindowIcon();
        _trayIcon = CreateTrayIcon();
        WireLoginHoverControls();
        // Les saisies capturent certaines touches : le raccourci de la fenetre
        // passe par un filtre en tunnel.
        AddHandler(KeyDownEvent, MainWindow_OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, Window_OnPointerPressedTunnel, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) => WireViewModel();
        Closing += MainWindow_Closing;
        // Zero is stored when no native handle is available.
        Opened += (_, _) => NotificationSysteme.Fenetre = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        Closed += (_, _) => NotificationSysteme.Retirer();

        _reposAnimations = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _reposAnimations.Tick += (_, _) =>
        {
            // The timer fires once per idle period. Only ReveillerAnimations starts it again.
            _reposAnimations.Stop();
            _animationsAuRepos = true;
            MettreAJourAnimations();
        };
        Activated += (_, _) => ReveillerAnimations();
        // Losing focus does not start the idle timer. IsActive turning false is enough to stop the
        // animations.
        Deactivated += (_, _) => MettreAJourAnimations();
        PropertyChanged += (_, e) =>
        {
            // Minimize and restore both pass here. Minimize still ends with animations off because
            // of the WindowState check.
            if (e.Property == Window.WindowStateProperty)
            {
                ReveillerAnimations();
            }
        };
        // Pointeur et clavier reveillent aussi les animations : un
        // utilisateur qui deplace seulement la souris ou saisit du texte
        // est actif.
        AddHandler(PointerMovedEvent,
            (_, _) => ReveillerAnimations(), RoutingStrategies.Tunnel, handledEventsToo: true);
        // handledEventsToo keeps typing in text boxes counting as activity, even when the box
        // marks the key handled.
        AddHandler(KeyDownEvent,
            (_, _) => ReveillerAnimations(), RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void ReveillerAnimations()
    {
        _animationsAuRepos = false;
        // Stop then Start restarts the 30 s countdown from now, so each pointer move or key press
        // pushes the rest back.
        _reposAnimations.Stop();
        _reposAnimations.Start();
        MettreAJourAnimations();
    }

    private void MettreAJourAnimations()
    {
        // Animations run only if all three hold. For example, active and Normal but idle for 30 s
        // gives false, and minimized gives false even when just woken.
        var actif = IsActive && WindowState != WindowState.Minimized && !_animationsAuRepos;
        // Classes is touched only on a real change. This method runs on every pointer move.
        if (Classes.Contains("anime") != actif)
        {
            Classes.Set("anime", actif);
        }
    }

    private void WireViewModel()
    {
        // The previous view model is unhooked so that a stale one no longer drives this window.
        if (_wiredViewModel is not null)
        {
            _wiredViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            _wiredViewModel.AccountEditorFocusRequested -= FocusAccountEditor;
        }
        if (DataContext is not MainWindowViewModel viewModel)
        {
            _wiredViewModel = null;
            return;
        }
        // Removing before adding keeps a handler from being attached twice when the same view
        // model is wired again.
        viewModel.BrowseClientFolderRequested -= BrowseClientFolderAsync;
        viewModel.BrowseClientFolderRequested += BrowseClientFolderAsync;
        viewModel.AccountEditorFocusRequested -= FocusAccountEditor;
        viewModel.AccountEditorFocusRequested += FocusAccountEditor;
        viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        // Tray headers start as "Miroro" and take the view model's texts here. If the tray failed
        // to build, the items are null and are skipped.
        Title = viewModel.WindowTitle;
        if (_trayIcon is not null)
        {
            _trayIcon.ToolTipText = viewModel.WindowTitle;
        }
        if (_trayOpenItem is not null)
        {
            _trayOpenItem.Header = viewModel.TrayOpenText;
        }
        if (_trayQuitItem is not null)
        {
            _trayQuitItem.Header = viewModel.TrayQuitText;
        }
        _wiredViewModel = viewModel;
    }

    private void FocusAccountEditor(string target)
    {
        // Post pour que la grille vienne d'etre materialisee par le binding.
        Dispatcher.UIThread.Post(() =>
        {
            var box = this.FindControl<TextBox>(target);
            if (box is null)
            {
                return;
            }
            box.Focus();
            // The caret goes to the end of any existing text, or to 0 when it is empty.
            box.CaretIndex = box.Text?.Length ?? 0;
        });
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Le menu utilisateur est un Flyout : on le ferme des que l'ecran
        // courant change.
        if (e.PropertyName is nameof(MainWindowViewModel.IsLoginScreenVisible)
            or nameof(MainWindowViewModel.IsMainScreenVisible))
        {
            HideUserMenuFlyout();
        }
    }

    private async Task<string?> BrowseClientFolderAsync(string currentClientDirectory)
    {
        var initialDirectory = currentClientDirectory;
        // A missing folder falls back to its parent, then to the desktop. For example, a missing
        // C:\Games\Client tries C:\Games.
        if (!Directory.Exists(initialDirectory))
        {
            initialDirectory = Directory.GetParent(initialDirectory)?.FullName
                ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        // If the fallback does not exist either, no start location is suggested.
        var startLocation = Directory.Exists(initialDirectory)
            ? await StorageProvider.TryGetFolderFromPathAsync(new Uri(Path.GetFullPath(initialDirectory)))
            : null;
        var selectedFolders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        });
        // Null means the picker was cancelled.
        return selectedFolders.Count > 0 ? selectedFolders[0].Path.LocalPath : null;
    }

    private void LoginUsernameTextBox_OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLoginUsernameFocused = true;
        }
    }

    private void LoginUsernameTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLoginUsernameFocused = false;
        }
    }

    private void LoginPasswordTextBox_OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLoginPasswordFocused = true;
        }
    }

    private void LoginPasswordTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLoginPasswordFocused = false;
        }
    }

    private void AccountUsernameTextBox_OnGotFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsAccountUsernameFocused = true;
        }
    }

    private void AccountUsernameTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsAccountUsernameFocused = false;
        }
    }

    private void AccountPasswordTextBox_OnGotFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsAccountPasswordFocused = true;
        }
    }

    private void AccountPasswordTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsAccountPasswordFocused = false;
        }
    }

    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the bar itself starts a window drag — a click on the window
        // buttons (bubbling through the bar's children) must not begin one.
        if (!ReferenceEquals(sender, e.Source))
        {
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Tunnel routing lets this see the press before any child handles it, so the picker closes
    /// even on clicks that controls consume.
    /// </summary>
    private void Window_OnPointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        // Un clic hors du selecteur de comptes enregistres ferme son popup.
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is not { IsChecked: true })
        {
            return;
        }
        if (e.Source is Control sourceControl
            && IsInsideNamedElement(sourceControl, "LoginSelectorRoot"))
        {
            return;
        }
        this.FindControl<ToggleButton>("SavedLoginPickerButton")!.IsChecked = false;
    }

    private void Root_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        // Un clic sur le fond, hors des menus utilisateur et de langue,
        // ferme les menus ouverts.
        if (!viewModel.IsUserMenuOpen && !viewModel.IsLanguageMenuOpen)
        {
            return;
        }
        // Clicks inside either menu or its button leave the menus open.
        if (e.Source is Control source
            && IsInsideNamedElement(source, "UserMenuButton", "UserMenuPanel", "LanguageMenuButton",
                "LanguageMenuPanel", "MainLanguageMenuButton", "MainLanguageMenuPanel"))
        {
            return;
        }
        viewModel.CloseOverlayCommand.Execute(null);
    }

    private static bool IsInsideNamedElement(Control control, params string[] names)
    {
        // This walks the Parent chain up to the root. It is true if the control itself or any
        // ancestor has one of the names.
        for (Control? current = control; current is not null; current = current.Parent as Control)
        {
            foreach (var name in names)
            {
                if (current.Name == name)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void MinimizeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // With the setting off, or without a view model, this is a plain taskbar minimize.
        if (DataContext is MainWindowViewModel viewModel && viewModel.MinimizeToTraySetting)
        {
            HideToTray();
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }

    private void UserMenuButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLanguageMenuOpen = false;
        }
    }

    private void UserMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && viewModel.OpenAccountsPanelCommand.CanExecute(null))
        {
            viewModel.OpenAccountsPanelCommand.Execute(null);
        }
        HideUserMenuFlyout();
        e.Handled = true;
    }

    private void LanguageMenuButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ouvrir le menu de langue ferme le menu utilisateur.
        HideUserMenuFlyout();
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsUserMenuOpen = false;
        }
    }

    /// <summary>
    /// Tab jumps straight to the password box, skipping any controls in between.
    /// </summary>
    private void LoginUsernameTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab)
        {
            return;
        }
        this.FindControl<TextBox>("LoginPasswordTextBox")?.Focus();
        e.Handled = true;
    }

    private void LoginPasswordTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        if (viewModel.LoginCommand.CanExecute(null))
        {
            viewModel.LoginCommand.Execute(null);
        }
        // Return is consumed even when the command cannot run.
        e.Handled = true;
    }

    private void SavedLoginAccountButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is SavedAccount profile
            && DataContext is MainWindowViewModel viewModel
            && viewModel.SelectSavedLoginAccountCommand.CanExecute(profile))
        {
            viewModel.SelectSavedLoginAccountCommand.Execute(profile);
        }
        // The picker closes whether or not a selection happened.
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is { } popup)
        {
            popup.IsChecked = false;
        }
        // Le champ mot de passe est focalise des le choix du compte, pour
        // que la frappe aille dans le bon champ.
        this.FindControl<TextBox>("LoginPasswordTextBox")?.Focus();
        e.Handled = true;
    }

    private void SavedLoginDeleteButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is SavedAccount profile
            && DataContext is MainWindowViewModel viewModel
            && viewModel.RemoveSavedLoginAccountCommand.CanExecute(profile))
        {
            viewModel.RemoveSavedLoginAccountCommand.Execute(profile);
        }
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is { } popup)
        {
            popup.IsChecked = false;
        }
        e.Handled = true;
    }

    private void MainWindow_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape acts only while the accounts panel is open. Otherwise it passes on untouched.
        if (e.Key != Key.Escape || DataContext is not MainWindowViewModel viewModel || !viewModel.IsAccountsPanelOpen)
        {
            return;
        }
        // L'editeur se ferme EN PRIORITE : il est par-dessus la
        // liste. Escape sur la liste ferme le panneau.
        if (viewModel.IsAccountEditorOpen)
        {
            viewModel.CloseAccountEditorCommand.Execute(null);
        }
        else
        {
            viewModel.CloseOverlayCommand.Execute(null);
        }
        e.Handled = true;
    }

    private void HideUserMenuFlyout()
    {
        this.FindControl<Button>("UserMenuButton")?.Flyout?.Hide();
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private static WindowIcon LoadWindowIcon()
    {
        // %20 encodes the space in the assembly name inside the avares URI.
        return new WindowIcon(AssetLoader.Open(new Uri("avares://Miroro%20Launcher/Assets/Miroro.ico")));
    }

    private TrayIcon? CreateTrayIcon()
    {
        // If tray creation throws, there is no tray. The window still works, and the tray menu
        // fields stay null.
        try
        {
            var openItem = new NativeMenuItem("Miroro");
            openItem.Click += (_, _) => RestoreFromTray();
            var quitItem = new NativeMenuItem("Miroro");
            // Quit goes through Close(), so it takes the same confirmation and shutdown path as
            // the window's close button.
            quitItem.Click += (_, _) => Close();
            var menu = new NativeMenu();
            menu.Items.Add(openItem);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(quitItem);
            var tray = new TrayIcon
            {
                Icon = LoadWindowIcon(),
                ToolTipText = "Miroro Launcher",
                Menu = menu,
                IsVisible = true
            };
            tray.Clicked += (_, _) => RestoreFromTray();
            _trayOpenItem = openItem;
            _trayQuitItem = quitItem;
            return tray;
        }
        catch
        {
            return null;
        }
    }

    private void HideToTray()
    {
        // The window leaves the taskbar so that only the tray icon remains.
        ShowInTaskbar = false;
        Hide();
        // One-time hint that the launcher keeps running in the background and
        // can be reopened from the tray icon.
        ShowTrayNotification();
    }

    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        // Show comes before the state change, since a hidden window must be visible to restore and
        // activate.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    public void BringToFront()
    {
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }
        WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Closing is cancelled first, then reissued with Close() once the view model has shut down.
    /// The second pass finds _shutdownCompleted set and lets the window close.
    /// </summary>
    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_shutdownCompleted)
        {
            DisposeWindowResources();
            return;
        }
        // This must be set before the first await: the close decision is read when the handler
        // yields, so setting it later would have no effect.
        e.Cancel = true;
        // Further close requests (title bar, tray Quit) while shutdown runs stay cancelled and do
        // nothing.
        if (_shutdownInProgress)
        {
            return;
        }
        _shutdownInProgress = true;
        try
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Un telechargement de textures en cours refuse la fermeture.
                if (viewModel.RefuseCloseDuringTextureDownload())
                {
                    // The flag is reset on every early exit so that a later close attempt starts
                    // the sequence again.
                    _shutdownInProgress = false;
                    return;
                }
                // Un ou plusieurs jeux peuvent etre en cours : la fermeture
                // doit etre confirmee.
                if (viewModel.HasRunningClient
                    && !await ConfirmCloseWindow.ConfirmAsync(this, viewModel))
                {
                    _shutdownInProgress = false;
                    return;
                }
                await viewModel.ShutdownAsync();
            }
        }
        catch (Exception ex)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.SetShutdownError(ex);
            }
            _shutdownInProgress = false;
            return;
        }
        // This is set before Close() so that the re-entrant Closing event passes straight through.
        _shutdownCompleted = true;
        _shutdownInProgress = false;
        DisposeWindowResources();
        Close();
    }

    private void DisposeWindowResources()
    {
        // Disposing removes the tray icon so it does not linger after the window closes.
        _trayIcon?.Dispose();
    }

    private void ShowTrayNotification()
    {
        if (_trayNotificationShown)
        {
            return;
        }
        // The flag is set before the try, so a failure or a missing view model still counts. The
        // hint is attempted at most once per window.
        _trayNotificationShown = true;
        try
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }
            var notification = new TrayNotificationWindow(viewModel.WindowTitle, viewModel.TrayNotificationText);
            // Restoring from the notification uses the same path as the tray icon.
            notification.RestoreRequested += RestoreFromTray;
            notification.Show();
        }
        catch
        {
            // Best-effort notification window: never blocks minimizing to tray.
        }
    }
}
