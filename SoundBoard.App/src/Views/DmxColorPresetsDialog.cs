/*
 * Shows a modal WPF window where the user edits a DMX channel's color presets as a working copy,
 * and writes them back only when Apply passes validation. The constructor copies each preset into
 * an observable Row, then builds a docked layout: heading, toolbar, footer and finally the grid,
 * which fills the remaining space. It also wires up adding and removing rows, a per-row color
 * picker button and Apply. Cancelling or closing the window leaves channel.ColorPresets untouched,
 * because the only write to it happens in the Apply handler.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundBoard.App.Services;
using SoundBoard.App.ViewModels;

namespace SoundBoard.App.Views;

public sealed class DmxColorPresetsDialog : Window
{
    public DmxColorPresetsDialog(DmxChannelDraft channel)
    {
        DesktopText.Set(this, "Title", DesktopText.Concat(channel.Name, DesktopText.Get("UI_Color_presets_67d74851")));
        Width = 620;
        Height = 540;
        MinWidth = 500;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = (Brush)FindResource("BrushSurface");

        // Each preset is copied into a Row, so grid edits change only these copies until Apply
        // replaces the channel's whole list.
        var rows = new ObservableCollection<Row>(channel.ColorPresets.Select(p => new Row
        {
            Name = p.Name,
            Value = p.Value,
            Color = p.Color,
        }));

        var shell = new DockPanel { Margin = new Thickness(16), Background = Background };
        Content = shell;
        var heading = new TextBlock
        {
            Text = channel.Name,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 16),
        };
        DockPanel.SetDock(heading, Dock.Top);
        shell.Children.Add(heading);

        // DockPanel docks children in the order they are added, so this toolbar sits below the
        // heading, which was added first.
        StackPanel buildToolbar()
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(bar, Dock.Top);
            shell.Children.Add(bar);
            return bar;
        }

        Button addToolbarButton(StackPanel bar, string glyph, string tip)
        {
            var b = new Button
            {
                Content = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Width = 32,
                Height = 30,
                ToolTip = tip,
                Margin = new Thickness(0, 0, 6, 0),
                Style = (Style)FindResource("DefaultButton"),
            };
            DesktopText.SetAutomationName(b, tip);
            bar.Children.Add(DesktopText.Live(b));
            return b;
        }

        var toolbar = buildToolbar();

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);

        // Live ColorPreset rows: Name, Value, Color(#RRGGBB). Swatch updates on pick/edit.
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            RowHeight = 40,
            ColumnHeaderHeight = 34,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            BorderThickness = new Thickness(1),
        };

        var addRow = addToolbarButton(toolbar, "\uE710", DesktopText.Get("UI_Add_color_34b3a7bb"));
        var removeRow = addToolbarButton(toolbar, "\uE74D", DesktopText.Get("UI_Remove_selected_color_6df8be83"));
        // Remove starts disabled because nothing is selected yet; the SelectionChanged handler
        // below turns it on and off as the selection changes.
        removeRow.IsEnabled = false;

        grid.SelectionChanged += (_, _) => removeRow.IsEnabled = grid.SelectedItem is Row;
        addRow.Click += (_, _) =>
        {
            // Commits any open cell edit and then the row edit. If a binding rejects the input,
            // such as non-numeric text in the DMX value column, the commit returns false and no
            // row is added.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }
            // Picks the lowest DMX value from 0 to 255 that no row uses yet. For example, if the
            // rows use 0, 1 and 3, the new row gets 2. If all 256 values are taken, the result is
            // -1 and nothing is added.
            var free = Enumerable.Range(0, 256).FirstOrDefault(v => rows.All(r => r.Value != v), -1);
            if (free < 0)
            {
                return;
            }
            // The new row keeps Row's defaults: the localized default name and the color #FFFFFF.
            var row = new Row { Value = free };
            rows.Add(row);
            grid.SelectedItem = row;
            grid.ScrollIntoView(row);
        };
        removeRow.Click += (_, _) =>
        {
            if (grid.SelectedItem is Row selected)
            {
                // Discards any edit in progress before the row leaves the collection, so the grid
                // is not left editing an item that is gone.
                grid.CancelEdit();
                rows.Remove(selected);
            }
        };

        // Builds a text column bound to a Row property. ValidatesOnExceptions turns a failed
        // conversion, such as letters typed into the int Value, into a cell validation error. The
        // PropertyChanged trigger pushes every keystroke to the Row, which lets the swatch follow
        // the Color text as it is typed. Wide columns share the leftover width, with a minimum of
        // 140; narrow columns are fixed at 95.
        static DataGridColumn textColumn(string header, string path, bool wide)
        {
            var col = new DataGridTextColumn { Header = header };
            var elementStyle = new Style(typeof(TextBlock));
            elementStyle.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            elementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
            var editingStyle = new Style(typeof(TextBox));
            editingStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            col.ElementStyle = elementStyle;
            col.EditingElementStyle = editingStyle;
            col.MinWidth = wide ? 140 : 95;
            col.Width = wide ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(95);
            col.Binding = new Binding(path)
            {
                ValidatesOnExceptions = true,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            };
            return DesktopText.Live(col);
        }

        // Each row gets a swatch button whose background is bound to Row.Swatch. Its tooltip is
        // bound through the DesktopLocalization.Instance indexer.
        var swatchFactory = new FrameworkElementFactory(typeof(Button));
        swatchFactory.SetValue(WidthProperty, 28.0);
        swatchFactory.SetValue(HeightProperty, 26.0);
        swatchFactory.SetBinding(ToolTipProperty, new Binding("[UI_Choose_color_ac64b397]") { Source = DesktopLocalization.Instance });
        swatchFactory.SetBinding(BackgroundProperty, new Binding(nameof(Row.Swatch)));
        swatchFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, _) =>
        {
            // The button's DataContext is the Row of the grid line it sits in.
            if ((sender as FrameworkElement)?.DataContext is not Row row)
            {
                return;
            }
            // Starts the dialog from the row's current color. If the text cannot be parsed, the
            // exception is swallowed and the dialog opens with its default color.
            using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
            try
            {
                dialog.Color = System.Drawing.ColorTranslator.FromHtml(row.Color);
            }
            catch
            {
            }
            // Wraps this WPF window's handle so the WinForms dialog is owned by it. ReleaseHandle
            // in the finally block detaches the wrapper without destroying the window.
            var owner = new System.Windows.Forms.NativeWindow();
            owner.AssignHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            try
            {
                if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                {
                    // Formats the chosen color as #RRGGBB with alpha dropped; for example, R=255,
                    // G=128, B=0 gives "#FF8000". Setting Color also refreshes the swatch.
                    row.Color = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                }
            }
            finally
            {
                owner.ReleaseHandle();
            }
        }));

        // The swatch column is added first, so it shows leftmost, with an empty header.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = 44,
            CellTemplate = new DataTemplate { VisualTree = swatchFactory },
        });
        grid.Columns.Add(textColumn(DesktopText.Get("UI_Name_dcd1d522"), nameof(Row.Name), true));
        grid.Columns.Add(textColumn(DesktopText.Get("UI_DMX_value_fd8fc05f"), nameof(Row.Value), false));
        grid.Columns.Add(textColumn(DesktopText.Get("UI_Color_RRGGBB_381344b4"), nameof(Row.Color), true));

        // IsCancel lets Esc or a click close the modal window without going through Apply.
        var cancel = DesktopText.Live(new Button
        {
            Content = DesktopText.Get("UI_Cancel_19766ed6"),
            IsCancel = true,
            Style = (Style)FindResource("DefaultButton"),
            Padding = new Thickness(14, 6, 14, 6),
        });
        var apply = DesktopText.Live(new Button
        {
            Content = DesktopText.Get("UI_Apply_31e392d1"),
            Style = (Style)FindResource("DefaultButton"),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 0, 0),
        });
        footer.Children.Add(cancel);
        footer.Children.Add(apply);
        // The grid is added as the last child, after the footer, so it fills the space between the
        // toolbar and the footer.
        shell.Children.Add(grid);

        apply.Click += (_, _) =>
        {
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }
            // Blocks Apply when any name is blank, any value is outside 0 to 255, any color is not
            // # followed by six hex digits, or two rows share a value. For example, two rows with
            // Value 12 give one distinct value against a count of 2. A color of "#fff" also fails.
            if (rows.Any(r => string.IsNullOrWhiteSpace(r.Name) || r.Value is < 0 or > 255 ||
                    !Regex.IsMatch(r.Color ?? "", "^#[0-9a-fA-F]{6}$")) ||
                rows.Select(r => r.Value).Distinct().Count() != rows.Count)
            {
                var blocked = new AppDialog(
                    DesktopText.Get("UI_Enter_a_name_a_unique_ee148514"),
                    DesktopText.Get("UI_Color_presets_71618fb4"), MessageBoxButton.OK, MessageBoxImage.Warning);
                blocked.Owner = this;
                blocked.ShowDialog();
                return;
            }
            // Trims the names and replaces the channel's whole list. Setting DialogResult to true
            // then closes the modal window.
            channel.ColorPresets = rows.Select(r => new DmxColorPreset(r.Name.Trim(), r.Value, r.Color)).ToList();
            DialogResult = true;
        };
    }

    /// <summary>
    /// Only Color raises change notifications; Name and Value are plain properties that are updated
    /// through the grid's bindings.
    /// </summary>
    public sealed class Row : ObservableObject
    {
        private string _color = "#FFFFFF";

        public string Name { get; set; } = DesktopText.Get("UI_Color_6b73191a");
        public int Value { get; set; }

        public string Color
        {
            get => _color;
            set
            {
                // SetProperty returns true only when the value actually changed, so Swatch is
                // re-evaluated only on a real change.
                if (SetProperty(ref _color, value))
                {
                    OnPropertyChanged(nameof(Swatch));
                }
            }
        }

        public Brush Swatch
        {
            get
            {
                try
                {
                    // BrushConverter accepts more formats than #RRGGBB, such as named colors, so a
                    // swatch can show a color that Apply will still reject. Text it cannot parse
                    // gives a transparent swatch.
                    return (Brush)new BrushConverter().ConvertFromString(Color);
                }
                catch
                {
                    return Brushes.Transparent;
                }
            }
        }
    }
}
