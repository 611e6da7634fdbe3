using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Miroro.Launcher.Models;
using Miroro.Shared;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The class must stay partial because the toolkit generates a public property with change
    /// notification for each [ObservableProperty] field, such as DeleteAccountText from
    /// deleteAccountText. Code should assign the property, not the field, or no change is raised.
    /// </summary>
    [ObservableProperty]
    private string deleteAccountText = "Delete Session";

    [ObservableProperty]
    private string setDefaultAccountText = "Set Active";

    /// <summary>
    /// Localized initializers call the translation lookup once, when the view model is constructed.
    /// A later change of the current localization does not reach these values unless they are
    /// assigned again.
    /// </summary>
    [ObservableProperty]
    private string loginLabelText = MiroroLocalization.Current.T("launcher_text_16");

    [ObservableProperty]
    private string loginWatermarkText = MiroroLocalization.Current.T("launcher_text_17");

    [ObservableProperty]
    private string passwordLabelText = MiroroLocalization.Current.T("launcher_text_18");

    [ObservableProperty]
    private string passwordWatermarkText = MiroroLocalization.Current.T("launcher_text_19");

    [ObservableProperty]
    private string passwordToggleText = MiroroLocalization.Current.T("launcher_text_20");

    [ObservableProperty]
    private string quickLoginText = "Login Ready";

    [ObservableProperty]
    private string playText = "LAUNCH DOFUS";

    [ObservableProperty]
    private string zaapTokenText = MiroroLocalization.Current.T("launcher_text_21");

    [ObservableProperty]
    private string welcomeTitleText = MiroroLocalization.Current.T("launcher_text_22");

    [ObservableProperty]
    private string welcomeSubtitleText = MiroroLocalization.Current.T("launcher_text_23");

    [ObservableProperty]
    private string authServerText = MiroroLocalization.Current.T("launcher_text_24");

    [ObservableProperty]
    private string clientText = MiroroLocalization.Current.T("launcher_text_25");

    [ObservableProperty]
    private string zaapLocalText = MiroroLocalization.Current.T("launcher_text_26");

    [ObservableProperty]
    private string launchModeText = MiroroLocalization.Current.T("launcher_text_27");

    [ObservableProperty]
    private string cdnUpdateText = MiroroLocalization.Current.T("launcher_text_28");

    [ObservableProperty]
    private string updateCheckText = "Check for updates";

    [ObservableProperty]
    private string updateRepairText = "Repair/verify client";

    [ObservableProperty]
    private string updateInstallText = "Install/Updating client";

    [ObservableProperty]
    private string updateCancelText = "Cancel install";

    [ObservableProperty]
    private string primaryActionText = "Launch Dofus";

    /// <summary>
    /// Starts as true, so the primary action is enabled before any status is known.
    /// </summary>
    [ObservableProperty]
    private bool isPrimaryActionEnabled = true;

    [ObservableProperty]
    private string clientStatusTitleText = "CLIENT STATUS";

    [ObservableProperty]
    private string clientInstalledText = MiroroLocalization.Current.T("launcher_text_29");

    [ObservableProperty]
    private string clientStateText = MiroroLocalization.Current.T("launcher_text_30");

    [ObservableProperty]
    private string clientPathText = "Client path: defaults discovered automatically";

    [ObservableProperty]
    private string apiStatusTitleText = "API STATUS";

    [ObservableProperty]
    private string apiStatusText = MiroroLocalization.Current.T("launcher_text_31");

    /// <summary>
    /// Defaults to false, so the API counts as not accessible until something sets it.
    /// </summary>
    [ObservableProperty]
    private bool isApiAccessible;

    [ObservableProperty]
    private string maintenanceTitleText = "⚠ Server Maintenance";

    /// <summary>
    /// Defaults to false, so no maintenance state is signalled until something sets it.
    /// </summary>
    [ObservableProperty]
    private bool isMaintenance;

    [ObservableProperty]
    private string maintenanceMessage = MiroroLocalization.Current.T("launcher_text_32");

    [ObservableProperty]
    private string toolsTitleText = MiroroLocalization.Current.T("launcher_text_33");
}
