using System;
using System.Collections.ObjectModel;
using System.Globalization;
using Miroro.Update;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Avalonia.Threading;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject

{


	/// <summary>
	/// Scales the current value by the factor chosen for the total, so both numbers share one unit.
	/// For example, 536870912 of 2147483648 bytes in "en" gives "0.5 / 2.0 GB".
	/// </summary>
	private string TaillePaire(long courant, long total)
	{
		string total_formate = Taille(total);

		double conversion = 1;
		int index = 0;
		double valeurTotal = Math.Max(0, total);
		// The cap of 3 matches the four units in Taille. Change both together or the two numbers
		// will show different units.
		while (valeurTotal >= 1024 && index < 3)
		{
			valeurTotal /= 1024;
			conversion *= 1024;
			index++;
		}
		double valeurCourante = Math.Max(0, courant) / conversion;
		// Only "en" and "es" keep the dot. Any other value, including null or empty, gets a comma
		// and the o/ko/Mo/Go units.
		bool virgule = !string.Equals(_state.LauncherLanguage, "en", StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(_state.LauncherLanguage, "es", StringComparison.OrdinalIgnoreCase);
		// Bytes and values of 100 or more are shown whole, and smaller scaled values get one
		// decimal.
		string valeurFormatee = index == 0 || valeurCourante >= 100
			? Math.Round(valeurCourante).ToString(CultureInfo.InvariantCulture)
			: valeurCourante.ToString("0.0", CultureInfo.InvariantCulture);
		return (virgule ? valeurFormatee.Replace('.', ',') : valeurFormatee) + " / " + total_formate;

	}
	private string Taille(long octets)
	{
		bool virgule = !string.Equals(_state.LauncherLanguage, "en", StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(_state.LauncherLanguage, "es", StringComparison.OrdinalIgnoreCase);
		string[] unites = virgule ? new[] { "o", "ko", "Mo", "Go" } : new[] { "B", "KB", "MB", "GB" };
		// Negative input is clamped to 0.
		double value = Math.Max(0, octets);
		int index = 0;
		while (value >= 1024 && index < unites.Length - 1) { value /= 1024; index++; }
		string nombre = index == 0 || value >= 100
			? Math.Round(value).ToString(CultureInfo.InvariantCulture)
			: value.ToString("0.0", CultureInfo.InvariantCulture);
		return (virgule ? nombre.Replace('.', ',') : nombre) + " " + unites[index];
	}
	private void NotifierTransfert()
	{
		// These names are plain strings and must match the property names exactly. A misspelled
		// name raises an event that no binding listens to.
		string[] proprietes = ["HasTransfer", "TransferDownloadAmount", "TransferDownloadTotal", "TransferInstallAmount", "TransferInstallTotal", "TransferDownloadPercent", "TransferInstallPercent", "TransferDownloadPercentText", "TransferInstallPercentText", "TransferDownloadSpeed", "TransferInstallSpeed", "TransferOverallPercent", "TransferOverallPercentText", "TransferOverallValue", "TransferRemainingText", "TransferDownloadText", "TransferButtonDetail"];
		foreach (var propriete in proprietes) OnPropertyChanged(propriete);
	}
	[RelayCommand]
	private void OpenTransferDetails() => IsTransferDetailsOpen = true;
	[RelayCommand]
	private void CloseTransferDetails() => IsTransferDetailsOpen = false;

	[ObservableProperty]
	private ObservableCollection<SavedAccount> accounts;
	[ObservableProperty]
	private ObservableCollection<LanguageOption> launcherLanguages;
	[ObservableProperty]
	private SavedAccount? selectedAccount;
    [ObservableProperty]
    private bool isErrorPanelOpen;

    [ObservableProperty]
    private bool isConfirmPanelOpen;

    [ObservableProperty]
    private string confirmPanelTitleText;

    [ObservableProperty]
    private string confirmPanelText;

    [ObservableProperty]
    private string confirmPanelContinueText;

    [ObservableProperty]
    private string confirmPanelCancelText;

    [ObservableProperty]
    private string errorPanelText;

    [ObservableProperty]
    private string errorPanelTitleText;

    [ObservableProperty]
    private string errorPanelCloseText;

    [ObservableProperty]
    private string errorPanelLogsText;
    [ObservableProperty]
	private LanguageOption? selectedLauncherLanguage;
	[ObservableProperty]
	private string username;
	[ObservableProperty]
	private string password;
	[ObservableProperty]
	private string status;
	[ObservableProperty]
	private string loginButtonText;
	[ObservableProperty]
	private double progress;
	[ObservableProperty]
	private double stageProgress;
	[ObservableProperty]
	private string updateStatus;
	[ObservableProperty]
	private string updateDetails;
	[ObservableProperty]
	private bool isUpdateBusy;
	[ObservableProperty]
	private bool canPlay;
	[ObservableProperty]
	private string sessionInfo;
	[ObservableProperty]
	private string clientLanguageStatus;
	[ObservableProperty]
	private string appSubtitleText;
	[ObservableProperty]
	private string launcherLanguageText;
	[ObservableProperty]
	private string accountsSavedText;
	[ObservableProperty]
	private string addSaveAccountText;
	[ObservableProperty]
	private string modifyAccountText;
}
