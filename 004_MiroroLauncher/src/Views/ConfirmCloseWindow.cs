using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Miroro.Launcher.ViewModels;

namespace Miroro.Launcher.Views;

/// <summary>
/// Demande de confirmation avant de quitter le launcher alors qu'un jeu tourne.
/// Vrai seulement quand l'utilisateur choisit Quitter.
/// </summary>
internal sealed class ConfirmCloseWindow : Window
{
    private bool _quitter;

    private ConfirmCloseWindow(MainWindowViewModel viewModel)
    {
        Title = viewModel.Translate("close.confirm.title");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.Parse("#10151D"));

        var quitButton = new Button { Content = viewModel.Translate("close.confirm.quit") };
        quitButton.Classes.Add("danger");
        quitButton.Click += (_, _) =>
        {
            _quitter = true;
            Close();
        };
        // Echap vaut Annuler ; fermer la fenetre aussi.
        var cancelButton = new Button { Content = viewModel.Translate("close.confirm.cancel"), IsCancel = true };
        cancelButton.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = viewModel.Translate("close.confirm.title"),
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White
                },
                new TextBlock
                {
                    Text = viewModel.Translate("close.confirm.message"),
                    MaxWidth = 380,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#C9D2DC"))
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancelButton, quitButton }
                }
            }
        };
    }

    public static async Task<bool> ConfirmAsync(Window owner, MainWindowViewModel viewModel)
    {
        var dialog = new ConfirmCloseWindow(viewModel);
        if (owner.IsVisible)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            await dialog.ShowDialog(owner);
            return dialog._quitter;
        }
        // Quitter depuis la zone de notification : la fenetre principale est cachee et
        // ShowDialog refuse un proprietaire invisible. La demande s'ouvre alors seule,
        // au premier plan, et la reponse arrive a sa fermeture.
        var fermee = new TaskCompletionSource<bool>();
        dialog.Closed += (_, _) => fermee.TrySetResult(dialog._quitter);
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Topmost = true;
        dialog.Show();
        return await fermee.Task;
    }
}
