using Miroro.Launcher;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Miroro.Update;

namespace Miroro.Launcher.Views;

public partial class MainWindow : Window
{
    private static Control BuildPaddedContentTemplate(TemplatedControl owner, INameScope scope)
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        // Padding becomes the presenter's margin, so the content is inset inside the border and
        // background.
        presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }

    /// <summary>
    /// Same as the padded template, but Padding is not bound, so content sits flush against the
    /// border.
    /// </summary>
    private static Control BuildContentTemplate(TemplatedControl owner, INameScope scope)
    {
        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var presenter = new ContentPresenter();
        border.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return border;
    }

    /// <summary>
    /// Builds one saved-login row. The bindings resolve against the inherited DataContext, so each
    /// item needs a Username property.
    /// </summary>
    private Control BuildSavedLoginRow(object? item, INameScope scope)
    {
        // The account button fills the star column and the delete button sizes to its content. The
        // 6 bottom margin spaces rows 48 apart.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)),
            },
            Height = 42d,
            Margin = new Thickness(0d, 0d, 0d, 6d),
        };

        var accountButton = new Button();
        row.Children.Add(accountButton);
        accountButton.Classes.Add("saved-login-row");
        accountButton.Bind(ContentControl.ContentProperty, new Binding("Username"));
        accountButton.AddHandler(Button.ClickEvent, SavedLoginAccountButton_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        accountButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        accountButton.HorizontalContentAlignment = HorizontalAlignment.Left;

        var deleteButton = new Button();
        row.Children.Add(deleteButton);
        // The delete button goes in the auto column. The account button stays in column 0 by
        // default.
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Classes.Add("saved-login-delete");
        deleteButton.AddHandler(Button.ClickEvent, SavedLoginDeleteButton_OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        deleteButton.Margin = new Thickness(8d, 0d, 0d, 0d);
        deleteButton.VerticalAlignment = VerticalAlignment.Center;

        // Each stroke is inset 0.9 from the 10x10 box, which is half the 1.8 stroke thickness, so
        // the round caps reach exactly 0 and 10 and stay inside the bounds. Stretch.None keeps
        // these coordinates unscaled.
        var cross = new Path
        {
            Data = Geometry.Parse("M 0.9,0.9 L 9.1,9.1 M 9.1,0.9 L 0.9,9.1"),
            Width = 10d,
            Height = 10d,
            Stretch = Stretch.None,
        };
        deleteButton.Content = cross;
        // The stroke follows the enclosing button's Foreground, so any foreground set by the
        // saved-login-delete styles also recolours the cross.
        cross.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) },
        });
        cross.StrokeThickness = 1.8;
        cross.StrokeLineCap = PenLineCap.Round;
        cross.HorizontalAlignment = HorizontalAlignment.Center;
        cross.VerticalAlignment = VerticalAlignment.Center;
        // Pointer hits go to the delete button itself rather than to the path.
        cross.IsHitTestVisible = false;

        return row;
    }
}
