/*
 * Lets the user edit a copy of a QR style and see the result live. Every field writes straight
 * into the private copy `_s` through closures and then calls `Refresh`, which renders the sample
 * link with `QrRenderer` and shows contrast warnings under the preview. The caller reads the
 * edited copy from `Result` after the dialog closes, and reads `UpdateSheets` to learn which save
 * button was used. Reset goes through `Copy`, which rebuilds the whole form but keeps the same
 * preview image and warning block. `_loaded` stops `Refresh` from running while a form is still
 * being built.
 */
using System;


using System.IO;


using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;

using Microsoft.Win32;



namespace Scan2View

{
    /// <summary>Settings window: a compact form on the left, a live preview on the right</summary>

    public sealed class QrSettingsWindow : Window

    {

        /// <summary>
        /// The working copy that every field edits and that `Result` returns. The caller's own
        /// style is never touched.
        /// </summary>
        private readonly QrStyle _s;

        /// <summary>
        /// The link that is encoded in the preview. Only this window renders it.
        /// </summary>
        private readonly string _sample;

        /// <summary>
        /// This image and `_warn` are created once and reused across rebuilds, so `Copy` has to
        /// detach them before `Build` can attach them to new parents.
        /// </summary>
        private readonly Image _preview = new() { Width = 220, Height = 220, Stretch = Stretch.Uniform };

        private readonly TextBlock _warn = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Width = 220, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };

        /// <summary>
        /// Reassigned by `LogoField` on every `Build`, so `ShowLogoName` always writes to the label
        /// that is currently shown.
        /// </summary>
        private TextBlock _logoName;



        public QrStyle Result => _s;

        /// <summary>
        /// True only when "Save &amp; Update Sheets" closed the dialog. "Save" alone leaves it
        /// false.
        /// </summary>
        public bool UpdateSheets { get; private set; }



        public QrSettingsWindow(QrStyle style, string sampleLink)

        {

            // Works on a clone, so Cancel leaves the caller's style as it was. `Clone` also copies
            // the logo bytes.
            _s = style.Clone();

            _sample = sampleLink;

            Title = "Scan2View Settings";

            SizeToContent = SizeToContent.WidthAndHeight;

            ResizeMode = ResizeMode.NoResize;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            ShowInTaskbar = false;

            FontFamily = new FontFamily("Segoe UI");

            FontSize = 12;

            Content = Build();

            // `Refresh` does nothing until this flag is set, so the first render happens here,
            // once the whole form and `_warn` exist.
            _loaded = true;

            Refresh();

        }



        // ----- layout -------------------------------------------------------

        private UIElement Build()

        {

            // Two columns: a fixed 100 px column for labels, and the remaining width for controls.
            var form = new Grid { Width = 340 };

            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

            form.ColumnDefinitions.Add(new ColumnDefinition());

            // The local `Row` function captures this counter. Each call adds a grid row and
            // advances the counter, so rows appear in call order.
            int row = 0;



            // A getter and setter pair lets one builder serve all three colour properties.
            Row("Primary", ColorField(() => _s.Primary, v => _s.Primary = v));

            Row("Eyes", ColorField(() => _s.Eye, v => _s.Eye = v));

            var bgRow = new StackPanel { Orientation = Orientation.Horizontal };

            bgRow.Children.Add(ColorField(() => _s.Background, v => _s.Background = v));

            var transparent = new CheckBox { Content = "Transparent", IsChecked = _s.Transparent,

                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };

            // Stores the flag and re-renders. `Warning` treats a transparent background as white
            // paper.
            transparent.Click += (_, _) => { _s.Transparent = transparent.IsChecked == true; Refresh(); };

            bgRow.Children.Add(transparent);

            Row("Background", bgRow);

            Row("Dots", EnumCombo(_s.Modules, v => _s.Modules = v));

            Row("Eye frame", EnumCombo(_s.EyeFrame, v => _s.EyeFrame = v));

            Row("Eye centre", EnumCombo(_s.EyeBall, v => _s.EyeBall = v));

            Row("Logo", LogoField(),

                "Placed in the centre. Error correction switches to High so the code still scans.");

            Row("Size (mm)", SizeField(), "Width of new QR codes. A title block 'QR Size' parameter overrides it.");



            var preview = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };

