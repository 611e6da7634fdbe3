using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each template runs its factory once per control it is applied to, so every control gets its
    /// own tree and no parts are shared.
    /// </summary>
    private static readonly FuncControlTemplate PaddedContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: true, bindForeground: true));

    private static readonly FuncControlTemplate ContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: true));

    private static readonly FuncControlTemplate SettingsCheckRowTemplate =
        new((_, scope) => CreateSettingsCheckRow(scope));

    private static readonly FuncControlTemplate AlternateContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: true));

    /// <summary>
    /// With no Foreground binding, the presenter takes its text colour from normal property
    /// inheritance instead.
    /// </summary>
    private static readonly FuncControlTemplate PlainContentBorderTemplate =
        new((_, _) => CreateContentBorder(bindPadding: false, bindForeground: false));

    private static Control CreateContentBorder(bool bindPadding, bool bindForeground)
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        // Without this binding, the control's Padding is ignored and content sits flush against
        // the border.
        if (bindPadding)
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        if (bindForeground)
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        // The control's content alignment positions the presenter inside the border.
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }

    private static Control CreateSettingsCheckRow(INameScope scope)
    {
        var surface = new Border
        {
            Name = "SettingsCheckRowSurface",
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(6, 5, 6, 5),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Styles and code find template parts through this name scope, so each registered string
        // must match the part's Name.
        scope.Register("SettingsCheckRowSurface", surface);
        surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        // The 18 px first column matches the indicator's width; the content takes the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        surface.Child = grid;

        // The 2 px ring is drawn by the inset shadow, so BorderBrush has no effect while
        // BorderThickness stays 0.
        var indicator = new Border
        {
            Name = "SettingsCheckIndicator",
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromUInt32(0xFF111820)),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF3A475C)),
            BorderThickness = new Thickness(0),
            BoxShadow = BoxShadows.Parse("inset 0 0 0 2 #3D4A60"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        grid.Children.Add(indicator);
        scope.Register("SettingsCheckIndicator", indicator);

        // With Stretch.None, the path coordinates are in the indicator's own 18×18 space. The mark
        // stays hidden until a style or code shows it, and it passes clicks through to the row.
        var checkMark = new Path
        {
            Name = "SettingsCheckMark",
            Data = Geometry.Parse("M 4.6,9.4 L 7.7,12.4 L 13.6,5.9"),
            Width = 18,
            Height = 18,
            Stretch = Stretch.None,
            Stroke = new SolidColorBrush(Color.FromUInt32(0xFF0B1606)),
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsVisible = false,
            IsHitTestVisible = false
        };
        indicator.Child = checkMark;
        scope.Register("SettingsCheckMark", checkMark);

        // The label passes clicks through, so a click anywhere on the row lands on the surface.
        var presenter = new ContentPresenter
        {
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        grid.Children.Add(presenter);
        Grid.SetColumn(presenter, 1);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

        return surface;
    }
}
