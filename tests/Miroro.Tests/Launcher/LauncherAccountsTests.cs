/*
 * Drives the accounts panel against the harness's account store. An add the server refuses leaves
 * the list unchanged, and a retry with the right password adds the account. An edit is verified
 * with the new server-side password, and removing a row brings back the main screen.
 */
using Avalonia.Headless.XUnit;

namespace Miroro.Tests.Launcher;

[Collection("launcher")]
public class LauncherAccountsTests
{
    [AvaloniaFact]
    public async Task TheAccountsPanelAddsAnAccountTheServerAcceptsEditsAndRemovesIt()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        await LauncherSignInTests.SignInAsync(vm, "joueur", "motdepasse");
        vm.OpenAccountsPanelCommand.Execute(null);

        vm.OpenAddAccountEditorCommand.Execute(null);
        vm.Username = "second";
        vm.Password = "faux";
        await vm.AddOrUpdateAccountCommand.ExecuteAsync(null);
        Assert.Equal(vm.Translate("account.invalidCredentials"), vm.AccountsPanelErrorText);
        Assert.Equal(["joueur"], vm.Accounts.Select(a => a.Username));
        vm.Password = "secret2";
        await vm.AddOrUpdateAccountCommand.ExecuteAsync(null);
        Assert.Equal(["joueur", "second"], vm.Accounts.Select(a => a.Username));

        // Le mot de passe change cote serveur : la modification est verifiee avec le nouveau.
        File.WriteAllText(harness.Accounts, File.ReadAllText(harness.Accounts).Replace("secret2", "secret3"));
        vm.SelectAccountForEditCommand.Execute(vm.Accounts.Single(a => a.Username == "second"));
        vm.Password = "secret3";
        await vm.AddOrUpdateAccountCommand.ExecuteAsync(null);
        // The editor closes only when the edit is accepted, so its closing shows the new password
        // passed verification.
        Assert.False(vm.IsAccountEditorOpen);
        vm.SelectAccountForEditCommand.Execute(vm.Accounts.Single(a => a.Username == "second"));
        // Reopening the editor shows the stored password, proving the edit saved secret3.
        Assert.Equal("secret3", vm.Password);
        vm.CloseAccountEditorCommand.Execute(null);

        vm.RemoveAccountFromRowCommand.Execute(vm.Accounts.Single(a => a.Username == "second"));
        Assert.Equal(["joueur"], vm.Accounts.Select(a => a.Username));
        Assert.True(vm.IsMainScreenVisible);
    }
}