            preview.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)),

                BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(1), Child = _preview });

            preview.Children.Add(_warn);

            var columns = new StackPanel { Orientation = Orientation.Horizontal };

            columns.Children.Add(form);

            columns.Children.Add(preview);



            var bar = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };

            // Reset keeps the current size and returns every other setting to the `QrStyle`
            // defaults. It also drops the logo.
            var reset = Btn("Reset", 70); reset.Click += (_, _) => { int size = _s.SizeMm; Copy(new QrStyle { SizeMm = size }); };

            DockPanel.SetDock(reset, Dock.Left); bar.Children.Add(reset);

            // `IsDefault` makes Enter trigger this button.
            var save = Btn("Save & Update Sheets", 150); save.IsDefault = true;

            // Setting `DialogResult` closes a window that was shown with `ShowDialog`. The caller
            // then sees `true`.
            save.Click += (_, _) => { UpdateSheets = true; DialogResult = true; };

            var saveOnly = Btn("Save", 70); saveOnly.Click += (_, _) => { DialogResult = true; };

            // `IsCancel` makes Escape close the dialog with a false result.
            var cancel = Btn("Cancel", 70); cancel.IsCancel = true;

            // Each button docks right in turn, so the first one added sits rightmost. Left to
            // right they read Cancel, Save, Save & Update Sheets.
            foreach (var b in new[] { save, saveOnly, cancel })

            {

                DockPanel.SetDock(b, Dock.Right);

                b.Margin = new Thickness(8, 0, 0, 0);

                bar.Children.Add(b);

            }



            var root = new StackPanel { Margin = new Thickness(16) };

            root.Children.Add(columns);

            root.Children.Add(bar);

            return root;



            // Puts the label (plus an optional info tooltip) in column 0 and the control in column
            // 1 of the current row.
            void Row(string label, UIElement control, string info = null)

            {

                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

                head.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });

                if (info != null) head.Children.Add(Info(info));

                Grid.SetRow(head, row);

                form.Children.Add(head);

                // Only a `FrameworkElement` has a margin. Any other control is added without
                // spacing.
                if (control is FrameworkElement fe) fe.Margin = new Thickness(0, 3, 0, 3);

                Grid.SetRow(control, row);

                Grid.SetColumn(control, 1);

                form.Children.Add(control);

                row++;

            }

        }



        /// <summary>
        /// Writes the new look into `_s` in place, so `Result` still returns the same object. It
        /// then rebuilds the form so that every control shows the new values.
        /// </summary>
        private void Copy(QrStyle fresh)

        {

            _s.Primary = fresh.Primary; _s.Eye = fresh.Eye; _s.Background = fresh.Background;

            _s.Transparent = fresh.Transparent; _s.Modules = fresh.Modules;

            _s.EyeFrame = fresh.EyeFrame; _s.EyeBall = fresh.EyeBall; _s.Logo = null;

            // Keeps `Refresh` silent while `Build` recreates the controls. The preview is rendered
            // once after the rebuild.
            _loaded = false;

            // Build() gives the preview and its warning new parents: take them from the old ones first.

            ((Border)_preview.Parent).Child = null;

            ((Panel)_warn.Parent).Children.Remove(_warn);

            Content = Build();

            _loaded = true;

            Refresh();

        }



        private bool _loaded;



        // ----- preview ------------------------------------------------------

        private void Refresh()

        {

            // Skipped while a form is being built.
            if (!_loaded) return;

            try

            {

                // If this throws, the exception message replaces the warning text and the preview
                // keeps its last image.
                _preview.Source = QrRenderer.ToBitmap(QrRenderer.Render(_sample, _s, 8));

                _warn.Text = Warning();

            }

            catch (Exception ex) { _warn.Text = ex.Message; }

        }



        /// <summary>
        /// Colours that cannot be parsed count as black ink on white paper. The contrast check runs
        /// first; below 3 for either the dots or the eyes it wins. Otherwise, ink lighter than
        /// paper triggers the second warning. For example, #FFFFFF dots on #000000 pass the
        /// contrast check but hit the luminance check.
        /// </summary>
        private string Warning()

        {

            var ink = QrRenderer.ParseColor(_s.Primary) ?? Colors.Black;

            var eye = QrRenderer.ParseColor(_s.Eye) ?? Colors.Black;

            var paper = _s.Transparent ? Colors.White : QrRenderer.ParseColor(_s.Background) ?? Colors.White;

            if (QrRenderer.Contrast(ink, paper) < 3 || QrRenderer.Contrast(eye, paper) < 3)

                return "Low contrast: phones may not scan this.";

            if (QrRenderer.Luminance(ink) > QrRenderer.Luminance(paper))

                return "Light-on-dark codes don't scan on every phone.";

            return string.Empty;

        }



        // ----- field builders ----------------------------------------------

        private FrameworkElement ColorField(Func<string> get, Action<string> set)

        {

            // The swatch is a button that shows the parsed colour, or transparent while the text
            // cannot be parsed.
            var swatch = new Button { Width = H, Height = H, BorderBrush = Brushes.Gray, Cursor = Cursors.Hand, ToolTip = "Pick colour" };

            var hex = new TextBox { Text = get(), Width = 84, Height = H, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

            void ShowSwatch() => swatch.Background = new SolidColorBrush(QrRenderer.ParseColor(get()) ?? Colors.Transparent);

            ShowSwatch();

            swatch.Click += (_, _) =>

            {

                // Uses the WinForms colour dialog, disposed by `using`. It opens on the current
                // colour, and alpha is dropped.
                using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true };

                var cur = QrRenderer.ParseColor(get());

                if (cur.HasValue) dlg.Color = System.Drawing.Color.FromArgb(cur.Value.R, cur.Value.G, cur.Value.B);

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)

                    hex.Text = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";

            };

            hex.TextChanged += (_, _) =>

            {

                // `NormalizeHex` returns null for incomplete or invalid text. In that case `_s`
                // keeps the last valid colour.
                var normalized = QrRenderer.NormalizeHex(hex.Text);

                if (normalized == null) return; // still being typed

                set(normalized);

                ShowSwatch();

                Refresh();

            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            panel.Children.Add(swatch);

            panel.Children.Add(hex);

            return panel;

        }



        private FrameworkElement EnumCombo<T>(T value, Action<T> set) where T : struct, Enum

        {

            // Items come from `Compat.EnumValues<T>()`. The current value is selected before the
            // handler is attached, so setting it does not write back.
            var combo = new ComboBox { ItemsSource = Compat.EnumValues<T>(), SelectedItem = value,

                Height = H, Width = 160, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };

            combo.SelectionChanged += (_, _) =>

            {

                // The type pattern skips a null selection.
                if (combo.SelectedItem is T t) { set(t); Refresh(); }

            };

            return combo;

        }



        private FrameworkElement LogoField()

        {

            var pick = Btn("Browse…", 76);

            var clear = Btn("Clear", 56); clear.Margin = new Thickness(6, 0, 0, 0);

            _logoName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Foreground = Brushes.DimGray };

            ShowLogoName();

            pick.Click += (_, _) =>

            {

                // A file larger than 1,000,000 bytes is refused with a message, and the current
                // logo is left unchanged.
                var dlg = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };

                if (dlg.ShowDialog(this) != true) return;

                var file = new FileInfo(dlg.FileName);

                if (file.Length > 1_000_000)

                {

                    MessageBox.Show(this, "Pick a logo under 1 MB.", Title);

                    return;

                }

                // The whole file is read into the style. `QrSettingsStore.Save` later stores these
                // bytes in the model.
                _s.Logo = File.ReadAllBytes(dlg.FileName);

                ShowLogoName();

                Refresh();

            };

            // Clearing sets the logo to null, which `HasLogo` reads as "no logo".
            clear.Click += (_, _) => { _s.Logo = null; ShowLogoName(); Refresh(); };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            panel.Children.Add(pick);

            panel.Children.Add(clear);

            panel.Children.Add(_logoName);

            return panel;

        }



        private FrameworkElement SizeField()

        {

            var box = new TextBox { Text = _s.SizeMm.ToString(), Width = 70, Height = H,

                VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };

            box.TextChanged += (_, _) =>

            {

                // Only whole numbers from 10 to 300 are stored. For example, "5" or "12a" leave
                // the previous size, and "45" stores 45. There is no `Refresh`, because the
                // preview does not depend on size.
                if (int.TryParse(box.Text, out int v) && v >= 10 && v <= 300) _s.SizeMm = v;

            };

            return box;

        }



        private static Button Btn(string text, double width) => new()

        { Content = text, Width = width, Height = H, Padding = new Thickness(8, 0, 8, 0) };



        private static FrameworkElement Info(string text)

        {

            var tip = new TextBlock

            {

                Text = " ⓘ",

                Foreground = Brushes.SteelBlue,

                Cursor = Cursors.Help,

                VerticalAlignment = VerticalAlignment.Center,

                ToolTip = new ToolTip { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 260 } }

            };

            // A delay of zero makes the tooltip appear as soon as the pointer is over the icon.
            ToolTipService.SetInitialShowDelay(tip, 0);

            return tip;

        }



        /// <summary>
        /// Integer division rounds down to whole KB. For example, 1,500 bytes shows "1 KB", and
        /// anything under 1,024 bytes shows "0 KB".
        /// </summary>
        private void ShowLogoName() => _logoName.Text = _s.HasLogo ? $"{_s.Logo.Length / 1024} KB" : "None";



        /// <summary>
        /// The shared height for buttons, text boxes and combo boxes.
        /// </summary>
        private const double H = 30;

    }

}
