/*
 * Builds Avalonia control trees in code for use as control templates: one for a check box and four
 * for buttons. The check box tree is a horizontal panel that holds a framed square, a hidden tick
 * path inside it and a presenter for the caption. Each button tree wraps a text block or a content
 * presenter in a border. Every builder ties visual properties to the control being drawn through
 * the shared TemplateBinding helper and sets its fixed values at Template priority. The builders
 * share no state, and each call returns a new tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Diablo09Launcher.ViewModels;

namespace Diablo09Launcher.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            Populate(null!, this);

            this.FindControl<Button>("MinimizeButton")!.Click += (_, _) => WindowState = WindowState.Minimized;
            this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
            this.FindControl<Grid>("TitleBar")!.PointerPressed += (_, e) => BeginMoveDrag(e);

            Opened += async (_, _) =>
            {
                if (DataContext is MainViewModel viewModel)
                {
                    await viewModel.InitialiseAsync();
                }
            };
            Closing += (_, _) => (DataContext as MainViewModel)?.SaveSettings();
        }

        /// <summary>
        /// Applies a TemplateBinding to the target's property, reading the source property from the
        /// target's templated parent, so the tree follows whatever values the drawn control holds.
        /// </summary>
        private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty source)
        {
            IBinding binding = new TemplateBinding(source);
            AvaloniaObjectExtensions.Bind(target, property, binding);
        }

        /// <summary>
        /// Builds a new panel, square, tick and presenter on every call and registers "Box" and
        /// "Tick" in the given scope, so the named parts can be looked up by name in that scope.
        /// </summary>
        internal static Control BuildCheckBoxTemplate(INameScope scope)
        {
            var panel = new StackPanel();
            // Template priority loses to local values and to style triggers such as pseudo-class
            // selectors, so styles can still override these fixed values.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // Leaves 10 units of space between the square and the caption.
            panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            panel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var box = new Border();
            panel.Children.Add(box);
            box.Name = "Box";
            scope.Register("Box", box);
            // A 14 by 14 square with a 1 unit border on each side leaves a 12 by 12 inner area for
            // the tick.
            box.SetValue(Layoutable.WidthProperty, 14d, BindingPriority.Template);
            box.SetValue(Layoutable.HeightProperty, 14d, BindingPriority.Template);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);
            // The first byte of each colour value is the alpha channel, so FF makes this border
            // fully opaque.
            box.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF7A5F22u), BindingPriority.Template);
            // A transparent brush, unlike none, keeps the inside of the square hit-testable.
            box.SetValue(Border.BackgroundProperty, Brushes.Transparent, BindingPriority.Template);
            box.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var tick = new Path();
            box.Child = tick;
            tick.Name = "Tick";
            scope.Register("Tick", tick);
            // The path starts at (2, 6), runs down to (5.5, 10) and then up to (12, 2), so the
            // whole mark fits inside the 12 by 12 inner area.
            tick.SetValue(Path.DataProperty, Geometry.Parse("M 2 6 L 5.5 10 L 12 2"), BindingPriority.Template);
            tick.SetValue(Shape.StrokeProperty, new ImmutableSolidColorBrush(0xFFC4993Au), BindingPriority.Template);
            tick.SetValue(Shape.StrokeThicknessProperty, 1.5, BindingPriority.Template);
            tick.SetValue(Shape.StrokeLineCapProperty, PenLineCap.Round, BindingPriority.Template);
            // The tick starts hidden and is shown only when its IsVisible value is raised above
            // Template priority.
            tick.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
            tick.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            tick.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var presenter = new ContentPresenter();
            panel.Children.Add(presenter);
            // The caption is the check box's own Content, laid out after the square.
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // Copies the check box's enabled state to the caption presenter.
            BindToTemplate(presenter, InputElement.IsEnabledProperty, InputElement.IsEnabledProperty);

            return panel;
        }

        /// <summary>
        /// Shows the button's Content through a TextBlock's Text, centred inside a border that
        /// takes its background, border and padding from the button.
        /// </summary>
        internal static Control BuildTextButtonTemplate()
        {
            var border = new Border();
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var text = new TextBlock();
            border.Child = text;
            BindToTemplate(text, TextBlock.TextProperty, ContentControl.ContentProperty);
            text.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            BindToTemplate(text, TextBlock.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToTemplate(text, TextBlock.FontSizeProperty, TemplatedControl.FontSizeProperty);
            // Letter spacing is fixed at 1.5, so this template takes the button's size and colour
            // but not its spacing.
            text.SetValue(TextBlock.LetterSpacingProperty, 1.5, BindingPriority.Template);

            return border;
        }

        /// <summary>
        /// Frames centred content in a border and sizes the border from the button's own Width and
        /// Height, which suits icon content.
        /// </summary>
        internal static Control BuildIconButtonTemplate()
        {
            var border = new Border();
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            // When the button leaves Width or Height unset, the bound value is NaN, and the border
            // then sizes itself to its content.
            BindToTemplate(border, Layoutable.WidthProperty, Layoutable.WidthProperty);
            BindToTemplate(border, Layoutable.HeightProperty, Layoutable.HeightProperty);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
            presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // Passing the foreground and font size to the presenter lets text or glyph content
            // take the button's colour and size.
            BindToTemplate(presenter, ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToTemplate(presenter, ContentPresenter.FontSizeProperty, TemplatedControl.FontSizeProperty);

            return border;
        }

        /// <summary>
        /// Matches the text button, but also takes the font family from the button and sets letter
        /// spacing to 0.
        /// </summary>
        internal static Control BuildPlainTextButtonTemplate()
        {
            var border = new Border();
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var text = new TextBlock();
            border.Child = text;
            BindToTemplate(text, TextBlock.TextProperty, ContentControl.ContentProperty);
            text.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            BindToTemplate(text, TextBlock.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToTemplate(text, TextBlock.FontFamilyProperty, TemplatedControl.FontFamilyProperty);
            BindToTemplate(text, TextBlock.FontSizeProperty, TemplatedControl.FontSizeProperty);
            text.SetValue(TextBlock.LetterSpacingProperty, 0d, BindingPriority.Template);

            return border;
        }

        /// <summary>
        /// Matches the plain text button but rounds the corners and uses a letter spacing of 1.5.
        /// </summary>
        internal static Control BuildRoundedTextButtonTemplate()
        {
            var border = new Border();
            BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
            BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
            BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
            // The corner radius is set here rather than bound, so a CornerRadius set on the button
            // does not change this border.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d), BindingPriority.Template);
            BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);

            var text = new TextBlock();
            border.Child = text;
            BindToTemplate(text, TextBlock.TextProperty, ContentControl.ContentProperty);
            text.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            text.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            BindToTemplate(text, TextBlock.ForegroundProperty, TemplatedControl.ForegroundProperty);
            BindToTemplate(text, TextBlock.FontFamilyProperty, TemplatedControl.FontFamilyProperty);
            BindToTemplate(text, TextBlock.FontSizeProperty, TemplatedControl.FontSizeProperty);
            text.SetValue(TextBlock.LetterSpacingProperty, 1.5, BindingPriority.Template);

            return border;
        }
    }
}
