/*
 * Builds the launcher's main window in code, with no markup. Populate first sets up a borderless,
 * transparent, centred window. It then adds styles that restyle checkboxes and the "seg", "icon",
 * "secondary", "action" and "wctl" button classes. Next it assembles a title bar, a scrolling
 * settings column and a fixed right-hand column of links, notices, version status and launch
 * buttons. The controls reach data and commands only through path bindings, resolved against
 * whatever DataContext they inherit. Static factories below supply brushes, headers, dividers,
 * fades, link buttons and control templates. Named controls go into one NameScope, which is
 * attached to the window and completed only after the whole tree exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Diablo09Launcher.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills in the given window: properties first, then styles, then the control tree, then
        /// the name scope. Styles are added before the content so they are already in the window's
        /// style list when the tree is attached. The method returns nothing; all its effects land
        /// on the window passed in.
        /// </summary>
        private static void Populate(System.IServiceProvider serviceProvider, MainWindow window)
        {
            // Collects the controls registered below by name. It is attached to the window and
            // completed only at the very end of this method.
            var nameScope = new NameScope();
            // The font must already be reachable from the window's resources as a FontFamily, or
            // this cast fails. The one instance is shared by every style and control below that
            // sets a font family.
            var cinzelFont = (FontFamily)window.FindResource("CinzelFont")!;

            // 1024 by 600 is only the starting size; CanResize lets the user change it.
            window.Title = "Diablo 09";
            window.Width = 1024d;
            window.Height = 600d;
            window.CanResize = true;
            // With no system decorations there is no OS title bar or frame. The TitleBar grid and
            // the two "wctl" buttons built below stand in for them.
            window.SystemDecorations = SystemDecorations.None;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A transparent window background, together with the transparency hint, lets the area
            // outside the root Border's 4-pixel rounded corners stay see-through where the
            // platform honours the hint.
            window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            window.Background = Brushes.Transparent;

            // Base look for every CheckBox, including the replacement template built with the
            // template's own name scope. The styles that follow select template parts named "Box"
            // (a Border) and "Tick" (a Path). Whatever template is in use needs parts with those
            // names and types, or the checked and disabled looks never appear.
            window.Styles.Add(new Style(x => x.OfType<CheckBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                    new Setter(TemplatedControl.FontFamilyProperty, cinzelFont),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>((_, scope) => BuildCheckBoxTemplate(scope))),
                }
            });
            // Reaches into the template of a checked CheckBox to show the Tick path. This only
            // works if the template sets the tick's own visibility at a lower priority than style
            // setters.
            window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":checked").Template().OfType<Avalonia.Controls.Shapes.Path>().Name("Tick"))
            {
                Setters =
                {
                    new Setter(Visual.IsVisibleProperty, true),
                }
            });
            // A checked box gets a filled background and a gold-toned border in the same colour
            // value the tick uses in CreateCheckBoxTemplate.
            window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":checked").Template().OfType<Border>().Name("Box"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, CreateBrush(4279897603u)),
                    new Setter(Border.BorderBrushProperty, CreateBrush(4291074362u)),
                }
            });
            // Disabled checkboxes dim their caption to half opacity. The always-disabled "Window
            // Mode" box in the settings panel is drawn with this style and the next one.
            window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.5),
                }
            });
            // The box itself fades a little further than the caption: 0.4 against 0.5.
            window.Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":disabled").Template().OfType<Border>().Name("Box"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.4),
                }
            });

            // Segmented toggle buttons, used for the renderer choice. The large padding (28 by 14)
            // gives both halves of the split a tall, wide hit area.
            window.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4279043843u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4286213721u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4280950538u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(28d, 14d, 28d, 14d)),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>((_, _) => BuildTextButtonTemplate())),
                }
            });
            // Added after the base "seg" style, so for a checked button these brushes replace the
            // base ones. The checked background is the same colour value the "action" button uses
            // at rest.
            window.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":checked"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4280029189u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4291074362u)),
                }
            });
            // Added last of the three "seg" styles, so a hovered, checked button takes this border
            // brush rather than the checked one. The foreground is the same value in both styles,
            // so hovering changes only the border.
            window.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("seg").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4286209826u)),
                }
            });

            // Square 40 by 40 icon buttons with zero padding and centred content. They are used in
            // the loot filter row, where the ComboBox's 40-pixel minimum height matches them.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("icon"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4286213721u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4280950538u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(Layoutable.WidthProperty, 40d),
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.FontSizeProperty, 17d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => BuildIconButtonTemplate())),
                }
            });
            // On hover the foreground and border both switch to the accent colour value also used
            // for the title text.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("icon").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4291074362u)),
                }
            });

            // Outlined text buttons with a transparent fill. CreateLinkButton uses this class for
            // the community and support links.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4280950538u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16d, 12d, 16d, 12d)),
                    new Setter(TemplatedControl.FontFamilyProperty, cinzelFont),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => BuildPlainTextButtonTemplate())),
                }
            });
            // Hover keeps the fill transparent and recolours only the text and the outline.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("secondary").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4286209826u)),
                }
            });

            // Filled accent button, used for "CHECK FOR UPDATES". It has the same padding and font
            // as "secondary" but a different template builder.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("action"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4280029189u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16d, 12d, 16d, 12d)),
                    new Setter(TemplatedControl.FontFamilyProperty, cinzelFont),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => BuildRoundedTextButtonTemplate())),
                }
            });
            // Hover swaps the fill to the darker value used as the unchecked "seg" background,
            // reversing the at-rest look.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("action").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4279043843u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4291074362u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4286209826u)),
                }
            });

            // Window-control buttons (minimise and close). They match the 40 by 40 size of "icon"
            // but have no border thickness, and they reuse the same icon template builder.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("wctl"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4286213721u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(Layoutable.WidthProperty, 40d),
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((_, _) => BuildIconButtonTemplate())),
                }
            });
            // Hover only brightens the glyph; there is no background change for plain window
            // controls.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("wctl").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                }
            });
            // The close button carries both "wctl" and "close", so it matches this style and the
            // plain "wctl" hover style. This one is added later and also sets a background, so the
            // close button alone gets a coloured fill on hover.
            window.Styles.Add(new Style(x => x.OfType<Button>().Class("wctl").Class("close").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4286190869u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                }
            });

            // Stretches horizontally so the filter ComboBox fills the star column of its grid.
            // MinHeight 40 lines it up with the icon buttons beside it.
            window.Styles.Add(new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4279043843u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                    new Setter(TemplatedControl.BorderBrushProperty, CreateBrush(4280950538u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                    new Setter(TemplatedControl.FontFamilyProperty, cinzelFont),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 6d, 10d, 6d)),
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                }
            });
            // Drop-down items share the ComboBox's dark background and font, so the popup list
            // matches the closed box.
            window.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, CreateBrush(4279043843u)),
                    new Setter(TemplatedControl.ForegroundProperty, CreateBrush(4292727996u)),
                    new Setter(TemplatedControl.FontFamilyProperty, cinzelFont),
                    new Setter(TemplatedControl.FontSizeProperty, 16d),
                }
            });
            // Default text look for every TextBlock in the window. Values set directly on a
            // TextBlock outrank style setters, so the section headers (12 pt) and the title (24
            // pt) keep their own sizes.
            window.Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, CreateBrush(4292727996u)),
                    new Setter(TextBlock.FontFamilyProperty, cinzelFont),
                    new Setter(TextBlock.FontSizeProperty, 16d),
                }
            });

            // No command or click handler is attached here. The button is registered under its
            // name so other code can find it through the window's name scope.
            var minimizeButton = new Button
            {
                Classes = { "wctl" },
                Name = "MinimizeButton",
                Content = "—",
                [ToolTip.TipProperty] = "Minimise",
            };
            // Registration has to happen before nameScope.Complete() at the end of Populate.
            nameScope.Register("MinimizeButton", minimizeButton);

            // The extra "close" class is what selects the coloured hover background defined in the
            // styles above.
            var closeButton = new Button
            {
                Classes = { "wctl", "close" },
                Name = "CloseButton",
                Content = "✕",
                [ToolTip.TipProperty] = "Close",
            };
            nameScope.Register("CloseButton", closeButton);

            // Spans the full width in row 0 of the root grid. A transparent rather than null
            // background makes the whole bar, including its empty areas, receive pointer input.
            var titleBar = new Grid
            {
                [Grid.RowProperty] = 0,
                Name = "TitleBar",
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Background = Brushes.Transparent,
                Children =
                {
                    new Border
                    {
                        // Draws only a 1-pixel bottom edge across both columns. It uses a
                        // horizontal edge fade, so the line is solid in the middle and fades out
                        // toward the left and right ends.
                        [Grid.ColumnSpanProperty] = 2,
                        BorderThickness = new Thickness(0d, 0d, 0d, 1d),
                        BorderBrush = CreateEdgeFade(new RelativePoint(1d, 0d, RelativeUnit.Relative)),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(20d, 15d, 0d, 15d),
                        Spacing = 12d,
                        IsHitTestVisible = false,
                        Children =
                        {
                            new TextBlock
                            {
                                // The title text turns off hit testing through its parent
                                // StackPanel, so pointer presses over the title reach the TitleBar
                                // grid itself.
                                FontFamily = cinzelFont,
                                FontSize = 24d,
                                LetterSpacing = 4d,
                                Foreground = CreateBrush(4291074362u),
                                VerticalAlignment = VerticalAlignment.Center,
                                Inlines =
                                {
                                    new Run("DIABLO") { FontWeight = FontWeight.Bold },
                                    " ",
                                    new Run("09"),
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { minimizeButton, closeButton },
                    },
                },
            };
            // Registered so the title bar, like the two window buttons, can be found by name once
            // the scope is attached.
            nameScope.Register("TitleBar", titleBar);

            // Spacing is 0, so every vertical gap comes from margins. For example, a section gets
            // a 10-pixel header margin, a 16-pixel divider margin and a 24-pixel margin under its
            // last control.
            var settingsPanel = new StackPanel
            {
                Margin = new Thickness(28d, 24d, 28d, 20d),
                Spacing = 0d,
                Children =
                {
                    CreateSectionHeader("LAUNCH FLAGS", cinzelFont),
                    CreateDivider(16d),
                    new CheckBox
                    {
                        Content = "Use D2GL",
                        [!ToggleButton.IsCheckedProperty] = new Binding("UseD2GL"),
                        Margin = new Thickness(0d, 0d, 0d, 24d),
                    },
                    new StackPanel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("UseD2GL"),
                        Children =
                        {
                            CreateSectionHeader("RENDERER ENGINE", cinzelFont),
                            CreateDivider(16d),
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                                Margin = new Thickness(0d, 0d, 0d, 24d),
                                Children =
                                {
                                    new ToggleButton
                                    {
                                        // Each segment binds IsChecked one-way from Glide. The
                                        // button then shows the current choice but never writes it
                                        // back; the bound command does the selection instead.
                                        // IsChecked otherwise binds two-way by default. With Glide
                                        // true, GLIDE shows checked, and DIRECT DRAW, through
                                        // BoolConverters.Not, shows unchecked.
                                        [Grid.ColumnProperty] = 0,
                                        Classes = { "seg" },
                                        Content = "GLIDE",
                                        [!ToggleButton.IsCheckedProperty] = new Binding("Glide") { Mode = BindingMode.OneWay },
                                        [!Button.CommandProperty] = new Binding("SelectGlideCommand"),
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        CornerRadius = new CornerRadius(2d, 2d, 2d, 2d),
                                    },
                                    new ToggleButton
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "seg" },
                                        Content = "DIRECT DRAW",
                                        [!ToggleButton.IsCheckedProperty] = new Binding("Glide") { Converter = BoolConverters.Not, Mode = BindingMode.OneWay },
                                        [!Button.CommandProperty] = new Binding("SelectDirectDrawCommand"),
                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                        CornerRadius = new CornerRadius(2d, 2d, 2d, 2d),
                                    },
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("UseD2GL") { Converter = BoolConverters.Not },
                        Children =
                        {
                            CreateSectionHeader("DISPLAY", cinzelFont),
                            CreateDivider(16d),
                            new CheckBox
                            {
                                Content = "Window Mode",
                                IsChecked = true,
                                IsEnabled = false,
                                Margin = new Thickness(0d, 0d, 0d, 10d),
                            },
                            new CheckBox
                            {
                                Content = "No Fixed Aspect",
                                [!ToggleButton.IsCheckedProperty] = new Binding("NoFixAspect"),
                                Margin = new Thickness(0d, 0d, 0d, 24d),
                            },
                        },
                    },
                    CreateSectionHeader("EXTRAS", cinzelFont),
                    CreateDivider(16d),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        Margin = new Thickness(0d, 0d, 0d, 24d),
                        Children =
                        {
                            new CheckBox
                            {
                                // Two equal star columns put the two extra flags side by side,
                                // each taking half of the panel's width.
                                [Grid.ColumnProperty] = 0,
                                Content = "No Sound",
                                [!ToggleButton.IsCheckedProperty] = new Binding("NoSound"),
                            },
                            new CheckBox
                            {
                                [Grid.ColumnProperty] = 1,
                                Content = "Skip to Battle.net",
                                [!ToggleButton.IsCheckedProperty] = new Binding("SkipToBnet"),
                            },
                        },
                    },
                    CreateSectionHeader("LOOT FILTER CONFIGURATION", cinzelFont),
                    CreateDivider(16d),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                        Margin = new Thickness(0d, 0d, 0d, 4d),
                        Children =
                        {
                            new ComboBox
                            {
                                // ItemsSource supplies the list and SelectedItem carries the
                                // current choice. SelectedItem binds two-way by default, so
                                // picking an entry writes it back to SelectedFilter. The three
                                // Auto columns to the right hold the icon buttons at their styled
                                // 40-pixel width.
                                [Grid.ColumnProperty] = 0,
                                [!ItemsControl.ItemsSourceProperty] = new Binding("AvailableFilters"),
                                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedFilter"),
                                Margin = new Thickness(0d, 0d, 6d, 0d),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "icon" },
                                [!Button.CommandProperty] = new Binding("OpenFilterCommand"),
                                Content = "✎",
                                Margin = new Thickness(0d, 0d, 4d, 0d),
                                [ToolTip.TipProperty] = "Open selected filter",
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "icon" },
                                [!Button.CommandProperty] = new Binding("RefreshFiltersCommand"),
                                Content = "↻",
                                Margin = new Thickness(0d, 0d, 4d, 0d),
                                [ToolTip.TipProperty] = "Rescan filters folder",
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 3,
                                Classes = { "icon" },
                                [!Button.CommandProperty] = new Binding("OpenFiltersFolderCommand"),
                                Content = "📂",
                                [ToolTip.TipProperty] = "Open filters folder",
                            },
                        },
                    },
                },
            };

            // Placed in row 0 of the right-hand grid. Row 1 is a star row, so this panel sits at
            // the top and the launch panel sits at the bottom.
            var infoPanel = new StackPanel
            {
                [Grid.RowProperty] = 0,
                Spacing = 0d,
                Children =
                {
                    CreateSectionHeader("COMMUNITY", cinzelFont),
                    CreateDivider(12d),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                        Margin = new Thickness(0d, 0d, 0d, 20d),
                        Children =
                        {
                            CreateLinkButton(0, "OpenDiscordCommand", "DISCORD"),
                            CreateLinkButton(2, "OpenArmoryCommand", "ARMORY"),
                        },
                    },
                    CreateSectionHeader("TECHNICAL SUPPORT", cinzelFont),
                    CreateDivider(12d),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                        Margin = new Thickness(0d, 0d, 0d, 20d),
                        Children =
                        {
                            CreateLinkButton(0, "OpenDepCommand", "DEP"),
                            CreateLinkButton(2, "OpenRedistCommand", "REDIST"),
                        },
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("WineDetected"),
                        Background = CreateBrush(4279897603u),
                        BorderBrush = CreateBrush(4280950538u),
                        BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                        Padding = new Thickness(12d, 8d, 12d, 8d),
                        Margin = new Thickness(0d, 0d, 0d, 12d),
                        Child = new TextBlock
                        {
                            Text = "Wine environment detected",
                            FontSize = 16d,
                            Foreground = CreateBrush(4286209826u),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("WarningMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                        Background = CreateBrush(4279897603u),
                        BorderBrush = CreateBrush(4280950538u),
                        BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                        Padding = new Thickness(12d, 8d, 12d, 8d),
                        Margin = new Thickness(0d, 0d, 0d, 16d),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("WarningMessage"),
                            FontSize = 16d,
                            Foreground = CreateBrush(4286209826u),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                    CreateSectionHeader("VERSION STATUS", cinzelFont),
                    CreateDivider(14d),
                    new Border
                    {
                        Background = Brushes.Transparent,
                        BorderBrush = CreateBrush(4280950538u),
                        BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                        CornerRadius = new CornerRadius(2d, 2d, 2d, 2d),
                        Padding = new Thickness(14d, 12d, 14d, 12d),
                        Child = new StackPanel
                        {
                            Spacing = 0d,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Shows whatever string DisplayVersion holds, with no
                                    // converter or fallback; an empty value leaves a blank line
                                    // above the button.
                                    [!TextBlock.TextProperty] = new Binding("DisplayVersion"),
                                    FontFamily = cinzelFont,
                                    FontSize = 12d,
                                    Foreground = CreateBrush(4292727996u),
                                    Margin = new Thickness(0d, 0d, 0d, 14d),
                                },
                                new Button
                                {
                                    Classes = { "action" },
                                    [!Button.CommandProperty] = new Binding("CheckUpdatesCommand"),
                                    Content = "CHECK FOR UPDATES",
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    Height = 42d,
                                },
                            },
                        },
                    },
                },
            };

            // Row 2 of the right-hand grid. With the star row between them, any extra height goes
            // above this panel, keeping the launch button at the bottom.
            var launchPanel = new StackPanel
            {
                [Grid.RowProperty] = 2,
                Spacing = 10d,
                Margin = new Thickness(0d, 12d, 0d, 0d),
                Children =
                {
                    new TextBlock
                    {
                        // Both the text and its visibility come from StatusText. A null or empty
                        // status hides the block, so it takes no space and adds no extra 10-pixel
                        // spacing gap.
                        [!TextBlock.TextProperty] = new Binding("StatusText"),
                        [!Visual.IsVisibleProperty] = new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty },
                        FontFamily = cinzelFont,
                        FontSize = 11d,
                        Foreground = CreateBrush(4286213721u),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new ProgressBar
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsProgressVisible"),
                        [!RangeBase.ValueProperty] = new Binding("Progress"),
                        Minimum = 0d,
                        Maximum = 1d,
                        Height = 2d,
                        Foreground = CreateBrush(4291074362u),
                        Background = CreateBrush(4279898117u),
                    },
                    new Button
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsPlayEnabled"),
                        [!InputElement.IsEnabledProperty] = new Binding("IsPlayEnabled"),
                        [!Button.CommandProperty] = new Binding("PlayCommand"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Height = 62d,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Template = CreatePlayTemplate("PLAY", 4282051503u, 4281018684u, 1559057407u, cinzelFont),
                    },
                    new Button
                    {
                        [!Visual.IsVisibleProperty] = new Binding("IsPlayEnabled") { Converter = BoolConverters.Not },
                        IsEnabled = false,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Height = 62d,
                        Template = CreatePlayTemplate("PLAYING...", 4282335288u, 4288848764u, 3153144898u, cinzelFont),
                    },
                },
            };

            // Root visual: a 2-pixel rounded frame with a diagonal gradient from the top-left to
            // the bottom-right corner. ClipToBounds stops children from drawing past the frame.
            window.Content = new Border
            {
                BorderThickness = new Thickness(2d, 2d, 2d, 2d),
                CornerRadius = new CornerRadius(4d, 4d, 4d, 4d),
                BorderBrush = CreateBrush(4280950538u),
                ClipToBounds = true,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1d, 1d, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromUInt32(4278584064u), 0d),
                        new GradientStop(Color.FromUInt32(4279503365u), 1d),
                    },
                },
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children =
                    {
                        titleBar,
                        new Grid
                        {
                            [Grid.RowProperty] = 1,
                            ColumnDefinitions = new ColumnDefinitions("*,1,300"),
                            Children =
                            {
                                new ScrollViewer
                                {
                                    // The three columns are settings, a 1-pixel separator and a
                                    // fixed 300-pixel side column. With a 1024-pixel window and
                                    // the 2-pixel frame on each side, the settings column gets
                                    // 1020 − 1 − 300 = 719 pixels.
                                    [Grid.ColumnProperty] = 0,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                    Content = settingsPanel,
                                },
                                new Border
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Background = CreateEdgeFade(new RelativePoint(0d, 1d, RelativeUnit.Relative)),
                                },
                                new Grid
                                {
                                    [Grid.ColumnProperty] = 2,
                                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                                    Margin = new Thickness(24d, 24d, 24d, 24d),
                                    Children = { infoPanel, launchPanel },
                                },
                            },
                        },
                    },
                },
            };

            // Attaches the scope to the window so names registered above resolve from it.
            NameScope.SetNameScope(window, nameScope);
            // Marks the scope finished. This call has to come after the last Register call, so any
            // new named control must be registered before this line.
            nameScope.Complete();
        }

        /// <summary>
        /// Turns a packed ARGB value into a new immutable solid brush on each call.
        /// </summary>
        private static IBrush CreateBrush(uint argb) => new ImmutableSolidColorBrush(argb);

        /// <summary>
        /// Uppercase section labels in the accent colour. They use a smaller size and wider letter
        /// spacing than the default TextBlock style, with a fixed 10-pixel gap before the divider
        /// that follows.
        /// </summary>
        private static TextBlock CreateSectionHeader(string text, FontFamily font) => new TextBlock
        {
            Text = text,
            FontFamily = font,
            FontSize = 12d,
            LetterSpacing = 2d,
            Foreground = CreateBrush(4291074362u),
            Margin = new Thickness(0d, 0d, 0d, 10d),
        };

        /// <summary>
        /// A 1-pixel rule that fades horizontally from its left-hand colour to a zero-alpha colour
        /// on the right. Callers pick the gap below it: 16 in the settings column and 12 or 14 in
        /// the side column.
        /// </summary>
        private static Border CreateDivider(double bottomMargin) => new Border
        {
            Height = 1d,
            Margin = new Thickness(0d, 0d, 0d, bottomMargin),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1d, 0d, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromUInt32(767859002u), 0d),
                    new GradientStop(Color.FromUInt32(0u), 1d),
                },
            },
        };

        /// <summary>
        /// A line fill that is transparent at both ends and solid between 30% and 70% of its
        /// length. The end point sets the direction: (1,0) runs left to right for the title bar
        /// edge, and (0,1) runs top to bottom for the column separator. On a 500-pixel separator it
        /// is solid from 150 to 350 pixels.
        /// </summary>
        private static LinearGradientBrush CreateEdgeFade(RelativePoint endPoint) => new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
            EndPoint = endPoint,
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0u), 0d),
                new GradientStop(Color.FromUInt32(767859002u), 0.3),
                new GradientStop(Color.FromUInt32(767859002u), 0.7),
                new GradientStop(Color.FromUInt32(0u), 1d),
            },
        };

        /// <summary>
        /// Builds a stretched "secondary" button for a cell of a three-column grid. Callers pass
        /// column 0 or 2 so the 8-pixel middle column acts as the gap. The command comes from
        /// binding to the given property path.
        /// </summary>
        private static Button CreateLinkButton(int column, string commandPath, string text) => new Button
        {
            [Grid.ColumnProperty] = column,
            Classes = { "secondary" },
            [!Button.CommandProperty] = new Binding(commandPath),
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 44d,
        };

        /// <summary>
        /// A checkbox template whose parts carry the names and types the checked and disabled
        /// styles select: a Border "Box" containing a Path "Tick", followed by the caption.
        /// </summary>
        private static IControlTemplate CreateCheckBoxTemplate() =>
            new FuncControlTemplate<CheckBox>((checkBox, scope) =>
            {
                // A 24 by 24 box with a 2-pixel border leaves 20 by 20 inside. The tick geometry
                // spans 2 to 12 across and 2 to 10 down, so it fits when centred.
                var box = new Border
                {
                    Name = "Box",
                    Background = CreateBrush(0u),
                    BorderThickness = new Thickness(2d, 2d, 2d, 2d),
                    BorderBrush = CreateBrush(4291074362u),
                    CornerRadius = new CornerRadius(3d, 3d, 3d, 3d),
                    Width = 24d,
                    Height = 24d,
                    Child = new Avalonia.Controls.Shapes.Path
                    {
                        Name = "Tick",
                        Data = Geometry.Parse("M 2 6 L 5.5 10 L 12 2"),
                        Stroke = CreateBrush(4291074362u),
                        StrokeThickness = 1.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                // Each part is registered in the template's scope as well as given a Name, so it
                // can be looked up within the checkbox's template.
                scope.Register("Box", box);
                scope.Register("Tick", box.Child);
                // Hidden below the :checked style's priority, so that style can show the tick.
                box.Child.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
                // The caption presenter takes the checkbox's Content through a binding, so later
                // changes to Content show up without rebuilding the template.
                var caption = new ContentPresenter
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ContentPresenter.ContentProperty] = checkBox[!ContentControl.ContentProperty],
                };
                // The box and caption sit side by side with a 10-pixel gap, and the whole row is
                // the clickable template root.
                return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10d, Children = { box, caption } };
            });

        /// <summary>
        /// A centred content template whose Border mirrors the templated control's background,
        /// border brush, border thickness and padding through bindings. Because of these bindings,
        /// style changes such as hover colours show on the Border.
        /// </summary>
        private static IControlTemplate CreateContentTemplate(bool namedPresenter) =>
            new FuncControlTemplate<ContentControl>((control, scope) =>
            {
                // The presenter is always centred both ways and does not read the control's
                // content alignment properties.
                var presenter = new ContentPresenter
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ContentPresenter.ContentProperty] = control[!ContentControl.ContentProperty],
                };
                // Only when asked is the presenter named "ContentPresenter" and registered in the
                // template scope, where it can then be looked up by that name.
                if (namedPresenter)
                {
                    presenter.Name = "ContentPresenter";
                    scope.Register("ContentPresenter", presenter);
                }
                // The four TemplatedControl bindings carry the button's styled values into the
                // Border, so a "seg" button's padding of 28 by 14 becomes the Border's padding.
                return new Border
                {
                    [!Border.BackgroundProperty] = control[!TemplatedControl.BackgroundProperty],
                    [!Border.BorderBrushProperty] = control[!TemplatedControl.BorderBrushProperty],
                    [!Border.BorderThicknessProperty] = control[!TemplatedControl.BorderThicknessProperty],
                    [!Decorator.PaddingProperty] = control[!TemplatedControl.PaddingProperty],
                    Child = presenter,
                };
            });

        /// <summary>
        /// Builds a launch-button template whose label is fixed by the text argument, so the
        /// button's own Content is never shown. The three colour arguments are packed ARGB values
        /// for the fill, the label and a 1-pixel line.
        /// </summary>
        private static IControlTemplate CreatePlayTemplate(string text, uint background, uint foreground, uint lineColor, FontFamily font) =>
            new FuncControlTemplate<Button>((button, scope) => new Panel
            {
                Children =
                {
                    new Border
                    {
                        // The fill is fixed at build time rather than bound to the button's
                        // Background. Hover and style brushes therefore do not change it; the two
                        // launch buttons get their different looks from two different templates.
                        Background = CreateBrush(background),
                        CornerRadius = new CornerRadius(3d, 3d, 3d, 3d),
                        Child = new Panel
                        {
                            Children =
                            {
                                new StackPanel
                                {
                                    // The inner Panel stacks the label and the 1-pixel line in the
                                    // same cell, so the line is drawn over the fill behind or
                                    // across the text rather than below it.
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Orientation = Orientation.Vertical,
                                    Spacing = 0d,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Large bold text with 6-pixel letter spacing, set
                                            // directly so the default TextBlock style's 16-pixel
                                            // size does not apply.
                                            Text = text,
                                            FontSize = 28d,
                                            FontWeight = FontWeight.Bold,
                                            FontFamily = font,
                                            LetterSpacing = 6d,
                                            Foreground = CreateBrush(foreground),
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                    },
                                },
                                new Border
                                {
                                    Height = 1d,
                                    Background = CreateBrush(lineColor),
                                },
                            },
                        },
                    },
                },
            });
    }
}
