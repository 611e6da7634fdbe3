/*
 * Backs the launcher's main window. It builds control and data templates in code and publishes
 * them as window resources, and it maps focus, hover, keyboard and pointer events onto the view
 * model's flags and commands. It also owns a tray icon, an idle timer that switches window
 * animations on and off through the "anime" class, and a two-pass close sequence. Each time
 * DataContext changes, WireViewModel detaches from the previous view model and subscribes to the
 * new one. The view model then raises focus and folder-picker requests that this window answers.
 * The first Closing is cancelled while the view model shuts down, and a second Close passes
 * straight through to dispose the tray icon.
 */
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Immutable;
// System.IO et Avalonia.Controls.Shapes declarent tous deux Path : les formes gagnent ici.
using Path = Avalonia.Controls.Shapes.Path;

namespace Miroro.Launcher.Views;

/// <summary>The launcher UI and command surface.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Null when CreateTrayIcon threw, so every use is guarded with a null check.
    /// </summary>
    private readonly TrayIcon? _trayIcon;
    /// <summary>
    /// Set only by CreateTrayIcon, and only after the whole tray builds without error. Kept so
    /// WireViewModel and ViewModel_OnPropertyChanged can relabel the headers from view model texts.
    /// </summary>
    private NativeMenuItem? _trayOpenItem;
    private NativeMenuItem? _trayQuitItem;
    /// <summary>
    /// Found by name in WireLoginHoverControls. If a button is missing from the markup, it stays
    /// null and gets no hover wiring.
    /// </summary>
    private Button? _loginButton;
    private Button? _createAccountButton;
    private Button? _forgotPasswordButton;
    /// <summary>
    /// Remembered so WireViewModel can detach every handler from the previous instance when
    /// DataContext changes, before attaching to the new one.
    /// </summary>
    private MainWindowViewModel? _wiredViewModel;

    // Etat de fermeture : la fermeture est annulee puis relancee une fois
    // l'arret du ViewModel termine.
    private bool _shutdownInProgress;
    /// <summary>
    /// Becomes true only after ShutdownAsync succeeds. The next Closing event then skips all checks
    /// and lets the window close.
    /// </summary>
    private bool _shutdownCompleted;

    // Tray surface its one-time message only when the window is minimized/hidden,
    // so the user has context: the launcher is still running and can be reopened
    // from the tray icon.
    private bool _trayNotificationShown;

    // ANIMATIONS — mise au repos. Nous les coupons des que la fenetre est
    // inactive depuis ~30 s, ou reduite, jusqu'a la prochaine interaction.
    // La classe "anime" active les animations de la fenetre.
    private readonly DispatcherTimer _reposAnimations;
    /// <summary>
    /// Set by the idle timer tick and cleared by any activity in ReveillerAnimations. While it is
    /// true, MettreAJourAnimations keeps the "anime" class off.
    /// </summary>
    private bool _animationsAuRepos;

    /// <summary>
    /// The order matters here. InitializeComponent must run first so that named controls exist for
    /// WireLoginHoverControls and FindControl. The tray is built before the DataContextChanged
    /// handler is attached, so its items already exist when WireViewModel first relabels them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The markup refers to these templates by DynamicResource, so its references resolve once
        // the keys are added here, even though the markup was loaded first.
        RegisterCodeTemplates();
        Icon = LoadWindowIcon();
        // May return null. The tray items keep their placeholder headers until a view model is
        // wired.
        _trayIcon = CreateTrayIcon();
        WireLoginHoverControls();
        // Les saisies capturent certaines touches : le raccourci de la fenetre
        // passe par un filtre en tunnel.
        AddHandler(KeyDownEvent, MainWindow_OnKeyDown, RoutingStrategies.Tunnel);
        // Tunnel routing lets the window see every press before a child control handles it. This
        // is what allows a click anywhere outside the saved-login picker to close it.
        AddHandler(PointerPressedEvent, Window_OnPointerPressedTunnel, RoutingStrategies.Tunnel);
        // Runs on every DataContext change, including a change to null, which only detaches the
        // old view model.
        DataContextChanged += (_, _) => WireViewModel();
        Closing += MainWindow_Closing;
        // The native handle exists only once the window has opened. Zero is passed when the
        // platform gives no handle.
        Opened += (_, _) => NotificationSysteme.Fenetre = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        Closed += (_, _) => NotificationSysteme.Retirer();

        // Used as a one-shot timer. The tick stops it, and only ReveillerAnimations starts it
        // again.
        _reposAnimations = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _reposAnimations.Tick += (_, _) =>
        {
            // Stopping first makes the tick fire once per idle period, not every 30 seconds while
            // the user stays idle.
            _reposAnimations.Stop();
            _animationsAuRepos = true;
            MettreAJourAnimations();
        };
        // Activation restarts the idle period. Deactivation only re-evaluates, which turns
        // animations off because IsActive is then false.
        Activated += (_, _) => ReveillerAnimations();
        Deactivated += (_, _) => MettreAJourAnimations();
        // Every WindowState change wakes the animations. Minimizing still leaves them off, because
        // MettreAJourAnimations checks for the Minimized state.
        PropertyChanged += (_, e) =>
        {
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
        // This is separate from the Escape shortcut handler. handledEventsToo makes keys consumed
        // by text boxes still count as activity.
        AddHandler(KeyDownEvent,
            (_, _) => ReveillerAnimations(), RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// Restarts the full 30-second idle period. Stop followed by Start resets the timer's
    /// countdown, then the class is re-evaluated with the rest flag cleared.
    /// </summary>
    private void ReveillerAnimations()
    {
        _animationsAuRepos = false;
        _reposAnimations.Stop();
        _reposAnimations.Start();
        MettreAJourAnimations();
    }

    /// <summary>
    /// Animations run only when the window is active, not minimized, and not idle. For example, if
    /// the window is active and Normal and the timer fires after 30 s, the flag becomes true and
    /// the class is removed. The class is written only when its state differs, so repeated calls
    /// from pointer moves change nothing.
    /// </summary>
    private void MettreAJourAnimations()
    {
        var actif = IsActive && WindowState != WindowState.Minimized && !_animationsAuRepos;
        if (Classes.Contains("anime") != actif)
        {
            Classes.Set("anime", actif);
        }
    }

    /// <summary>
    /// Called from DataContextChanged. It swaps subscriptions from the old view model to the new
    /// one and copies the title and tray texts across.
    /// </summary>
    private void WireViewModel()
    {
        // Detaching first prevents a replaced view model from still driving this window through
        // its events.
        if (_wiredViewModel is not null)
        {
            _wiredViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            _wiredViewModel.AccountEditorFocusRequested -= FocusAccountEditor;
            _wiredViewModel.BrowseClientFolderRequested -= BrowseClientFolderAsync;
        }
        if (DataContext is not MainWindowViewModel viewModel)
        {
            _wiredViewModel = null;
            return;
        }
        // Removing before adding keeps each request handler attached at most once, even if this
        // view model already carried the handler.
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

    /// <summary>
    /// The view model names the field to focus. "password", compared without regard to case, picks
    /// the password box, and any other value picks the username box.
    /// </summary>
    private void FocusAccountEditor(string target)
    {
        // Post pour que la grille vienne d'etre materialisee par le binding.
        Dispatcher.UIThread.Post(() =>
        {
            var boxName = target.Equals("password", StringComparison.OrdinalIgnoreCase)
                ? "AccountPasswordTextBox"
                : "AccountUsernameTextBox";

            // Returns quietly if the box is not in the visual tree, for example when the editor is
            // not shown.
            var box = this.FindControl<TextBox>(boxName);
            if (box is null)
            {
                return;
            }
            box.Focus();
            // Puts the caret after the existing text so typing appends to it. Null text gives
            // index 0.
            box.CaretIndex = box.Text?.Length ?? 0;
        });
    }

    /// <summary>
    /// Handles two groups of properties: screen switches, which close the user menu flyout, and the
    /// tray texts, which are copied to the native menu items.
    /// </summary>
    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Le menu utilisateur est un Flyout : on le ferme des que l'ecran
        // courant change.
        if (e.PropertyName is nameof(MainWindowViewModel.IsLoginScreenVisible)
            or nameof(MainWindowViewModel.IsMainScreenVisible))
        {
            HideUserMenuFlyout();
        }
        // Les textes du menu de la zone de notification suivent la langue choisie.
        else if (sender is MainWindowViewModel viewModel
            && e.PropertyName is nameof(MainWindowViewModel.TrayOpenText) or nameof(MainWindowViewModel.TrayQuitText))
        {
            if (_trayOpenItem is not null)
            {
                _trayOpenItem.Header = viewModel.TrayOpenText;
            }
            if (_trayQuitItem is not null)
            {
                _trayQuitItem.Header = viewModel.TrayQuitText;
            }
        }
    }

    /// <summary>
    /// Picks a start folder that exists, opens the folder picker, and returns the chosen path, or
    /// null when the user cancels.
    /// </summary>
    private async Task<string?> BrowseClientFolderAsync(string currentClientDirectory)
    {
        var initialDirectory = currentClientDirectory;
        // Fallback example: if "C:\Games\Client" is missing, its parent "C:\Games" is tried. If
        // there is no parent, the desktop is used.
        if (!Directory.Exists(initialDirectory))
        {
            initialDirectory = Directory.GetParent(initialDirectory)?.FullName
                ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        // The parent or desktop path can also be missing, so existence is checked again. When it
        // is missing, the picker opens with no suggested location. GetFullPath makes the path
        // absolute, which the file Uri constructor requires.
        var startLocation = Directory.Exists(initialDirectory)
            ? await StorageProvider.TryGetFolderFromPathAsync(new Uri(System.IO.Path.GetFullPath(initialDirectory)))
            : null;
        var selectedFolders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        });
        // A cancelled picker returns an empty list. AllowMultiple is false, so at most the first
        // entry matters.
        return selectedFolders.Count > 0 ? selectedFolders[0].Path.LocalPath : null;
    }

    /// <summary>
    /// The four login-field focus handlers mirror keyboard focus into view model flags. The view
    /// model can then drive its own presentation from them.
    /// </summary>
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

    /// <summary>
    /// Same mirroring for the username and password boxes of the account editor.
    /// </summary>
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

    /// <summary>
    /// Handles presses on the custom title bar, since the window draws its own bar and has to start
    /// the drag itself.
    /// </summary>
    private void TitleBar_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the bar itself starts a window drag — a click on the window
        // buttons (bubbling through the bar's children) must not begin one.
        if (!ReferenceEquals(sender, e.Source))
        {
            return;
        }
        // Only the left button starts a move. A right click on the bar does nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Runs in the tunnel phase, before any child sees the press, and acts only while the
    /// saved-login picker toggle is checked.
    /// </summary>
    private void Window_OnPointerPressedTunnel(object? sender, PointerPressedEventArgs e)
    {
        // Un clic hors du selecteur de comptes enregistres ferme son popup.
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is not { IsChecked: true })
        {
            return;
        }
        // A press inside the element named LoginSelectorRoot leaves the picker open. This also
        // keeps the toggle's own click from being undone here.
        if (e.Source is Control sourceControl
            && IsInsideNamedElement(sourceControl, "LoginSelectorRoot"))
        {
            return;
        }
        // The pattern match above already proved this control exists and is checked.
        this.FindControl<ToggleButton>("SavedLoginPickerButton")!.IsChecked = false;
    }

    /// <summary>
    /// Fires for presses that reach the root element. It closes the user and language menus unless
    /// the press landed inside one of their buttons or panels.
    /// </summary>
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
        if (e.Source is Control source
            && IsInsideNamedElement(source, "UserMenuButton", "UserMenuPanel", "LanguageMenuButton",
                "LanguageMenuPanel", "MainLanguageMenuButton", "MainLanguageMenuPanel"))
        {
            return;
        }
        // CloseOverlayCommand runs without a CanExecute check.
        viewModel.CloseOverlayCommand.Execute(null);
    }

    /// <summary>
    /// Walks up the Parent chain, starting with the control itself, and stops at the first parent
    /// that is not a Control. Example: a TextBlock inside UserMenuPanel has UserMenuPanel among its
    /// ancestors, so the result is true.
    /// </summary>
    private static bool IsInsideNamedElement(Control control, params string[] names)
    {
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

    /// <summary>
    /// When the view model's minimize-to-tray setting is on, the window is hidden to the tray
    /// instead of minimized to the taskbar.
    /// </summary>
    private void MinimizeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && viewModel.MinimizeToTraySetting)
        {
            HideToTray();
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// The user menu and the language menu are kept mutually exclusive. Opening the user menu
    /// clears the language menu flag.
    /// </summary>
    private void UserMenuButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.IsLanguageMenuOpen = false;
        }
    }

    /// <summary>
    /// Opens the accounts panel when the command allows it. The flyout is hidden in either case,
    /// and the click is marked handled so it bubbles no further.
    /// </summary>
    private void UserMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && viewModel.OpenAccountsPanelCommand.CanExecute(null))
        {
            viewModel.OpenAccountsPanelCommand.Execute(null);
        }
        HideUserMenuFlyout();
        e.Handled = true;
    }

    /// <summary>
    /// The reverse of UserMenuButton_OnClick: it hides the flyout and also clears the view model's
    /// user-menu flag.
    /// </summary>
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
    /// Tab from the username box jumps straight to the password box. Marking the key handled stops
    /// the default tab navigation from moving focus a second time.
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

    /// <summary>
    /// Return in the password box submits the login when the command allows it. The key is marked
    /// handled even when the command cannot run.
    /// </summary>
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
        e.Handled = true;
    }

    /// <summary>
    /// Each row's DataContext is the SavedAccount it shows, so the clicked profile comes from the
    /// sender rather than from a selection.
    /// </summary>
    private void SavedLoginAccountButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is SavedAccount profile
            && DataContext is MainWindowViewModel viewModel
            && viewModel.SelectSavedLoginAccountCommand.CanExecute(profile))
        {
            viewModel.SelectSavedLoginAccountCommand.Execute(profile);
        }
        // The picker closes after a choice, whether or not the command could run.
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is { } pickerButton)
        {
            pickerButton.IsChecked = false;
        }
        // Le champ mot de passe est focalise des le choix du compte, pour
        // que la frappe aille dans le bon champ.
        this.FindControl<TextBox>("LoginPasswordTextBox")?.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Like SavedLoginAccountButton_OnClick, but it removes the profile. The picker closes
    /// afterwards and focus is left where it was.
    /// </summary>
    private void SavedLoginDeleteButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is SavedAccount profile
            && DataContext is MainWindowViewModel viewModel
            && viewModel.RemoveSavedLoginAccountCommand.CanExecute(profile))
        {
            viewModel.RemoveSavedLoginAccountCommand.Execute(profile);
        }
        if (this.FindControl<ToggleButton>("SavedLoginPickerButton") is { } pickerButton)
        {
            pickerButton.IsChecked = false;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Registered in the tunnel phase, so Escape is caught even when a text box would capture it.
    /// Outside the accounts panel, the key passes on untouched.
    /// </summary>
    private void MainWindow_OnKeyDown(object? sender, KeyEventArgs e)
    {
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

    /// <summary>
    /// The user menu is the Flyout attached to UserMenuButton. Both lookups are null-safe, so this
    /// does nothing if either is absent.
    /// </summary>
    private void HideUserMenuFlyout()
    {
        this.FindControl<Button>("UserMenuButton")?.Flyout?.Hide();
    }

    /// <summary>
    /// Close raises Closing, so this button goes through the full shutdown sequence in
    /// MainWindow_Closing.
    /// </summary>
    private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Opens the embedded icon asset and builds a new WindowIcon on each call. It is used once for
    /// the window and once for the tray.
    /// </summary>
    private static WindowIcon LoadWindowIcon()
    {
        return new WindowIcon(AssetLoader.Open(new Uri("avares://Miroro%20Launcher/Assets/Miroro.ico")));
    }

    /// <summary>
    /// Builds the tray menu: an open item, a separator, and a quit item. Both headers are
    /// placeholders until WireViewModel sets localized texts. Any exception gives a null tray, and
    /// the item fields are assigned only after the tray is built, so they stay null as well.
    /// </summary>
    private TrayIcon? CreateTrayIcon()
    {
        try
        {
            var openItem = new NativeMenuItem("Miroro");
            openItem.Click += (_, _) => RestoreFromTray();
            var quitItem = new NativeMenuItem("Miroro");
            // Quit calls Close, so quitting from the tray still goes through the texture-download
            // check and the running-client confirmation.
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
            // Clicking the icon itself also restores the window, just like the open item.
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

    /// <summary>
    /// Removes the window from the taskbar and hides it. The running process then stays reachable
    /// only through the tray icon.
    /// </summary>
    private void HideToTray()
    {
        ShowInTaskbar = false;
        Hide();
        // One-time hint that the launcher keeps running in the background and
        // can be reopened from the tray icon.
        ShowTrayNotification();
    }

    /// <summary>
    /// Show comes before the state is reset, so a window hidden while minimized comes back Normal
    /// and activated.
    /// </summary>
    private void RestoreFromTray()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Unlike RestoreFromTray, this shows the window only if it is hidden. Setting Topmost on and
    /// then off raises the window above others without leaving it pinned on top.
    /// </summary>
    public void BringToFront()
    {
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }
        WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// async void because it is an event handler. Example flow: the first close cancels and awaits
    /// shutdown, then calls Close. That second Closing sees _shutdownCompleted and only disposes
    /// resources. A failure or a refusal resets _shutdownInProgress so the user can try again.
    /// </summary>
    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        if (_shutdownCompleted)
        {
            DisposeWindowResources();
            return;
        }
        // Cancel must be set before the first await. Once the handler yields, the event has
        // already returned to the caller, and a later Cancel would be ignored.
        e.Cancel = true;
        // Close requests that arrive while shutdown is being awaited are cancelled and dropped, so
        // ShutdownAsync runs only once at a time.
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
                    // Resetting the flag lets a later close attempt run the checks again.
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
                // With no view model, nothing is awaited and the window closes directly.
                await viewModel.ShutdownAsync();
            }
        }
        catch (Exception ex)
        {
            // The error is handed to the view model, and the window stays open with both flags
            // cleared, so closing can be retried.
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.SetShutdownError(ex);
            }
            _shutdownInProgress = false;
            return;
        }
        // Set before Close so that the re-entrant Closing event takes the early pass-through
        // branch.
        _shutdownCompleted = true;
        _shutdownInProgress = false;
        DisposeWindowResources();
        Close();
    }

    private void DisposeWindowResources()
    {
        _trayIcon?.Dispose();
    }

    /// <summary>
    /// Shows the tray hint at most once per window lifetime. The flag is set before the try block,
    /// so a missing view model or a failed window also counts as shown.
    /// </summary>
    private void ShowTrayNotification()
    {
        if (_trayNotificationShown)
        {
            return;
        }
        _trayNotificationShown = true;
        try
        {
            if (DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }
            var notification = new TrayNotificationWindow(viewModel.WindowTitle, viewModel.TrayNotificationText);
            // The notification offers its own way back, which uses the same restore path as the
            // tray icon.
            notification.RestoreRequested += RestoreFromTray;
            notification.Show();
        }
        catch
        {
            // Best-effort notification window: never blocks minimizing to tray.
        }
    }

        /// <summary>
        /// Gives the login button and the two link buttons code-driven visual states. Pointer enter
        /// and exit switch between hover and normal, press sets pressed, release and focus loss go
        /// back to hover or normal depending on the pointer, and focus gain sets focus.
        /// </summary>
        private void WireLoginHoverControls()
        {
            _loginButton = this.FindControl<Button>("LoginButton");
            _createAccountButton = this.FindControl<Button>("CreateAccountButton");
            _forgotPasswordButton = this.FindControl<Button>("ForgotPasswordButton");

            if (_loginButton != null)
            {
                _loginButton.PointerEntered += (_, _) => ApplyPrimaryButtonState(_loginButton, "hover");
                _loginButton.PointerExited += (_, _) => ApplyPrimaryButtonState(_loginButton, "normal");
                // Pressed replaces the hover colours for as long as the pointer is held down. The
                // button marks its own press and release handled, so these handlers ask for handled
                // events too.
                _loginButton.AddHandler(PointerPressedEvent, (_, _) => ApplyPrimaryButtonState(_loginButton, "pressed"), handledEventsToo: true);
                // After release, the button returns to hover if the pointer is still over it and
                // to normal otherwise.
                _loginButton.AddHandler(PointerReleasedEvent, (_, _) => ApplyPrimaryButtonState(_loginButton, _loginButton.IsPointerOver ? "hover" : "normal"), handledEventsToo: true);
                _loginButton.GotFocus += (_, _) => ApplyPrimaryButtonState(_loginButton, "focus");
                _loginButton.LostFocus += (_, _) => ApplyPrimaryButtonState(_loginButton, _loginButton.IsPointerOver ? "hover" : "normal");
                // Applies the resting colours at once, so the button never shows whatever brushes
                // the markup gave it.
                ApplyPrimaryButtonState(_loginButton, "normal");
            }

            if (_createAccountButton != null)
            {
                _createAccountButton.PointerEntered += (_, _) => ApplyLinkButtonState(_createAccountButton, "hover");
                _createAccountButton.PointerExited += (_, _) => ApplyLinkButtonState(_createAccountButton, "normal");
                _createAccountButton.AddHandler(PointerPressedEvent, (_, _) => ApplyLinkButtonState(_createAccountButton, "pressed"), handledEventsToo: true);
                _createAccountButton.AddHandler(PointerReleasedEvent, (_, _) => ApplyLinkButtonState(_createAccountButton, _createAccountButton.IsPointerOver ? "hover" : "normal"), handledEventsToo: true);
                _createAccountButton.GotFocus += (_, _) => ApplyLinkButtonState(_createAccountButton, "focus");
                _createAccountButton.LostFocus += (_, _) => ApplyLinkButtonState(_createAccountButton, _createAccountButton.IsPointerOver ? "hover" : "normal");
                ApplyLinkButtonState(_createAccountButton, "normal");
            }

            if (_forgotPasswordButton != null)
            {
                _forgotPasswordButton.PointerEntered += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "hover");
                _forgotPasswordButton.PointerExited += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "normal");
                _forgotPasswordButton.AddHandler(PointerPressedEvent, (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "pressed"), handledEventsToo: true);
                _forgotPasswordButton.AddHandler(PointerReleasedEvent, (_, _) => ApplyLinkButtonState(_forgotPasswordButton, _forgotPasswordButton.IsPointerOver ? "hover" : "normal"), handledEventsToo: true);
                _forgotPasswordButton.GotFocus += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, "focus");
                _forgotPasswordButton.LostFocus += (_, _) => ApplyLinkButtonState(_forgotPasswordButton, _forgotPasswordButton.IsPointerOver ? "hover" : "normal");
                ApplyLinkButtonState(_forgotPasswordButton, "normal");
            }
        }

        /// <summary>
        /// Maps a state name to background, foreground and border brushes. Each case sets all
        /// three, so switching states fully overwrites the previous colours, and any unknown name
        /// falls back to the default case.
        /// </summary>
        private static void ApplyPrimaryButtonState(Button button, string state)
        {
            switch (state)
            {
                case "hover":
                    button.Background = new SolidColorBrush(Color.Parse("#BDE653"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#BDE653"));
                    break;
                case "pressed":
                    button.Background = new SolidColorBrush(Color.Parse("#94B82F"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#94B82F"));
                    break;
                case "focus":
                    button.Background = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#D4F06B"));
                    break;
                case "disabled":
                    button.Background = new SolidColorBrush(Color.Parse("#52652B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#D8E6B9"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#52652B"));
                    break;
                default:
                    button.Background = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#071006"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    break;
            }
        }

        /// <summary>
        /// Same state scheme for text-like link buttons. In the resting state the background and
        /// border are fully transparent, so only the text colour shows.
        /// </summary>
        private static void ApplyLinkButtonState(Button button, string state)
        {
            switch (state)
            {
                case "hover":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#D8F27A"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "pressed":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#DDEB8A"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "focus":
                    button.Background = new SolidColorBrush(Color.Parse("#10151D"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#10151D"));
                    break;
                case "disabled":
                    button.Background = new SolidColorBrush(Color.Parse("#00000000"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#78838F"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#00000000"));
                    break;
                default:
                    button.Background = new SolidColorBrush(Color.Parse("#00000000"));
                    button.Foreground = new SolidColorBrush(Color.Parse("#A9CF3B"));
                    button.BorderBrush = new SolidColorBrush(Color.Parse("#00000000"));
                    break;
            }
        }

    /// <summary>
    /// Les gabarits construits en code sont des champs prives, hors de portee de {x:Static} : ils
    /// sont publies dans les ressources de la fenetre, et le balisage les prend par
    /// {DynamicResource}.
    /// </summary>
    private void RegisterCodeTemplates()
    {
        // These keys must match the DynamicResource names used in the markup.
        Resources["PaddedContentBorderTemplate"] = PaddedContentBorderTemplate;
        Resources["SettingsCheckRowTemplate"] = SettingsCheckRowTemplate;
        Resources["TextureCardTemplate"] = TextureCardTemplate;
        Resources["SocialLinkTemplate"] = SocialLinkTemplate;
        Resources["CompactTexturePanel"] = CompactTexturePanel;
        // This entry is built per instance, because its rows attach this window's click handlers.
        // The other templates are static.
        Resources["SavedLoginRowTemplate"] = new FuncDataTemplate<SavedAccount>(BuildSavedLoginRow);
        // The item argument is ignored. The row's controls bind against the DataContext that the
        // items control gives each row.
        Resources["AccountRowTemplate"] = new FuncDataTemplate<SavedAccount>((_, _) => BuildAccountRow());
    }

    /// <summary>
    /// The control-template fields call a factory on every instantiation, so each templated control
    /// gets its own Border tree.
    /// </summary>
    private static readonly FuncControlTemplate PaddedContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: true, bindForeground: true));

    private static readonly FuncControlTemplate ContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: true));

    private static readonly FuncControlTemplate SettingsCheckRowTemplate =
        new((_, scope) => CreateSettingsCheckRow(scope));

    private static readonly FuncControlTemplate AlternateContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: true));

    private static readonly FuncControlTemplate PlainContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: false));

    /// <summary>
    /// Builds a Border that takes its brushes, thickness and corner radius from the templated
    /// control, holding a ContentPresenter. bindPadding adds Padding, and bindForeground passes
    /// Foreground through to the content.
    /// </summary>
    private static Control CreateContentBorder(bool bindPadding, bool bindForeground)
    {
        var border = new Border();
        // Une TemplateBinding passee a Bind doit porter la priorite Template : sous la priorite
        // locale par defaut, Avalonia 11.3 leve NotSupportedException a l'application du gabarit.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), BindingPriority.Template);
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), BindingPriority.Template);
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty), BindingPriority.Template);
        if (bindPadding)
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);
        if (bindForeground)
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty), BindingPriority.Template);
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty), BindingPriority.Template);

        return border;
    }

    /// <summary>
    /// Builds a check-box style row: an 18-pixel indicator with a tick path in the first column and
    /// the control's content in the rest. The named parts are registered in the template scope so
    /// they can be found by name.
    /// </summary>
    private static Control CreateSettingsCheckRow(INameScope scope)
    {
        var surface = new Border
        {
            Name = "SettingsCheckRowSurface",
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(6, 5, 6, 5),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The surface background follows the control's Background, so the row's hover colouring
        // can come from the control.
        scope.Register("SettingsCheckRowSurface", surface);
        surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        surface.Child = grid;

        // The indicator's brushes and shadow are local values. Only the bound Background below
        // changes with state.
        var indicator = new Border
        {
            Name = "SettingsCheckIndicator",
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF111820)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF3A475C)),
            BorderThickness = new Thickness(0),
            BoxShadow = BoxShadows.Parse("inset 0 0 0 2 #3D4A60"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        grid.Children.Add(indicator);
        scope.Register("SettingsCheckIndicator", indicator);

        var checkMark = new Path
        {
            Name = "SettingsCheckMark",
            Data = Geometry.Parse("M 4.6,9.4 L 7.7,12.4 L 13.6,5.9"),
            Width = 18,
            Height = 18,
            Stretch = Stretch.None,
            Stroke = new SolidColorBrush(Color.FromUInt32(0xFF0B1606)),
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsVisible = false,
            IsHitTestVisible = false
        };
        indicator.Child = checkMark;
        // Les valeurs posees ci-dessus sont locales : un style ne peut pas les remplacer. La coche
        // et le fond de l'indicateur suivent donc IsChecked du controle par liaison.
        checkMark.Bind(Visual.IsVisibleProperty, new Binding(nameof(ToggleButton.IsChecked))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
            Converter = ObjectConverters.Equal,
            ConverterParameter = true
        });
        // A true IsChecked gives the checked brush. False or null gives back the same brush as the
        // initial local Background.
        indicator.Bind(Border.BackgroundProperty, new Binding(nameof(ToggleButton.IsChecked))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
            Converter = new FuncValueConverter<bool?, IBrush>(coche => coche == true
                ? new SolidColorBrush(Color.FromUInt32(0xFFA9CF3B))
                : new SolidColorBrush(Color.FromUInt32(0xFF111820)))
        });
        // Registered after its bindings are set up. Like the other two parts, it can then be found
        // by name in this template's scope.
        scope.Register("SettingsCheckMark", checkMark);

        // Hit testing is off, so clicks on the label reach the surface and toggle the templated
        // control.
        var presenter = new ContentPresenter
        {
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        grid.Children.Add(presenter);
        Grid.SetColumn(presenter, 1);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);

        return surface;
    }

    /// <summary>
    /// Builds a card Border holding a ContentPresenter. Its brushes, border and corner radius are
    /// fixed, and only Padding and content come from the control.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> TextureCardTemplate = new((control, scope) =>
    {
        var presenter = new ContentPresenter();
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), BindingPriority.Template);
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty), BindingPriority.Template);
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty), BindingPriority.Template);

        var card = new Border
        {
            Name = "TextureCard",
            Background = new ImmutableSolidColorBrush(0xB3111824),
            BorderBrush = new ImmutableSolidColorBrush(0x2EFFFFFF),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Child = presenter
        };
        // Makes the card reachable as "TextureCard" within the template's name scope.
        card.RegisterInNameScope(scope);
        card.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        return card;
    });

    /// <summary>
    /// Builds an icon tile whose shape comes from the templated control's Tag. Tag is therefore
    /// expected to hold geometry data for Path.Data.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> SocialLinkTemplate = new((control, scope) =>
    {
        var icon = new Path
        {
            Fill = new ImmutableSolidColorBrush(0xFFE9F2DC),
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false
        };
        icon.Bind(Path.DataProperty, new Binding("Tag")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });

        // The Viewbox scales the icon to fit 22 by 22 pixels whatever the size of the source
        // geometry.
        var iconBox = new Viewbox
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            Child = icon
        };

        var surface = new Border
        {
            Name = "SocialLinkSurface",
            Background = new ImmutableSolidColorBrush(0xB3111824),
            BorderBrush = new ImmutableSolidColorBrush(0x2EFFFFFF),
            BorderThickness = new Thickness(2),
            ClipToBounds = false,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = iconBox
        };
        surface.RegisterInNameScope(scope);
        // Only the corner radius comes from the control. Every other value on the surface is fixed
        // here.
        surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty), BindingPriority.Template);
        return surface;
    });

    /// <summary>
    /// One row per saved login: a stretched button showing the username and an auto-width delete
    /// button carrying a cross.
    /// </summary>
    private Control BuildSavedLoginRow(object? item, INameScope scope)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
            },
            Height = 42d,
            Margin = new Thickness(0d, 0d, 0d, 6d),
        };

        var accountButton = new Button();
        row.Children.Add(accountButton);
        accountButton.Classes.Add("saved-login-row");
        accountButton.Bind(ContentControl.ContentProperty, new Binding("Username"));
        // Click handlers are attached directly, since these controls are created in code and not
        // in markup. The handler reads the profile from the sender's DataContext.
        accountButton.AddHandler(Button.ClickEvent, SavedLoginAccountButton_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        accountButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        accountButton.HorizontalContentAlignment = HorizontalAlignment.Left;

        var deleteButton = new Button();
        row.Children.Add(deleteButton);
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Classes.Add("saved-login-delete");
        deleteButton.AddHandler(Button.ClickEvent, SavedLoginDeleteButton_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        deleteButton.Margin = new Thickness(8d, 0d, 0d, 0d);
        deleteButton.VerticalAlignment = VerticalAlignment.Center;

        var cross = new Path
        {
            Data = Geometry.Parse("M 0.9,0.9 L 9.1,9.1 M 9.1,0.9 L 0.9,9.1"),
            Width = 10d,
            Height = 10d,
            Stretch = Stretch.None,
        };
        deleteButton.Content = cross;
        // The cross is drawn with the delete button's Foreground, so any style that recolours the
        // button also recolours the cross.
        cross.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        cross.StrokeThickness = 1.8;
        cross.StrokeLineCap = PenLineCap.Round;
        cross.HorizontalAlignment = HorizontalAlignment.Center;
        cross.VerticalAlignment = VerticalAlignment.Center;
        // Hit testing is off so presses on the cross reach the button.
        cross.IsHitTestVisible = false;

        return row;
    }

    private static readonly IBrush AccountActionBackgroundBrush = new ImmutableSolidColorBrush(0xFF1C2532u);
    private static readonly IBrush AccountActionHoverBrush = new ImmutableSolidColorBrush(0xFF2D384Au);
    private static readonly IBrush AccountActionForegroundBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush AccountActionBorderBrush = new ImmutableSolidColorBrush(0xFF243044u);

    /// <summary>
    /// Row controls have a SavedAccount as their DataContext. Finding the Window ancestor lets
    /// paths such as "DataContext.X" reach the window's view model.
    /// </summary>
    private static Binding WindowBinding(string path) =>
        new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

    /// <summary>
    /// Creates a row action button in the given grid column, with its text and command taken from
    /// the window's view model. It always carries the account-panel-action class plus any extra
    /// classes passed in.
    /// </summary>
    private static Button BuildAccountActionButton(int column, string textPath, string commandPath, params string[] classes)
    {
        var button = new Button
        {
            Height = 30,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("account-panel-action");
        foreach (var cls in classes)
            button.Classes.Add(cls);
        button.Bind(ContentControl.ContentProperty, WindowBinding(textPath));
        button.Bind(Button.CommandProperty, WindowBinding(commandPath));
        // An empty Binding passes the row's own SavedAccount as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Layout of an account row: the name fills the star column, and four fixed columns hold the
    /// selection pill and three action buttons.
    /// </summary>
    private static Control BuildAccountRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,118,132,96,104") };

        var username = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        username.Bind(TextBlock.TextProperty, new Binding("Username"));
        grid.Children.Add(username);

        // The use pill and the current pill share column 1. They are shown by IsNotLaunchSelected
        // and IsLaunchSelected respectively.
        var usePill = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(usePill, 1);
        usePill.Classes.Add("account-select-pill");
        usePill.Bind(ContentControl.ContentProperty, WindowBinding("DataContext.AccountUseText"));
        usePill.Bind(Button.CommandProperty, WindowBinding("DataContext.SelectAccountForConnectionCommand"));
        usePill.Bind(Button.CommandParameterProperty, new Binding());
        usePill.Bind(Visual.IsVisibleProperty, new Binding("IsNotLaunchSelected"));
        grid.Children.Add(usePill);

        // The current pill is disabled and has no command. It only labels the account that is
        // already selected.
        var currentPill = new Button
        {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(currentPill, 1);
        currentPill.Classes.Add("account-select-pill");
        currentPill.Classes.Add("selected");
        currentPill.Bind(ContentControl.ContentProperty, WindowBinding("DataContext.AccountCurrentText"));
        currentPill.Bind(Visual.IsVisibleProperty, new Binding("IsLaunchSelected"));
        grid.Children.Add(currentPill);

        // Columns 2 to 4 hold forget-password, modify and delete. Only delete gets the extra
        // "danger" class.
        grid.Children.Add(BuildAccountActionButton(2, "DataContext.ForgetPasswordText", "DataContext.ForgetPasswordFromRowCommand"));
        grid.Children.Add(BuildAccountActionButton(3, "DataContext.ModifyAccountText", "DataContext.SelectAccountForEditCommand"));
        grid.Children.Add(BuildAccountActionButton(4, "DataContext.DeleteAccountText", "DataContext.RemoveAccountFromRowCommand", "danger"));

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF0D131Bu),
            BorderBrush = new ImmutableSolidColorBrush(0xFF263143u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(7),
            Margin = new Thickness(0, 0, 0, 5),
            Child = grid
        };
    }

    private static readonly ImmutableSolidColorBrush[] ThemeBrushes =
    {
        new ImmutableSolidColorBrush(0xFF3A475Cu),
        new ImmutableSolidColorBrush(0xFF151B24u),
        new ImmutableSolidColorBrush(0xFF5A6A84u),
        new ImmutableSolidColorBrush(0x00FFFFFFu),
        new ImmutableSolidColorBrush(0xFF3A475Cu),
        new ImmutableSolidColorBrush(0xFF3A475Cu),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFF151B24u),
        new ImmutableSolidColorBrush(0xFF303B4Eu),
        new ImmutableSolidColorBrush(0xFF78838Fu),
        new ImmutableSolidColorBrush(0xFF78838Fu),
        new ImmutableSolidColorBrush(0xFF10151Du),
        new ImmutableSolidColorBrush(0xFF303B4Eu),
        new ImmutableSolidColorBrush(0xFF10151Du),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFF1E2836u),
        new ImmutableSolidColorBrush(0xFFFFFFFFu),
        new ImmutableSolidColorBrush(0xFF34451Du),
        new ImmutableSolidColorBrush(0xFFDDF58Du)
    };

    /// <summary>
    /// Each use of the template creates a fresh three-column UniformGrid to serve as an items
    /// panel.
    /// </summary>
    private static readonly ITemplate<Panel?> CompactTexturePanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    private static readonly IDataTemplate CompactTextureTemplate =
        new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            Classes = { "texture-name" },
            [!TextBlock.TextProperty] = new Binding(),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

    private static readonly ITemplate<Panel?> DetailedTexturePanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    private static readonly IDataTemplate DetailedTextureTemplate =
        new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Classes = { "texture-name" }, [!TextBlock.TextProperty] = new Binding("Name"), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Classes = { "texture-detail" }, [!TextBlock.TextProperty] = new Binding("Detail"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap }
            }
        });
}
