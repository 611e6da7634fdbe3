using CommunityToolkit.Mvvm.ComponentModel;

namespace Miroro.Launcher.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        #region Launcher Labels
        /// <summary>
        /// The toolkit generates a public property from each field by capitalizing its first
        /// letter, so bindings use OpenClientFolderText rather than the field name. The class must
        /// stay partial for that generated code to compile into it.
        /// </summary>
        [ObservableProperty]
        private string openClientFolderText;

        [ObservableProperty]
        private string openLogsFolderText;

        [ObservableProperty]
        private string launcherVersionLabelText;

        [ObservableProperty]
        private string launchModeLabelText;
        #endregion

        #region Login & Client State
        /// <summary>
        /// These flags start false. The generated setters raise PropertyChanging and
        /// PropertyChanged only when the new value differs, so assigning the current value again
        /// notifies nothing.
        /// </summary>
        [ObservableProperty]
        private bool isLoginInProgress;

        [ObservableProperty]
        private bool isLoginRateLimited;

        [ObservableProperty]
        private bool isLaunchingGame;

        [ObservableProperty]
        private bool isClientInstalled;

        [ObservableProperty]
        private bool isClientRepairable;
        #endregion

        #region Input Focus State
        [ObservableProperty]
        private bool isLoginUsernameFocused;

        [ObservableProperty]
        private bool isLoginPasswordFocused;

        [ObservableProperty]
        private bool isAccountUsernameFocused;

        [ObservableProperty]
        private bool isAccountPasswordFocused;
        #endregion

        #region Settings Labels
        /// <summary>
        /// Assign labels through the generated properties, not the fields, or the view never hears
        /// of the change.
        /// </summary>
        [ObservableProperty]
        private string settingsTitleText;

        [ObservableProperty]
        private string clientDirectoryLabelText;

        [ObservableProperty]
        private string browseText;

        [ObservableProperty]
        private string globalLanguageText;

        [ObservableProperty]
        private string autoLoginText;

        [ObservableProperty]
        private string rememberPasswordText;

        [ObservableProperty]
        private string debugLoggingText;

        [ObservableProperty]
        private string clientVersionLabelText;

        [ObservableProperty]
        private string repairClientSettingsText;

        [ObservableProperty]
        private string clearCacheSettingsText;

        [ObservableProperty]
        private string clientVersionText;
        #endregion

        #region Account Labels
        [ObservableProperty]
        private string createAccountText;

        [ObservableProperty]
        private string forgotPasswordText;

        [ObservableProperty]
        private string connectedAsText;

        [ObservableProperty]
        private string manageAccountsText;

        [ObservableProperty]
        private string accountsDescriptionText;

        [ObservableProperty]
        private string addAccountText;

        [ObservableProperty]
        private string selectAccountText;

        [ObservableProperty]
        private string selectedAccountText;

        [ObservableProperty]
        private string saveText;

        [ObservableProperty]
        private string cancelText;
        #endregion
    }
}
