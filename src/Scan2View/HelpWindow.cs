/*
 * Builds a code-only WPF help window with a fixed header and tab strip at the top, a fixed footer
 * at the bottom, and a scroll area between them that shows one page at a time. AddTab registers
 * each tab as a pair of its header Border and a page-builder method. Select restyles every tab,
 * then runs the chosen builder and shows what it returns. Builders share the _body field: Select
 * replaces it with an empty panel, the builder fills it (mostly through Lead, Step, Note, Row and
 * Bullet) and returns it. Pages are rebuilt on every selection, so nothing from an earlier visit
 * is kept.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Scan2View;

/// <summary>
/// Getting started guide, styled like the report: header with tabs, a scrolling page
/// below, footer with the site and version.
/// </summary>
public sealed class HelpWindow : Window
{
    /// <summary>
    /// Shared palette brushes. Accent also marks the selected tab, because the hover handlers
    /// compare a tab's BorderBrush to this exact instance.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x14, 0x11, 0x0F));
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0xC2, 0x41, 0x0C));
    private static readonly Brush AccentSoft = new SolidColorBrush(Color.FromRgb(0xFD, 0xF0, 0xE8));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x6B, 0x65, 0x5E));
    private static readonly Brush Surface2 = new SolidColorBrush(Color.FromRgb(0xFA, 0xF8, 0xF5));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(0xEF, 0xEB, 0xE6));

    /// <summary>
    /// The page being built. Select reassigns it just before a builder runs, and it stays null
    /// until the first Select, so builders and helpers only work when called from inside Select.
    /// </summary>
    private StackPanel _body;

    private readonly StackPanel _tabs = new StackPanel { Orientation = Orientation.Horizontal };
    private readonly ScrollViewer _page = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// A tab's position in this list is the index passed to Select. Build returns the filled _body
    /// for that page.
    /// </summary>
    private readonly List<(Border Tab, Func<StackPanel> Build)> _pages = [];

    public HelpWindow()
    {
        Title = "Scan2View Help";
        Width = 640;
        Height = 600;
        MinWidth = 520;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Plus Jakarta Sans, Segoe UI");
        FontSize = 13;
        Foreground = Ink;
        Background = Brushes.White;

        // Tabs must exist before Select(0) below indexes _pages. The order here sets both the
        // strip order and each tab's index.
        AddTab("Start", Start);
        AddTab("Title block", TitleBlock);
        AddTab("Buttons", Buttons);
        AddTab("Tips", Tips);
        AddTab("About", About);

        // Header + tabs stay put; only the page body scrolls
        var banner = new StackPanel();
        banner.Children.Add(Header());
        banner.Children.Add(new Border
        {
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 0, 18, 0),
            Child = _tabs
        });

        // A DockPanel gives its last child the leftover space, so _page is added after the docked
        // banner and footer to take the middle and scroll there.
        var layout = new DockPanel();
        DockPanel.SetDock(banner, Dock.Top);
        layout.Children.Add(banner);
        var foot = Footer();
        DockPanel.SetDock(foot, Dock.Bottom);
        layout.Children.Add(foot);
        layout.Children.Add(_page);
        Content = layout;

        // Opens on the first tab, which also styles every tab for the first time.
        Select(0);
    }

    /// <summary>
    /// A left-aligned row: the 40px app mark, then a bold title with a smaller raised green tag,
    /// and a muted line with the version.
    /// </summary>
    private FrameworkElement Header()
    {
        var banner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 16, 24, 12)
        };
        banner.Children.Add(new Image
        {
            Source = Icons.AppMark(40),
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 12, 0)
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold };
        title.Inlines.Add(new Run("Scan2View"));
        title.Inlines.Add(new Run("  Free") { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D)), BaselineAlignment = BaselineAlignment.Superscript });
        text.Children.Add(title);
        text.Children.Add(new TextBlock { Text = $"QR codes for Revit sheets · v{Brand.Version} · by Garvirel", Foreground = Muted });
        banner.Children.Add(text);
        return banner;
    }

    /// <summary>
    /// Appends a tab to the strip and records its builder. The index is the count before adding, so
    /// the first tab gets 0 and the second gets 1, and each click lambda captures its own value.
    /// </summary>
    private void AddTab(string text, Func<StackPanel> build)
    {
        int index = _pages.Count;
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold };
        // The bottom margin of -1 lets the 2px underline reach down over the strip's 1px bottom
        // rule. The underline stays transparent until Select colours it.
        var tab = new Border
        {
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 2, -1),
            BorderThickness = new Thickness(0, 0, 0, 2),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = label
        };
        tab.MouseLeftButtonUp += (_, _) => Select(index);
        // Hover only darkens the labels of unselected tabs. The selected tab keeps its accent
        // label because its BorderBrush is Accent.
        tab.MouseEnter += (_, _) => { if (tab.BorderBrush != Accent) label.Foreground = Ink; };
        tab.MouseLeave += (_, _) => { if (tab.BorderBrush != Accent) label.Foreground = Muted; };
        _tabs.Children.Add(tab);
        _pages.Add((tab, build));
    }

    /// <summary>
    /// Restyles all tabs, then builds the page. The order matters: _body must be a fresh panel
    /// before Build runs, because builders append to it, and without the reset a page would collect
    /// the rows of every earlier visit.
    /// </summary>
    private void Select(int index)
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            var (tab, _) = _pages[i];
            bool selected = i == index;
            // The selected tab gets the accent underline and label. Every other tab gets a
            // transparent underline and a muted label, which also clears any hover colour left on
            // it.
            tab.BorderBrush = selected ? Accent : Brushes.Transparent;
            ((TextBlock)tab.Child).Foreground = selected ? Accent : Muted;
        }
        _body = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        _page.Content = _pages[index].Build();
        // Without this, a rebuilt page could open at the previous page's scroll offset.
        _page.ScrollToTop();
    }

    /// <summary>
    /// Version text and links sit on a tinted strip with a top rule. LastChildFill is off, so the
    /// link docked right stays at the right and the note sits at the left instead of stretching.
    /// </summary>
    private FrameworkElement Footer()
    {
        var footer = new Border
        {
            Background = Surface2,
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 10, 24, 10)
        };
        var row = new DockPanel { LastChildFill = false };
        var more = new TextBlock { FontWeight = FontWeights.SemiBold };
        more.Inlines.Add(Link("Full guide with screenshots ›", "https://scan2view.garvirel.example/docs"));
        DockPanel.SetDock(more, Dock.Right);
        row.Children.Add(more);
        var note = new TextBlock { Foreground = Muted };
        note.Inlines.Add(new Run($"v{Brand.Version} · © 2026 Garvirel · "));
        note.Inlines.Add(Link("garvirel.example", "https://garvirel.example"));
        row.Children.Add(note);
        footer.Child = row;
        return footer;
    }

    // ------------------------------------------------------------------
    // Tab pages
    // ------------------------------------------------------------------

    private StackPanel Start()
    {
        // Each builder adds its content to _body and returns it for Select to show.
        Lead("Six steps, once per project. After that the QR codes look after themselves.");
        Step(1, "Click Settings", "Garvirel tab › Scan2View › Settings. Adds the QR Link parameter to Sheets and Project Information. Pick colours and a style.");
        Step(2, "Get your link", "Collaborate › Shared Views › share the model and copy the link. Any web link works.");
        Step(3, "Paste the link", "Manage › Project Information › QR Link. Used on every sheet. A sheet's own QR Link overrides it.");
        Step(4, "Mark the QR spot in the title block", "Draw a QR Placeholder box once. See the Title block tab.");
        Step(5, "Click Update QR Codes", "Every sheet gets its QR. From now on, changing QR Link updates them automatically.");
        Step(6, "Click Export PDF", "Clicking the QR in the PDF opens the link.");
        return _body;
    }

    /// <summary>
    /// Follows the same pattern as Start: a lead paragraph, numbered steps, then a tinted note.
    /// </summary>
    private StackPanel TitleBlock()
    {
        Lead("Tell Scan2View where the QR goes by drawing a box in your title block family. Do this once per title block.");
        Step(1, "Open the title block family", "Select a title block on a sheet › Edit Family.");
        Step(2, "Create the subcategory", "Manage › Object Styles › Modify Subcategories › New. Parent: Title Blocks. Name exactly: QR Placeholder");
        Step(3, "Draw the box", "Draw a square filled region, or 4 lines, where the QR should sit. Set its Subcategory to QR Placeholder.");
        Step(4, "Load into Project", "Overwrite the existing version. Then click Update QR Codes.");
        Note("Optional: a Yes/No instance parameter named QR Code turns the QR on or off per sheet.");
        return _body;
    }

    private StackPanel Buttons()
    {
        // One name and description row per command.
        Lead("Everything is on the Garvirel tab, in the Scan2View panel.");
        Row("Update QR Codes", "Rebuilds every QR from scratch and turns auto-update back on.");
        Row("Export PDF", "Exports sheets to PDF with a clickable link on each QR. Selected sheets, or all sheets with a QR.");
        Row("Settings", "Adds the QR Link parameter. Colours, dot and eye styles, centre logo, default size.");
        Row("Set Position", "Copies this sheet's QR position and size to every other sheet. Pinned QRs are skipped.");
        Row("Delete QR Codes", "Removes every QR from all sheets and pauses auto-update. Links and style are kept.");
        Row("Help", "This window.");
        return _body;
    }

    private StackPanel Tips()
    {
        Bullet("Type none in a sheet's QR Link to hide its QR.");
        Bullet("No placeholder? Drag the QR on one sheet and click Set Position. Or add Length parameters QR X, QR Y and QR Size to the title block.");
        Bullet("Each title block size keeps its own placeholder or position.");
        Bullet("Keep good contrast and a light border round the QR. Settings warns when contrast is low.");
        Bullet("QR images are stored in the model, so colleagues without Scan2View still see them.");
        Bullet("A link without https:// gets it added, so phones open it as a web page.");
        // The doubled backslashes in the literal show as single backslashes in the displayed path.
        Bullet("Something wrong? Send %LocalAppData%\\Garvirel\\Scan2View\\log.txt to hello@garvirel.example.");
        return _body;
    }

    /// <summary>
    /// Builds three blocks: a paragraph with inline links, a line of links to legal documents, and
    /// a small muted notice.
    /// </summary>
    private StackPanel About()
    {
        var p = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        p.Inlines.Add(new Run("Scan2View is free, made by "));
        p.Inlines.Add(new Bold(new Run("Garvirel")));
        p.Inlines.Add(new Run(": engineering software, built by engineers. More tools at "));
        p.Inlines.Add(Link("garvirel.example", "https://garvirel.example"));
        p.Inlines.Add(new Run(". Questions: "));
        p.Inlines.Add(Link("hello@garvirel.example", "mailto:hello@garvirel.example"));
        _body.Children.Add(p);

        // Legal documents next to the add-in, linked only when present
        var legal = new TextBlock { Margin = new Thickness(0, 0, 0, 12) };
        // The folder of the loaded assembly. The null case falls back to an empty string, so
        // Combine then yields the bare file names.
        string dir = System.IO.Path.GetDirectoryName(typeof(HelpWindow).Assembly.Location) ?? "";
        // Adds a link only if the file exists, and puts a separator only before the second and
        // later links. For example, with the first and third files present the line reads "Licence
        // Agreement  ·  Third-party notices". The path is turned into a file URI for Link.
        void Doc(string text, string file)
        {
            string path = System.IO.Path.Combine(dir, file);
            if (!System.IO.File.Exists(path)) return;
            if (legal.Inlines.Count > 0) legal.Inlines.Add(new Run("  ·  ") { Foreground = Muted });
            legal.Inlines.Add(Link(text, new Uri(path).AbsoluteUri));
        }
        Doc("Licence Agreement", "EULA.txt");
        Doc("Privacy", "Privacy and Requirements.txt");
        Doc("Third-party notices", "ThirdPartyNotices.txt");
        // When none of the files exist, the empty line is left out, so no blank 12px gap appears.
        if (legal.Inlines.Count > 0) _body.Children.Add(legal);

        _body.Children.Add(new TextBlock
        {
            Text = "Not affiliated with Autodesk. Revit and Shared Views are trademarks of Autodesk, Inc.",
            Foreground = Muted,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        return _body;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private void Lead(string text)
    {
        // A muted, wrapping paragraph with extra space below, used to open a page.
        _body.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 14)
        });
    }

    private void Note(string text)
    {
        // A tinted, rounded box placed 4px below whatever came before it.
        _body.Children.Add(new Border
        {
            Background = AccentSoft,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 4, 0, 0),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
        });
    }

    /// <summary>
    /// A numbered step. A 34px column holds a 24px circle (corner radius 12, half its size) with n
    /// in white, and the second column takes the rest of the width for the bold title and muted
    /// text.
    /// </summary>
    private void Step(int n, string title, string text)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var bubble = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = Accent,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = n.ToString(),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        row.Children.Add(bubble);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Muted,
            Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(panel, 1);
        row.Children.Add(panel);

        _body.Children.Add(row);
    }

    private void Row(string name, string text)
    {
        // The command name sits in a fixed 140px column so all descriptions line up, and the
        // wrapping description fills the rest of the width.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
        var desc = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Muted };
        Grid.SetColumn(desc, 1);
        grid.Children.Add(desc);
        _body.Children.Add(grid);
    }

    private void Bullet(string text)
    {
        // An accent bullet sits in an 18px column with the text wrapping beside it, so wrapped
        // lines stay indented past the bullet.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock { Text = "•", Foreground = Accent });
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(t, 1);
        grid.Children.Add(t);
        _body.Children.Add(grid);
    }

    /// <summary>
    /// Builds a hyperlink in the accent colour. A plain Window does not navigate by itself, so
    /// RequestNavigate hands the URI to the shell, which opens web, mail and file links in their
    /// default handlers.
    /// </summary>
    private static Hyperlink Link(string text, string url)
    {
        var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
        link.Foreground = Accent;
        link.RequestNavigate += (_, e) =>
        {
            // Any exception from starting the handler is caught and dropped, so a failed launch
            // leaves the window unchanged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        };
        return link;
    }
}
