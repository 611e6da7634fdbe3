using System.IO.Pipes;
using Miroro.Launcher.Localization;
using Miroro.Launcher.Policy;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using AWindow = Avalonia.Controls.Window;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    private static readonly IBrush AccountActionBackgroundBrush = new ImmutableSolidColorBrush(0xFF1C2532u);
    private static readonly IBrush AccountActionHoverBrush = new ImmutableSolidColorBrush(0xFF2D384Au);
    private static readonly IBrush AccountActionForegroundBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush AccountActionBorderBrush = new ImmutableSolidColorBrush(0xFF243044u);

    /// <summary>
    /// Row controls have the account item as their DataContext, so texts and commands on the
    /// window's view model are reached through the ancestor Window. Paths must therefore start with
    /// "DataContext.".
    /// </summary>
    private static Binding WindowBinding(string path) =>
        new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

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
        // The empty binding passes the row's own account item to the command as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Control BuildAccountRow()
    {
        // The star column takes whatever width the fixed button columns leave, and long user names
        // are trimmed with an ellipsis.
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

        // It is disabled and has no command, so it only marks the account as in use.
        var currentPill = new Button
        {
            IsEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This shares column 1 with the use pill. The IsLaunchSelected and IsNotLaunchSelected
        // bindings decide which of the two is visible.
        Grid.SetColumn(currentPill, 1);
        currentPill.Classes.Add("account-select-pill");
        currentPill.Classes.Add("selected");
        currentPill.Bind(ContentControl.ContentProperty, WindowBinding("DataContext.AccountCurrentText"));
        currentPill.Bind(Visual.IsVisibleProperty, new Binding("IsLaunchSelected"));
        grid.Children.Add(currentPill);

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

    private void DateComboBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The list toggles on release, so a second click closes an open drop-down.
        if (sender is ComboBox combo)
            combo.IsDropDownOpen = !combo.IsDropDownOpen;
    }

    private void UpdateFixAccountButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // This runs only while IsLaunchSelected is true and the command reports it can execute.
        if (DataContext is MainWindowViewModel { IsLaunchSelected: true } vm
            && vm.FixFromUpdateDialogCommand.CanExecute(null))
            vm.FixFromUpdateDialogCommand.Execute(null);
    }

    private void AccountModalScrim_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border) return;
        var point = e.GetPosition(border);
        var modalBounds = AccountModalHost.Bounds;
        if (!modalBounds.Contains(point) && DataContext is MainWindowViewModel vm)
        {
            if (vm.CancelAccountEditCommand.CanExecute(null))
                vm.CancelAccountEditCommand.Execute(null);
            // The press is marked handled even when cancel cannot run, so a press outside the
            // modal never reaches controls beneath the scrim.
            e.Handled = true;
        }
    }

    private void AccountExpiryFilledWheelSink_OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // The wheel clears the expiry only while the edit modal is open and an expiry is filled.
        // It is marked handled so the wheel does not also scroll.
        if (DataContext is not MainWindowViewModel { ShowAccountEditModal: true, IsAccountExpiryFilled: true } vm)
            return;
        vm.ClearAccountExpiryDate();
        e.Handled = true;
    }
}
