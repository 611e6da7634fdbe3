using Miroro.Launcher.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Microsoft.Win32.SafeHandles;
using System.Net.Http;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    private static readonly FuncControlTemplate<ContentControl> TextureCardTemplate = new((control, scope) =>
    {
        var presenter = new ContentPresenter();
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        var card = new Border
        {
            Name = "TextureCard",
            Background = new ImmutableSolidColorBrush(0xB3111824),
            BorderBrush = new ImmutableSolidColorBrush(0x2EFFFFFF),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Child = presenter
        };
        // Registering in the template's name scope lets the named part be looked up from the
        // control; a name alone would not be found.
        card.RegisterInNameScope(scope);
        card.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        return card;
    });

    private static readonly FuncControlTemplate<ContentControl> SocialLinkTemplate = new((control, scope) =>
    {
        // Pointer input goes to the surface rather than the icon and its box.
        var icon = new Path
        {
            Fill = new ImmutableSolidColorBrush(0xFFE9F2DC),
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false
        };
        // The icon shape comes from the control's Tag, which must hold a Geometry. With Tag null,
        // the button shows only its frame.
        icon.Bind(Path.DataProperty, new Binding("Tag")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
        });

        // The Viewbox scales any geometry to fit 22 by 22 and keeps its aspect ratio, so icon
        // paths can use any coordinate range.
        var iconBox = new Viewbox
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            Child = icon
        };

        var surface = new Border
        {
            Name = "SocialLinkSurface",
            Background = new ImmutableSolidColorBrush(0xB3111824),
            BorderBrush = new ImmutableSolidColorBrush(0x2EFFFFFF),
            BorderThickness = new Thickness(2),
            ClipToBounds = false,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = iconBox
        };
        surface.RegisterInNameScope(scope);
        // Corners come from the control. To look round, CornerRadius must be half the size, for
        // example 22 on a 44 by 44 control.
        surface.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        return surface;
    });

    private static readonly FuncControlTemplate<ContentControl> FramedContentTemplate = CreateFramedTemplate(true);

    private static readonly FuncControlTemplate<ContentControl> FramedContentAltTemplate = CreateFramedTemplate(true);

    private static readonly FuncControlTemplate<ContentControl> FramedContentNoPaddingTemplate = CreateFramedTemplate(false);

    /// <summary>
    /// With bindPadding false, the control's Padding is ignored and content sits against the
    /// border.
    /// </summary>
    private static FuncControlTemplate<ContentControl> CreateFramedTemplate(bool bindPadding)
    {
        return new FuncControlTemplate<ContentControl>((control, scope) =>
        {
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // Foreground is passed on so text in the content takes the control's colour.
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            var frame = new Border();
            frame.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            frame.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            frame.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            frame.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            if (bindPadding)
            {
                frame.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            }
            frame.Child = presenter;
            return frame;
        });
    }
}
