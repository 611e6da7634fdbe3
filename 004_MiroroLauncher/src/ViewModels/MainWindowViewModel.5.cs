using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Miroro.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
	[RelayCommand]
	private void ForgetPasswordFromRow(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// Captured before storage changes so the reload keeps the user's current selection. It
		// falls back to the row's account when nothing is selected.
		var selectedUsername = SelectedAccount?.Username ?? account.Username;
		_accountStorage.ForgetPassword(_state, account.Username);
		// The typed password is cleared only when the form shows this same account, trimmed and
		// case-insensitive.
		if (Username.Trim().Equals(account.Username, StringComparison.OrdinalIgnoreCase))
		{
			Password = "";
		}
		ReloadAccounts(selectedUsername);
		Status = string.Format(T("status.passwordForgotten"), account.Username);
	}

	/// <summary>Marque un compte donné comme défini par défaut (ligne du menu Compte).</summary>
	[RelayCommand]
	private void SetDefaultAccountFromRow(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		SelectedAccount = account;
		SetDefaultAccount();
	}

	/// <summary>Try to select (connect to) another account from the accounts panel.</summary>
	[RelayCommand]
	private void SelectAccountForConnection(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// Switching accounts is refused while any client runs, unless multiple clients are
		// allowed.
		if (!AllowMultipleClientsEffective && _gameLauncher.IsAnyClientRunning)
		{
			AccountsPanelErrorText = T("status.clientAlreadyRunning");
			return;
		}
		// The stored instance is used, not the row object passed in.
		SavedAccount? match = _state.Accounts.FirstOrDefault(x => x.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase));
		if (match == null)
		{
			return;
		}
		Disconnect();
		SelectSavedLoginAccount(match);
		CloseOverlay();
		Status = string.Format(T("status.accountSwitched"), match.Username);
	}

	[RelayCommand]
	private void SelectSavedLoginAccount(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		SelectedAccount = account;
		_accountStorage.SetCurrentAccount(_state, account.Username);
		ReloadAccounts(account.Username);
		LoadSelectedAccount();
	}

	[RelayCommand]
	private void RemoveSavedLoginAccount(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// Computed before removal, because ReloadAccounts below replaces SelectedAccount.
		bool wasSelectedAccount = SelectedAccount?.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase) ?? false;
		_launcherSessions.LogoutAsync(account.Username, TimeSpan.FromSeconds(5));
		_accountStorage.Remove(_state, account.Username);
		// State is re-read after each storage call so later checks see what was persisted. A
		// single remaining account becomes the current one.
		_state = _accountStorage.Load();
		if (_state.Accounts.Count == 1)
		{
			_accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
		}
		_state = _accountStorage.Load();
		ReloadAccounts(PickStartupUsername());
		if (_state.Accounts.Count == 0)
		{
			Username = "";
			Password = "";
			SelectedAccount = null;
			_selectedAccountOriginalUsername = "";
			return;
		}
		// With several accounts left and a different one removed, the form fields are left as they
		// were.
		if (_state.Accounts.Count == 1 || wasSelectedAccount)
		{
			LoadSelectedAccount();
		}
	}

	/// <summary>
	/// The selection falls back from the requested name, to the startup pick, to the first account,
	/// to empty. The stored last and default names are rewritten only when they differ from the
	/// result.
	/// </summary>
	private void ReloadAccounts(string selectedUsername)
	{
		_state = _accountStorage.Load();
		string currentUsername = _state.Accounts.Any(x => x.Username.Equals(selectedUsername, StringComparison.OrdinalIgnoreCase))
			? selectedUsername
			: PickStartupUsername();
		if (string.IsNullOrWhiteSpace(currentUsername))
		{
			currentUsername = _state.Accounts.FirstOrDefault()?.Username ?? "";
		}
		if (!string.IsNullOrWhiteSpace(currentUsername)
			&& (!_state.LastUsername.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)
				|| !_state.DefaultUsername.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)))
		{
			_accountStorage.SetCurrentAccount(_state, currentUsername);
			_state = _accountStorage.Load();
		}
		ApplyDefaultMarkers();
		Accounts = new ObservableCollection<SavedAccount>(_state.Accounts);
		// Looked up in the new collection so the selection refers to one of its items, not to an
		// older instance.
		SelectedAccount = Accounts.FirstOrDefault(x => x.Username.Equals(currentUsername, StringComparison.OrdinalIgnoreCase))
			?? Accounts.FirstOrDefault();
		OnPropertyChanged(nameof(ConnectedAccountText));
		OnPropertyChanged(nameof(UserMenuText));
		OnPropertyChanged(nameof(AccountsCountText));
		OnPropertyChanged(nameof(ActiveAccountsCountText));
		if (SelectedAccount == null)
		{
			Username = "";
			Password = "";
			_selectedAccountOriginalUsername = "";
		}
	}

	/// <summary>
	/// Priority is the default name, then the last name, then the most recent LastLoginUtc. The
	/// result is empty when there are no accounts.
	/// </summary>
	private string PickStartupUsername()
	{
		if (!string.IsNullOrWhiteSpace(_state.DefaultUsername) && _state.Accounts.Any(x => x.Username.Equals(_state.DefaultUsername, StringComparison.OrdinalIgnoreCase)))
		{
			return _state.DefaultUsername;
		}
		if (!string.IsNullOrWhiteSpace(_state.LastUsername) && _state.Accounts.Any(x => x.Username.Equals(_state.LastUsername, StringComparison.OrdinalIgnoreCase)))
		{
			return _state.LastUsername;
		}
		return _state.Accounts.OrderByDescending(x => x.LastLoginUtc).FirstOrDefault()?.Username ?? "";
	}

	private void ApplyDefaultMarkers()
	{
		EnsureSingleAccountSelection();
		foreach (SavedAccount account in _state.Accounts)
		{
			bool isDefault = !string.IsNullOrWhiteSpace(_state.LastUsername) && account.Username.Equals(_state.LastUsername, StringComparison.OrdinalIgnoreCase);
			account.IsDefault = isDefault;
		}
	}

	/// <summary>
	/// With no accounts, the stored names are cleared and saved only if one was set. With one
	/// account, it is forced current. With several, the startup pick is always written back.
	/// </summary>
	private void EnsureSingleAccountSelection()
	{
		if (_state.Accounts.Count == 0)
		{
			if (!string.IsNullOrWhiteSpace(_state.DefaultUsername) || !string.IsNullOrWhiteSpace(_state.LastUsername))
			{
				_state.DefaultUsername = "";
				_state.LastUsername = "";
				_accountStorage.Save(_state);
			}
			return;
		}
		if (_state.Accounts.Count == 1)
		{
			string remainingUsername = _state.Accounts[0].Username;
			if (!_state.DefaultUsername.Equals(remainingUsername, StringComparison.OrdinalIgnoreCase)
				|| !_state.LastUsername.Equals(remainingUsername, StringComparison.OrdinalIgnoreCase))
			{
				_accountStorage.SetCurrentAccount(_state, remainingUsername);
			}
			return;
		}
		string currentUsername = PickStartupUsername();
		if (string.IsNullOrWhiteSpace(currentUsername) || !_state.Accounts.Any(x => x.Username.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)))
		{
			// Safe to use First here because this branch is only reached with two or more
			// accounts.
			currentUsername = _state.Accounts.OrderByDescending(x => x.LastLoginUtc).First().Username;
		}
		_accountStorage.SetCurrentAccount(_state, currentUsername);
	}

	[RelayCommand(CanExecute = nameof(CanRunLogin))]
	private async Task Login()
	{
		// Only empty fields are filled. The stored password is used only when the typed name
		// matches the selected account.
		UseSelectedAccountIfNeeded();
		await LoginInternalAsync(showErrors: true);
	}

	[RelayCommand(CanExecute = nameof(CanRunLogin))]
	private async Task QuickLogin()
	{
		if (SelectedAccount == null)
		{
			Status = T("status.noAccountSelected");
			return;
		}
		// Overwrites whatever is typed with the selected account's data.
		LoadSelectedAccount();
		await LoginInternalAsync(showErrors: true);
	}

	private void UseSelectedAccountIfNeeded()
	{
		if (SelectedAccount == null)
		{
			return;
		}
		if (string.IsNullOrWhiteSpace(Username))
		{
			Username = SelectedAccount.Username;
		}
		if (Username.Trim().Equals(SelectedAccount.Username, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(Password))
		{
			Password = _accountStorage.GetPassword(SelectedAccount);
		}
	}

	private async Task LoginInternalAsync(bool showErrors)
	{
		// A Ticket call is already in flight; ignore the repeated press instead of stacking logins.
		if (IsLoginInProgress || IsLoginRateLimited)
		{
			return;
		}
		// Maintenance must block a new connection attempt, but only a deliberate login attempt reports why.
		if (IsMaintenance)
		{
			if (showErrors)
			{
				Status = string.IsNullOrWhiteSpace(MaintenanceMessage) ? T("maintenance.inProgress") : MaintenanceMessage;
			}
			return;
		}
		if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
		{
			if (showErrors)
			{
				Status = T("status.enterCredentials");
			}
			return;
		}

		try
		{
			string loginUsername = Username.Trim();
			string loginPassword = Password;
			// Cleared before the call so a failure or exception leaves play disabled.
			CanPlay = false;
			IsLoginInProgress = true;
			LoginButtonText = T("login.button.busy");
			Status = string.Empty;

			LoginResult result = await _authService.LoginAsync(loginUsername, loginPassword, CancellationToken.None);
			// Both a success flag and a non-empty token are required.
			if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
			{
				ApplyLoginFailure(result);
				return;
			}
			_launcherSessions.Store(loginUsername, result.SessionToken);
			CanPlay = true;
			_sessionInfoUsername = loginUsername;
			_sessionPassword = loginPassword;
			_sessionInfoTime = DateTime.Now;
			OnPropertyChanged(nameof(ConnectedAccountText));
			OnPropertyChanged(nameof(UserMenuText));
			SessionInfo = string.Format(T("status.sessionActive"), _sessionInfoUsername, _sessionInfoTime.ToString("HH:mm:ss"));
			Status = T("status.connected");
			await RefreshLauncherManifestAsync();
			// The account is saved only after a successful login and manifest refresh, and becomes
			// the default.
			_accountStorage.Upsert(_state, loginUsername, loginPassword, _config.RememberPasswords, setAsDefault: true);
			_accountStorage.SetCurrentAccount(_state, loginUsername);
			ReloadAccounts(loginUsername);
			// Reassigned after ReloadAccounts so the form shows the trimmed name that actually
			// logged in.
			Username = loginUsername;
			Password = loginPassword;
		}
		catch (Exception)
		{
			Status = T("login.error.unavailable");
		}
		finally
		{
			// Runs on every path, including the failure return, so the button never stays busy.
			IsLoginInProgress = false;
			LoginButtonText = T("login.button");
			UpdatePrimaryAction();
		}
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task CheckClient()
	{
		CurrentOperationText = T("update.stage.verification");
		await RunUpdateOperationAsync(T("update.check.start"), async cancellationToken =>
		{
			UpdateCheckResult result = await _clientUpdateService.CheckAsync(cancellationToken, true, false);
			Progress = 100;
			UpdateDetails = result.NeedUpdate
				? string.Format(T("update.check.missing"), result.MissingOrCorruptedFileCount, result.RemoteClientVersion)
				: string.Format(T("update.check.okDetails"), result.RemoteClientVersion);
			UpdateStatus = result.NeedUpdate ? T("update.check.required") : T("update.check.ok");
			_clientNeedsInstall = result.NeedInstall;
			_clientNeedsUpdate = result.NeedClientUpdate;
			_remoteClientVersion = result.RemoteClientVersion;
			_clientNeedsRepair = result.MissingOrCorruptedFileCount > 0;
			if (result.LocalVersionIsNewer)
			{
				UpdateStatus = T("update.localVersionNewer");
			}
		});
	}

	[RelayCommand(CanExecute = nameof(CanRepairClient))]
	private async Task RepairClient()
	{
		_clientProcessManager.LogLauncherEvent("REPAIR requested");
		if (!await TryBeginClientMaintenanceAsync("REPAIR"))
		{
			return;
		}

		try
		{
			// Returning here still runs the finally, so the gate is released even when the client
			// could not be closed.
			if (!await TryCloseClientForMaintenanceAsync("REPAIR"))
			{
				return;
			}
			_clientProcessManager.LogLauncherEvent("REPAIR start");
			CurrentOperationText = T("update.stage.repair");
			await RunUpdateOperationAsync(T("update.repair.start"), async cancellationToken =>
			{
				await _clientUpdateService.RepairAsync(cancellationToken);
				UpdateDetails = T("update.repair.done");
				_clientNeedsInstall = false;
				_clientNeedsUpdate = false;
				_clientNeedsRepair = false;
			});
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent("REPAIR failed error=" + ex.Message);
			Status = T("update.failed");
		}
		finally
		{
			EndClientMaintenance("REPAIR");
		}
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task ClearClientCache()
	{
		_clientProcessManager.LogLauncherEvent("CACHE_CLEAR requested");
		if (!await TryBeginClientMaintenanceAsync("CACHE_CLEAR"))
		{
			return;
		}

		try
		{
			if (!await TryCloseClientForMaintenanceAsync("CACHE_CLEAR"))
			{
				return;
			}
			_clientProcessManager.LogLauncherEvent("CACHE_CLEAR start");
			await _clientProcessManager.ClearClientCacheAsync(CancellationToken.None);
			Status = T("settings.clearCache.success");
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent("CACHE_CLEAR failed error=" + ex.Message);
			Status = T("settings.clearCache.failed");
		}
		finally
		{
			EndClientMaintenance("CACHE_CLEAR");
		}
	}

	private async Task<bool> TryBeginClientMaintenanceAsync(string action)
	{
		// A zero timeout makes this a try-acquire, so a second maintenance request is dropped and
		// logged, not queued. The gate is released only in EndClientMaintenance, which callers
		// reach only after this returns true.
		if (!await _clientMaintenanceGate.WaitAsync(0))
		{
			_clientProcessManager.LogLauncherEvent(action + " ignored maintenance_already_running");
			return false;
		}
		_isClientMaintenanceInProgress = true;
		IsSettingsPanelOpen = false;
		RepairClientCommand.NotifyCanExecuteChanged();
		ClearClientCacheCommand.NotifyCanExecuteChanged();
		_clientProcessManager.LogLauncherEvent(action + " accepted");
		return true;
	}

	private async Task<bool> TryCloseClientForMaintenanceAsync(string action)
	{
		try
		{
			if (_clientProcessManager.IsClientRunning())
			{
				Status = T("status.gameMustClose");
			}
			await _clientProcessManager.EnsureClientClosedAsync(CancellationToken.None);
			return true;
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent(action + " client_close_failed error=" + ex.Message);
			Status = T("client.close.failed");
			return false;
		}
	}

	private void EndClientMaintenance(string action)
	{
		_isClientMaintenanceInProgress = false;
		_clientMaintenanceGate.Release();
		RepairClientCommand.NotifyCanExecuteChanged();
		ClearClientCacheCommand.NotifyCanExecuteChanged();
		_clientProcessManager.LogLauncherEvent(action + " completed");
	}

	/// <summary>
	/// Refus de quitter pendant le téléchargement des textures : panneau Paramètres rouvert.
	/// Ne déclenche jamais l'arrêt — la fenêtre reste ouverte.
	/// </summary>
	public bool RefuseCloseDuringTextureDownload()
	{
		if (!IsHdModeBusy)
		{
			return false;
		}
		IsUserMenuOpen = false;
		IsLanguageMenuOpen = false;
		IsAccountsPanelOpen = false;
		IsSettingsPanelOpen = true;
		HdModeStatusText = T("settings.textures.busyClose");
		_logs.Launcher("CLOSE refused: texture pack download in progress");
		return true;
	}

	public async Task ShutdownAsync()
	{
		// A rate-limit wait must not delay process shutdown.
		_loginRateLimitCts?.Cancel();
		_loginRateLimitCts?.Dispose();
		_loginRateLimitCts = null;
		// Demande l'arrêt des opérations (update/download/install). Ne jette pas.
		_updateCts?.Cancel();

		// Attente du finally de RunUpdateOperationAsync, seul endroit qui résout le TCS.
		// Si rien n'a répondu après 5 s, on logge et on quitte.
		if (_updateCompletion != null)
		{
			try
			{
				await _updateCompletion.Task.WaitAsync(TimeSpan.FromSeconds(5));
			}
			catch (TimeoutException)
			{
				_clientUpdateService.LogWatchdogStall("LAUNCHER_CLOSE", TimeSpan.FromSeconds(5));
			}
			catch (OperationCanceledException)
			{
			}
		}

		_clientProcessManager.LogLauncherEvent("LAUNCHER_CLOSE");
		_logs.Launcher("CLOSE requested");
		// Close the game client before the launcher sessions are logged out.
		await _clientProcessManager.EnsureClientClosedAsync(CancellationToken.None);
		// Logout is bounded to 2 s so a slow server cannot hold the exit. Settings and accounts
		// are saved after it.
		await _launcherSessions.LogoutAllAsync(TimeSpan.FromSeconds(2));
		_launcherSessions.Dispose();
		_zaapLocal.Stop();
		_zaapProxy.Stop();
		_clientConfigResponder.Stop();
		SaveCurrentSettings();
		_accountStorage.Save(_state);
		_discordPresence.Dispose();
		_clientProcessManager.LogLauncherEvent("LAUNCHER_EXIT");
		_logs.Launcher("EXIT");
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task InstallClient()
	{
		// The same command serves install and update. The label follows the current primary
		// action.
		string action = _primaryActionKind == "update" ? "UPDATE" : "INSTALL";
		_clientProcessManager.LogLauncherEvent(action + " requested");
		if (!await TryBeginClientMaintenanceAsync(action))
		{
			return;
		}

		try
		{
			if (!await TryCloseClientForMaintenanceAsync(action))
			{
				return;
			}
			CurrentOperationText = _primaryActionKind == "update" ? T("update.stage.update") : T("update.stage.installation");
			await RunUpdateOperationAsync(T("update.install.start"), async cancellationToken =>
			{
				await _clientUpdateService.InstallOrUpdateAsync(cancellationToken);
				UpdateDetails = T("update.install.done");
				_clientNeedsInstall = false;
				_clientWarmup.Restart(_gameLauncher.ResolveClientDirectory());
				_clientNeedsUpdate = false;
				_clientNeedsRepair = false;
			});
		}
		finally
		{
			EndClientMaintenance(action);
		}
	}

	[RelayCommand(CanExecute = nameof(IsUpdateBusy))]
	private void CancelUpdate()
	{
		// Cancels the whole operation, including retries and the pause between them, not just the
		// current attempt.
		_updateCts?.Cancel();
		UpdateStatus = T("update.cancel.requested");
	}

	private async Task RunUpdateOperationAsync(string startStatus, Func<CancellationToken, Task> operation)
	{
		// A second request while busy only reports it. It does not replace the running operation's
		// token or completion source.
		if (IsUpdateBusy)
		{
			UpdateStatus = T("update.busy");
			return;
		}

		try
		{
			IsUpdateBusy = true;
			_updateCts = new CancellationTokenSource();
			// Complétion déterministe : le finally suivant est le SEUL endroit qui résout ce TCS.
			_updateCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			Progress = 0;
			StageProgress = 0;
			UpdateDetails = "";
			UpdateStatus = startStatus;

			// Réseau robuste : en cas de stall (EOF réseau, watchdog), on retente.
			const int maxAttempts = 4;
			// Up to 4 attempts. Each one runs under its own token linked to _updateCts, so a
			// watchdog stall cancels only that attempt while a user cancel reaches every attempt.
			// A stall on attempt 4 is not caught by the retry filters and ends in the outer
			// handlers.
			for (int attempt = 1; attempt <= maxAttempts; attempt++)
			{
				using CancellationTokenSource attemptCts = CancellationTokenSource.CreateLinkedTokenSource(_updateCts.Token);
				bool watchdogStalled = false;
				Task watchdog = Task.Run(async () =>
				{
					while (!attemptCts.IsCancellationRequested)
					{
						await Task.Delay(TimeSpan.FromSeconds(5), attemptCts.Token);
						TimeSpan idle = DateTime.UtcNow - _clientUpdateService.LastActivityUtc;
						// Idle is measured from the service's last activity and polled every 5 s,
						// so a stall is seen up to 5 s late. With a 30 s limit, an idle time of 32
						// s found at a poll cancels the attempt.
						TimeSpan limit = CurrentOperationText.Contains("TELECHARGEMENT", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(60);
						if (idle >= limit)
						{
							watchdogStalled = true;
							_clientUpdateService.LogWatchdogStall(CurrentOperationText, idle);
							attemptCts.Cancel();
							break;
						}
					}
				}, attemptCts.Token);

				try
				{
					await Task.Run(() => operation(attemptCts.Token), attemptCts.Token);
					// Success leaves the loop. Progress reaches 100 only on this path.
					break;
				}
				catch (OperationCanceledException) when (watchdogStalled && !_updateCts.IsCancellationRequested && attempt < maxAttempts)
				{
					UpdateStatus = string.Format(T("update.retry.auto"), attempt + 1);
					UpdateDetails = T("update.watchdogResume");
				}
				catch (UpdateException ex) when (ex.Kind == UpdateErrorKind.NetworkStalled && !_updateCts.IsCancellationRequested && attempt < maxAttempts)
				{
					_logs.Launcher($"UPDATE network stalled, automatic resume {attempt + 1}/{maxAttempts}");
					UpdateStatus = string.Format(T("update.retry.auto"), attempt + 1);
					UpdateDetails = T("update.error.NetworkStalled");
					// This wait uses the whole-operation token, so a cancel during the 15 s pause
					// exits through the outer cancel handler.
					await Task.Delay(TimeSpan.FromSeconds(15), _updateCts.Token);
				}
				finally
				{
					// Stops the watchdog loop and waits for it, so no watchdog outlives its
					// attempt or touches a disposed source when the next attempt starts.
					attemptCts.Cancel();
					try { await watchdog; } catch (OperationCanceledException) { }
				}
			}

			Progress = 100;
			StageProgress = 100;
		}
		catch (OperationCanceledException)
		{
			UpdateStatus = T("update.cancelled");
		}
		catch (UpdateException ex)
		{
			// The detail is appended only when it is non-empty.
			_logs.Launcher($"UPDATE failed kind={ex.Kind} {ex.Message}{(ex.Detail.Length > 0 ? " [" + ex.Detail + "]" : "")}");
			UpdateStatus = ex.Kind == UpdateErrorKind.Cancelled ? T("update.cancelled") : T("update.error." + ex.Kind);
			// Erreur antivirus/droits fichier : panneau dédié avec action, à la place du panneau d'erreur générique.
			if (ex.Kind is UpdateErrorKind.AccessDenied or UpdateErrorKind.InstallPermissionDenied)
			{
				OuvrirPanneauAntivirus(TexteFichiersBloques(ex));
			}
			else if (ex.Kind != UpdateErrorKind.Cancelled)
			{
				OuvrirPanneauErreur(UpdateStatus);
			}
			// Disk space errors get their own detail text. Access-denied and file-locked errors
			// clear it, and other kinds keep whatever the operation last wrote.
			UpdateDetails = ex.Kind == UpdateErrorKind.InsufficientDiskSpace ? DetailEspaceDisque(ex)
				: ex.Kind == UpdateErrorKind.AccessDenied || ex.Kind == UpdateErrorKind.FileLocked ? ""
				: UpdateDetails;
		}
		catch (Exception ex)
		{
			_logs.Launcher($"UPDATE failed unexpected {ex.GetType().Name} {ex.Message}");
			UpdateStatus = T("update.failed");
			OuvrirPanneauErreur(UpdateStatus);
		}
		finally
		{
			// Seul endroit qui résout le TCS de complétion, après l'annulation et le nettoyage ci-dessus ;
			// sans cela ShutdownAsync attendrait systématiquement ses 5 s.
			_updateCompletion?.TrySetResult();
			_updateCts?.Dispose();
			_updateCts = null;
			_updateCompletion = null;
			IsUpdateBusy = false;
			// State must be derived before the UI action catalog is rebuilt.
			RefreshClientStatus();
			if (_gameLauncher.ClientExists())
			{
				ApplyGlobalLanguageToClientIfAvailable();
			}
			UpdatePrimaryAction();
		}
	}
}
