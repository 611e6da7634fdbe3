using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Miroro.Launcher.ViewModels;
using Miroro.Launcher.Views;

namespace Miroro.Launcher;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // La fenetre gere elle-meme sa fermeture (confirmation, arret du view-model) ;
            // l'application s'arrete quand elle se ferme, meme si une notification reste ouverte.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Le view-model se cree ici, sur le thread de l'interface, une fois Avalonia demarre.
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
