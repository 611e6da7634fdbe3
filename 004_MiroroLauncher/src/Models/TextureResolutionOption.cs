using CommunityToolkit.Mvvm.ComponentModel;

namespace Miroro.Launcher.Models;

/// <summary>
/// Une ligne du choix de résolution des textures ("1x", "2x", "4x"). Le libellé est recalculé par
/// le view-model (taille, état) pendant que la liste est affichée, d'où la notification.
/// </summary>
public sealed partial class TextureResolutionOption : ObservableObject
{
    public string Id { get; init; } = "";

    [ObservableProperty]
    private string label = "";
}
