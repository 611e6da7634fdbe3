using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Miroro.Launcher.Views;
/// <summary>The launcher UI and command surface.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Colours are 0xAARRGGBB; entry 3 has alpha 00, so it is fully transparent. Immutable brushes
    /// can be shared by every window and thread.
    /// </summary>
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
    /// Each build creates a new grid, so one static template can serve several item controls; seven
    /// items fill three rows.
    /// </summary>
    private static readonly ITemplate<Panel?> CompactTexturePanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    /// <summary>
    /// An empty Binding binds to the item itself, so its string form is shown; wrapping keeps long
    /// names inside the cell.
    /// </summary>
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

    /// <summary>
    /// Same three-column grid as the compact layout.
    /// </summary>
    private static readonly ITemplate<Panel?> DetailedTexturePanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

    /// <summary>
    /// Name and Detail are looked up by property name at runtime, so listed items must expose both.
    /// </summary>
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
