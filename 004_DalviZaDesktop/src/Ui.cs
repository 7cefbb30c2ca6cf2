/*
 * Builds the Avalonia controls that pages assemble into screens: class-styled text blocks, page
 * headers with explainer popups, cards, grouped rows, buttons, status chips, data-grid columns and
 * line icons. Most helpers create fresh controls and return them, but several also overwrite
 * Margin, VerticalAlignment, IsVisible or grid position on controls the caller passes in. Colours
 * are looked up by brush key through Br, and chip tones go through Tone and then HueTint to get a
 * stroke brush and a matching fill. Icons are read from bundled SVG assets, turned into path
 * geometry by LucideIconCache and cached per name, while PageHeader takes its per-page badge and
 * eyebrow from HueTable.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop;

// Shared UI helpers.
public static class Ui
{
    /// <summary>
    /// Default edge length, in device-independent pixels, for Lucide icons; Stretch.Uniform scales
    /// any icon's geometry to fit a square of this size.
    /// </summary>
    public const double IconSizeDefault = 16;

    /// <summary>
    /// The standard page header for a shell page: its title, a lead and an optional explainer popover.
    /// </summary>
    public static Control PageTitle(ShellPage page, string lead, string? explainer = null) => page switch
    {
        ShellPage.Documents            => PageHeader("Evidence & documents", lead, explainer, page),
        ShellPage.Tasks                => PageHeader("Tasks & calendar", lead, explainer, page),
        ShellPage.People               => PageHeader("People & training", lead, explainer, page),
        ShellPage.PrintCentre          => PageHeader("Print centre", lead, explainer, page),
        ShellPage.Requirements         => PageHeader("Requirements", lead, explainer, page),
        ShellPage.Registers            => PageHeader("Registers", lead, explainer, page),
        ShellPage.Assessments          => PageHeader("Assessments", lead, explainer, page),
        ShellPage.Library              => PageHeader("Library", lead, explainer, page),
        ShellPage.Settings             => PageHeader("Settings", lead, explainer, page),
        _                              => PageHeader(page.ToString(), lead, explainer, page),
    };

    /// <summary>@{pg_h1}</summary>
    public static TextBlock H1(string t) => new() { Classes = { "h1" }, Text = t };

    /// <summary>@{pg_h2}</summary>
    public static TextBlock H2(string t) => new() { Classes = { "h2" }, Text = t };

    /// <summary>@{pg_h3}</summary>
    public static TextBlock H3(string t) => new() { Classes = { "h3" }, Text = t };

    /// <summary>@{pg_lead}</summary>
    public static TextBlock Lead(string t) => new()
    {
        Classes = { "lead" },
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 900,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>@{pg_small}</summary>
    public static TextBlock Small(string t) => new()
    {
        Classes = { "small" },
        Text = t,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>@{pg_label}</summary>
    public static TextBlock Label(string t) => new() { Classes = { "label" }, Text = t };

    /// <summary>@{pg_para}</summary>
    public static TextBlock Para(string t) => new()
    {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 820,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>@{pg_mono}</summary>
    public static TextBlock Mono(string t) => new() { Classes = { "mono" }, Text = t };

    /// <summary>@{pg_title_large}</summary>
    public static Control TitleLarge(string t) => new TextBlock { Classes = { "titleLarge" }, Text = t };

    /// <summary>@{pg_title2}</summary>
    public static Control Title2(string t) => new TextBlock { Classes = { "title2" }, Text = t };

    /// <summary>@{pg_callout}</summary>
    public static Control Callout(string t, double? maxWidth = null) => new TextBlock
    {
        Classes = { "callout" },
        Text = t,
        MaxWidth = maxWidth ?? double.PositiveInfinity,
    };

    /// <summary>@{pg_footnote}</summary>
    public static Control Footnote(string t) => new TextBlock { Classes = { "footnote" }, Text = t };

    /// <summary>
    /// @{pg_header}: eyebrow, 24pt title, 2-line lead, "About this screen" and a browse popover.
    /// </summary>
    public static Control PageHeader(string title, string lead, string? explainer = null, ShellPage? page = null)
    {
        // hues falls back to the default tuple, whose strings are all null, when page is null or
        // not in HueTable; its fields are only read inside the hasHue branch, so those nulls are
        // never used.
        var hues = page is { } hHue && HueTable.TryGetValue(hHue, out var hue) ? hue : default;
        var hasHue = page is { } hHue2 && HueTable.ContainsKey(hHue2);

        // Children stack top to bottom: an optional badge row, the large title, then the lead when
        // it has text.
        var col = new StackPanel { Spacing = 6 };

        Control? infoButton = null;
        // Pages in HueTable get a row that starts with a 20px tinted badge holding a 12px icon
        // drawn in the badge fill brush.
        if (hasHue)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            var badge = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(6),
                Background = Br(hues.badgeTint),
                Child = Lucide(hues.icon, 12, Br(hues.badgeFill), center: true, strokeThickness: 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(badge);
            // An empty eyebrow, as HueTable gives Settings, adds no text block, leaving the badge
            // on its own.
            if (hues.eyebrow.Length > 0)
                row.Children.Add(new TextBlock
                {
                    Classes = { "eyebrow" },
                    Text = hues.eyebrow.ToUpperInvariant(),
                    Foreground = Br(hues.badgeFill),
                    VerticalAlignment = VerticalAlignment.Center,
                });

            // This button is added only when an explainer is given; it gets its content and click
            // handler below.
            if (!string.IsNullOrWhiteSpace(explainer))
            {
                infoButton = new Button
                {
                    Classes = { "ghost" }, Width = 22, Height = 22, Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 0),
                };
                // Placing the button in the badge row keeps it level with the eyebrow; the
                // explainer block below finds it through infoButton and so inserts no second row.
                row.Children.Add(infoButton);
            }
            col.Children.Add(row);
        }

        col.Children.Add(new TextBlock { Classes = { "titleLarge" }, Text = title });
        // A null or whitespace-only lead adds no block, so the title is then the last child.
        if (!string.IsNullOrWhiteSpace(lead))
            col.Children.Add(new TextBlock { Classes = { "callout" }, Text = lead, TextWrapping = TextWrapping.Wrap });

        if (!string.IsNullOrWhiteSpace(explainer))
        {
            // Reuses the 22px badge-row button when one exists; for a page with no HueTable entry
            // a 24px top-aligned button is made instead. infoButton is typed as Control, hence the
            // cast.
            var button = (Button)(infoButton ?? new Button
            {
                Classes = { "ghost" }, Width = 24, Height = 24, Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0),
            });
            // The accessible name stands in for the text that this icon-only button lacks.
            Ax(button, "About this screen");

            // The popup opens below the button and lives inside the button's content panel, so it
            // is attached to the button in the visual tree.
            var popup = new Popup
            {
                Placement = PlacementMode.Bottom, PlacementTarget = button,
            };
            // Long explainers scroll inside a 340px-high viewer instead of growing the popup; the
            // 400px text cap fits within the 440px border after its 14px side padding.
            var border = new Border
            {
                Background = Br("Brush.Surface"), BorderBrush = Br("Brush.ControlBorder"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14, 12), MaxWidth = 440,
                Child = new ScrollViewer { MaxHeight = 340, Content = new TextBlock { Classes = { "callout" }, Text = explainer, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 } },
            };
            popup.Child = border;
            button.Content = new Panel
            {
                Children =
                {
                    Lucide("info", 15, Br("Brush.Muted"), center: true, strokeThickness: 2),
                    popup,
                },
            };
            // Each click flips IsOpen, so the same button both opens and closes the explainer.
            button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

            // Without a badge row the fresh button has no parent yet, so it gets its own row
            // inserted at index 0, above the title.
            if (infoButton is null)
                col.Children.Insert(0, new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { button },
                });
        }

        return col;
    }

    /// <summary>@{text_disclosure}</summary>
    public static Control TextDisclosure(string header, Control content, bool startOpen = false)
    {
        // The button starts with no content; Refresh fills it.
        var toggle = new Button
        {
            Classes = { "ghost" }, Padding = new Thickness(0), Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var label = new TextBlock { Classes = { "small" }, Text = header, Foreground = Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center };
        // This first Data is replaced by Refresh before the control is returned.
        var chevron = new Avalonia.Controls.Shapes.Path
        {
            Stroke = Br("Brush.Muted"), StrokeThickness = 1.5,
            Data = Geometry.Parse("M 4,7 L 8,11 L 12,7"),
            Width = 14, Height = 12, VerticalAlignment = VerticalAlignment.Center,
        };

        // Refresh points the chevron down while the content is visible and up while it is hidden,
        // then rebuilds the button's content. Clearing the previous panel first detaches label and
        // chevron, because an Avalonia control can have only one parent and the same two instances
        // are re-added to the new panel.
        void Refresh()
        {
            chevron.Data = content.IsVisible
                ? Geometry.Parse("M 4,7 L 8,11 L 12,7")
                : Geometry.Parse("M 4,11 L 8,7 L 12,11");
            if (toggle.Content is StackPanel previous)
                previous.Children.Clear();
            toggle.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 5,
                Children = { label, chevron },
            };
        }

        // The content's IsVisible is the only state; the toggle reads it back rather than keeping
        // its own flag.
        toggle.Click += (_, _) =>
        {
            content.IsVisible = !content.IsVisible;
            Refresh();
        };
        // The caller's content is shown or hidden here whatever its IsVisible was, and Refresh
        // must follow so the chevron matches, e.g. pointing down when startOpen is true.
        content.IsVisible = startOpen;
        Refresh();

        return new StackPanel { Spacing = 4, Children = { toggle, content } };
    }

    /// <summary>
    /// @{req_label}: requirement title in a single ellipsised line, reference beside it in small mono.
    /// </summary>
    public static Control RequirementLabel(string title, string code)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        // The code block is left out when code is null or empty, so the row then holds only the
        // title.
        if (!string.IsNullOrEmpty(code))
            row.Children.Add(new TextBlock
            {
                Classes = { "monoSm" }, Text = code,
                Foreground = Br("Brush.Muted"), VerticalAlignment = VerticalAlignment.Center,
            });
        return row;
    }

    /// <summary>@{info_dot} — a fixed-size button whose ⓘ glyph opens a themed popup with <paramref name="text"/></summary>
    public static Control InfoDot(string text, string toolTip = "About this")
    {
        // Same popup pattern as the page-header explainer, but at 20px with a 14px glyph.
        var button = new Button
        {
            Classes = { "ghost" }, Width = 20, Height = 20, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
        };
        // The popup text is also set as help text, so assistive technology can reach it without
        // opening the popup.
        Ax(button, toolTip, text);

        var popup = new Popup
        {
            Placement = PlacementMode.Bottom, PlacementTarget = button,
        };
        var border = new Border
        {
            Background = Br("Brush.Surface"), BorderBrush = Br("Brush.ControlBorder"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 12), MaxWidth = 440,
            Child = new ScrollViewer { MaxHeight = 340, Content = new TextBlock { Classes = { "callout" }, Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 } },
        };
        popup.Child = border;
        button.Content = new Panel
        {
            Children =
            {
                Lucide("info", 14, Br("Brush.Muted"), center: true, strokeThickness: 2),
                popup,
            },
        };
        button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        return button;
    }

    /// <summary>@{quote_block}</summary>
    public static Control QuoteBlock(string text, double? maxHeight = null)
    {
        // SelectableTextBlock lets readers select and copy the quoted text.
        var quote = new SelectableTextBlock
        {
            Classes = { "quote" },
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 860,
        };
        // With a height cap the quote scrolls inside a viewer whose scroll bar is hidden, and the
        // right padding grows from 0 to 8; without one the quote takes its full height. Both forms
        // share the 2px green left rule.
        if (maxHeight.HasValue)
            return new Border
            {
                BorderBrush = Br("Brush.Green"),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(14, 2, 8, 2),
                Child = new ScrollViewer { MaxHeight = maxHeight.Value, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Content = quote },
            };
        return new Border
        {
            BorderBrush = Br("Brush.Green"),
            BorderThickness = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(14, 2, 0, 2),
            Child = quote,
        };
    }

    /// <summary>@{grouped_rows} — rows separated by 1px hairlines inside one rounded surface</summary>
    public static Control GroupedRows((Control? label, Control content)[] rows, string? footnote = null)
    {
        // Only 4px of vertical padding; each row adds its own 14px side margin so rows and
        // hairlines share the same inset.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10), Background = Br("Brush.Surface"),
            BorderBrush = Br("Brush.Divider"), BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 4),
        };

        var column = new StackPanel { Spacing = 0 };
        // For n rows this adds n grids and n − 1 hairlines, e.g. three rows give five children; no
        // hairline follows the last row.
        for (var i = 0; i < rows.Length; i++)
        {
            var (label, content) = rows[i];
            // The label takes the star column and the content the auto-sized right column, each
            // row fixed at 44px; a null label leaves the left column empty.
            var grid = new Grid { ColumnDefinitions = new($"*,Auto"), Height = 44, Margin = new Thickness(14, 0) };
            if (label is not null)
            {
                Avalonia.Controls.Grid.SetColumn(label, 0);
                label.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(label);
            }
            // VerticalAlignment and Grid.Column are set on the caller's controls, replacing any
            // values they already had.
            content.VerticalAlignment = VerticalAlignment.Center;
            Avalonia.Controls.Grid.SetColumn(content, 1);
            grid.Children.Add(content);
            column.Children.Add(grid);
            if (i < rows.Length - 1)
                column.Children.Add(new Border { Height = 1, Background = Br("Brush.Divider"), Margin = new Thickness(14, 0) });
        }
        card.Child = column;

        // Only null skips the footnote; an empty string still adds an empty callout under the
        // card.
        if (footnote is null)
            return card;

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(card);
        stack.Children.Add(new TextBlock { Classes = { "callout" }, Text = footnote, TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    /// <summary>@{grouped_list}</summary>
    public static Control GroupedList(Control content, string? footnote = null)
    {
        // Unlike GroupedRows, the caller's content fills the card with 14 by 8 padding and no
        // separators are added.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10), Background = Br("Brush.Surface"),
            BorderBrush = Br("Brush.Divider"), BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 8),
            Child = content,
        };
        if (footnote is null)
            return card;

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(card);
        stack.Children.Add(new TextBlock { Classes = { "callout" }, Text = footnote, TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    /// <summary>@{optional_label}</summary>
    public static Control OptionalLabel(string text, bool optional)
    {
        // The text is built from two runs so the suffix can differ in weight and colour from the
        // label.
        var label = new TextBlock { Classes = { "body" } };
        label.Inlines!.Add(new Run(text));
        // When optional is false the second run is empty, so the label renders as the text alone.
        label.Inlines.Add(new Run(optional ? " (optional)" : "") { FontWeight = FontWeight.Normal, Foreground = Br("Brush.Muted") });
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>Page wrapper: generous padding + max width.</summary>
    public static ScrollViewer Page(params Control[] children)
    {
        // Content is capped at 760px and centred, with a larger bottom margin than top; the
        // ScrollViewer lets taller pages scroll.
        var stack = new StackPanel
        {
            Margin = new Thickness(32, 30, 32, 44),
            Spacing = 14,
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (var child in children)
            stack.Children.Add(child);
        return new ScrollViewer { Content = stack };
    }

    /// <summary>Vertical stack helper.</summary>
    public static StackPanel Col(double spacing, params Control[] c)
    {
        // Children are added in argument order, spaced by the given amount; Row below differs only
        // in orientation.
        var s = new StackPanel { Spacing = spacing };
        foreach (var child in c) s.Children.Add(child);
        return s;
    }

    /// <summary>Horizontal stack helper.</summary>
    public static StackPanel Row(double spacing, params Control[] c)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in c) s.Children.Add(child);
        return s;
    }

    /// <summary>
    /// An empty border whose only role is to take up h pixels of height.
    /// </summary>
    public static Control Spacer(double h) => new Border { Height = h };

    /// <summary>A card: surface fill, divider border, 9pt radius.</summary>
    public static Border Card(Control content, double vPad = 16, double hPad = 18, double radius = 9)
        => new()
        {
            Padding = new Thickness(hPad, vPad),
            CornerRadius = new CornerRadius(radius),
            Background = Br("Brush.Surface"),
            BorderBrush = Br("Brush.Divider"),
            BorderThickness = new Thickness(1),
            Child = content,
        };

    /// <summary>A bar with a leading title and optional trailing controls — `section()`.</summary>
    public static Border Section(string title, Control body, Control? trailing = null, double vPad = 16)
    {
        // The title and the optional trailing controls share one horizontal row, 10px apart, above
        // the body.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var titleBlock = new TextBlock { Classes = { "h3" }, Text = title, VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(titleBlock);

        if (trailing is not null)
        {
            var trailingHost = new StackPanel { Orientation = Orientation.Horizontal };
            trailingHost.HorizontalAlignment = HorizontalAlignment.Right;
            trailingHost.VerticalAlignment = VerticalAlignment.Center;
            trailingHost.Children.Add(trailing);
            bar.Children.Add(trailingHost);
        }

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(bar);
        stack.Children.Add(body);
        // Card receives the caller's vertical padding but keeps its default 18px horizontal
        // padding and 9px radius.
        return Card(stack, vPad);
    }

    /// <summary>
    /// Attach an accessible name (and optional help text) to any control.
    /// </summary>
    internal static void Ax(Control c, string name, string? help = null)
    {
        AutomationProperties.SetName(c, name);
        // Help text is only set when non-empty, so a null or empty help leaves the control's help
        // text as it was.
        if (!string.IsNullOrEmpty(help))
            AutomationProperties.SetHelpText(c, help);
    }

    /// <summary>Empty-state block: a tinted icon, a headline, a hint and an optional action.</summary>
    public static Control EmptyState(string iconName, string title, string hint, Control? action = null, string? hueBrush = null)
    {
        // Capped at 430px wide, with the hint capped at 420 inside it.
        var col = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top, MaxWidth = 430 };
        // The icon brush defaults to the Stone key when no hue brush is given.
        col.Children.Add(Lucide(iconName, 20, Br(hueBrush ?? "Brush.Stone"), center: false, strokeThickness: 2));
        col.Children.Add(new TextBlock { Classes = { "headline" }, Text = title });
        col.Children.Add(new TextBlock { Classes = { "callout" }, Text = hint, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        if (action is not null)
        {
            // The action's own margin is replaced with an 8px top gap.
            action.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(action);
        }

        return new Border { Padding = new Thickness(12, 14), MaxHeight = 120, HorizontalAlignment = HorizontalAlignment.Left, Child = col };
    }

    // ---- Components -------------------------------------------------------------------------------------------

    public static Button Btn(string text, System.Windows.Input.ICommand? command = null, string classes = "", int minWidth = 0,
                             string? axName = null, string? axHelp = null)
    {
        // The plain text becomes the content and, unless axName is given, the accessible name too.
        var button = new Button { Content = text };
        if (command is not null) button.Command = command;
        // A minWidth of zero or less leaves MinWidth unset.
        if (minWidth > 0) button.MinWidth = minWidth;
        // Classes are space-separated with empty entries dropped, so "primary  wide" adds two
        // classes and the default empty string adds none.
        foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            button.Classes.Add(c);
        Ax(button, axName ?? text, axHelp);
        return button;
    }

    /// <summary>
    /// PrimaryBtn, GhostBtn and DangerBtn differ only in the style class they pass to Btn: primary,
    /// ghost and destructive.
    /// </summary>
    public static Button PrimaryBtn(string text, System.Windows.Input.ICommand? command = null,
                                    int minWidth = 0, string? axName = null, string? axHelpText = null)
        => Btn(text, command, "primary", minWidth, axName, axHelpText);

    public static Button GhostBtn(string text, System.Windows.Input.ICommand? command = null,
                                  int minWidth = 0, string? axName = null, string? axHelpText = null)
        => Btn(text, command, "ghost", minWidth, axName, axHelpText);

    public static Button DangerBtn(string text, System.Windows.Input.ICommand? command = null,
                                   int minWidth = 0, string? axName = null, string? axHelpText = null)
        => Btn(text, command, "destructive", minWidth, axName, axHelpText);

    /// <summary>A wrapping row of buttons with consistent spacing.</summary>
    public static Control BtnRow(params Button[] buttons)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
        {
            // Each button gets 8px on the right and bottom, replacing its margin, so gaps appear
            // both between buttons and between wrapped lines.
            b.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(b);
        }

        return row;
    }

    /// <summary>Re-apply the spacing after the panel is populated with an existing row.</summary>
    public static void WrapGaps(WrapPanel row)
    {
        // Applies the same 8px right and bottom gap as BtnRow, but only to children that are
        // Controls.
        foreach (var child in row.Children)
        {
            if (child is Control c)
                c.Margin = new Thickness(0, 0, 8, 8);
        }
    }

    /// <summary>A captioned field: small bold label above the control (the @{labeled} fixed stack).</summary>
    public static Control Labeled(string label, Control field)
    {
        var col = new StackPanel { Spacing = 5 };
        col.Children.Add(Label(label));
        col.Children.Add(field);
        return col;
    }

    /// <summary>A captioned field helper, for fields with no richer type.</summary>
    public static StackPanel FormField(string label, Control field)
    {
        // Builds the same label-over-field stack as Labeled, with 6px spacing instead of 5 and a
        // StackPanel return type.
        var col = new StackPanel { Spacing = 6 };
        col.Children.Add(Label(label));
        col.Children.Add(field);
        return col;
    }

    /// <summary>
    /// A two-column label/value grid: one row per pair, label in the fixed-width first column, value in the second.
    /// </summary>
    public static Grid FormGrid(int labelWidth, params (string Label, Control Value)[] rows)
    {
        // For labelWidth 140 and three pairs the grid gets columns "140,*" and rows
        // "Auto,Auto,Auto", one auto-sized row per pair.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"{labelWidth},*"),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rows.Length))),
        };

        for (var i = 0; i < rows.Length; i++)
        {
            // An empty label adds no text block, but the value still goes in the second column of
            // its row.
            if (rows[i].Label.Length > 0)
            {
                // The label is top-aligned with a 7px top margin, so beside a tall value it stays
                // at the top of the row; 12px on the right separates it from the value.
                var label = new TextBlock { Classes = { "label" }, Text = rows[i].Label, Margin = new Thickness(0, 7, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                Avalonia.Controls.Grid.SetRow(label, i);
                grid.Children.Add(label);
            }

            Avalonia.Controls.Grid.SetRow(rows[i].Value, i);
            Avalonia.Controls.Grid.SetColumn(rows[i].Value, 1);
            grid.Children.Add(rows[i].Value);
        }

        return grid;
    }

    /// <summary>A status chip: rounded capsule with bullet dot + label, colour from tone. Outline dots for neutral tones (colour-blind safe).</summary>
    public static Border Chip(string text, string tone = "neutral", bool mono = false)
    {
        // The tone picks the brush key used for text and dot and, through HueTint, the fill. For
        // example "warn" gives Brush.Ochre on Brush.OchreTint with a solid dot, and "ok" gives
        // Brush.GreenSoft on Brush.SelBg.
        var brushKey = Tone(tone);
        // Only the literal "neutral" and "none" get a hollow dot; any other unknown tone also maps
        // to Stone but keeps a solid dot.
        var outline = tone == "neutral" || tone == "none";
        var label = new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeight.Medium, Foreground = Br(brushKey),
            TextWrapping = TextWrapping.NoWrap,
        };
        // The mono option uses the comma-separated fallback list in FontFamilies.Mono.
        if (mono) label.FontFamily = new FontFamily(FontFamilies.Mono);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var dot = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center };
        if (outline)
        {
            dot.Background = Brushes.Transparent;
            dot.BorderBrush = Br(brushKey);
            dot.BorderThickness = new Thickness(1.2);
        }
        else
            dot.Background = Br(brushKey);
        stack.Children.Add(dot);
        stack.Children.Add(label);
        return new Border
        {
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(5),
            Background = Br(HueTint(brushKey)),
            BorderThickness = new Thickness(0),
            Child = stack,
        };
    }

    /// <summary>
    /// Map semantic tones onto the @{readiness_tones} brushes: ok = satisfied, review = the human gate ("someone must review"),
    /// warn = needs attention, bad = risk, info = neutral. "review" is distinct from "ok" on purpose;
    /// the human gate must read as different from a pass.
    /// </summary>
    static string Tone(string tone) => tone switch
    {
        "ok" or "open" => "Brush.GreenSoft",
        "review"       => "Brush.Violet",
        "warn"         => "Brush.Ochre",
        "bad"          => "Brush.Red",
        "info"         => "Brush.Stone",
        _              => "Brush.Stone",
    };

    /// <summary>
    /// Exposes Tone unchanged, e.g. ToneBrushKey("review") returns "Brush.Violet".
    /// </summary>
    public static string ToneBrushKey(string tone) => Tone(tone);

    /// @{readiness_tones} — a softly-tinted tone brush for chip fill.
    static string HueTint(string hueBrush) => hueBrush switch
    {
        "Brush.Green" or "Brush.GreenSoft" => "Brush.SelBg",
        "Brush.Teal"  => "Brush.TealTint",
        "Brush.Clay"  => "Brush.ClayTint",
        "Brush.Berry" => "Brush.BerryTint",
        "Brush.Umber" => "Brush.UmberTint",
        "Brush.Ochre" => "Brush.OchreTint",
        "Brush.Violet" => "Brush.VioletTint",
        "Brush.Stone" => "Brush.StoneTint",
        "Brush.Red"   => "Brush.RedTint",
        _             => "Brush.SelBg",
    };

    // ---- Data grid ---------------------------------------------------------------------------------------------

    public static DataGrid Grid(int rowHeight = 36)
        => new()
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            RowHeight = rowHeight,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single,
        };

    /// <summary>
    /// This Col overload builds a data-grid text column bound to path with a fixed pixel width, not
    /// a StackPanel.
    /// </summary>
    public static DataGridTextColumn Col(string header, string path, double width)
        => new()
        {
            Header = header,
            Binding = new Avalonia.Data.Binding(path),
            Width = new DataGridLength(width),
        };

    /// <summary>
    /// Each cell gets a fresh TextBlock bound to path against the row item; the true flag lets the
    /// grid recycle built cells as rows scroll.
    /// </summary>
    public static DataGridTemplateColumn MonoCol(string header, string path, double width)
    {
        var col = new DataGridTemplateColumn
        {
            Header = header, Width = new DataGridLength(width),
            CellTemplate = new FuncDataTemplate<object?>((_, _) =>
            {
                var tb = new TextBlock { Classes = { "monoSm" }, VerticalAlignment = VerticalAlignment.Center };
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
                return tb;
            }, true),
        };
        return col;
    }

    /// @{pg_card_text_column} — wrapping body text
    public static DataGridTemplateColumn WrapCol(string header, string path, double width)
    {
        // Same cell pattern as MonoCol, but with default text styling and wrapping instead of the
        // small mono class.
        var col = new DataGridTemplateColumn
        {
            Header = header, Width = new DataGridLength(width),
            CellTemplate = new FuncDataTemplate<object?>((_, _) =>
            {
                var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                tb.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path));
                return tb;
            }, true),
        };
        return col;
    }

    /// <summary>
    /// A single-colour Lucide line icon, loaded from the bundled SVG assets.
    /// </summary>
    public static Control Lucide(string name, double size = IconSizeDefault, IBrush? stroke = null,
                                 bool center = false, double strokeThickness = 2)
    {
        // Fill is null so only the outline is drawn, with round caps and joins; Uniform stretch
        // fits the geometry into a size-by-size box whatever the icon's own coordinate range. When
        // center is false the icon sits at the top left of its slot.
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Shape(name),
            Stretch = Stretch.Uniform,
            Stroke = stroke ?? Br("Brush.Ink"),
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = null,
            Width = size, Height = size,
            HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = center ? VerticalAlignment.Center : VerticalAlignment.Top,
        };
        return icon;
    }

    public static Geometry? Shape(string name)
    {
        // Blank names return null without touching the cache; a Path whose Data is null draws
        // nothing.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Any exception from loading or parsing also yields null, so a bad icon name does not stop
        // a page from being built.
        try { return LucideIconCache.Get(name); }
        catch { return null; }
    }

    /// <summary>
    /// Every brush key in this class is resolved through this one call into Helpers.Brush.
    /// </summary>
    public static IBrush Br(string key) => Helpers.Brush(key);

    /// <summary>
    /// Turns bundled SVG icon files into Avalonia geometry by reading only the shape attributes of
    /// path, circle, line, rect, ellipse, polyline and polygon elements; other elements and
    /// attributes are not read.
    /// </summary>
    internal static class LucideIconCache
    {
        /// <summary>
        /// Keyed by icon name; nothing here ever removes an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Geometry> Cache = new();
        /// <summary>
        /// Captures the d attribute of each path element; here and in every regex below, attribute
        /// values must be in double quotes.
        /// </summary>
        private static readonly Regex PathRegex = new("<path[^>]*d=\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// The circle and line regexes only match when the attributes appear in this exact order: a
        /// circle needs cx, then cy, then r. A rect or an ellipse is matched whole and its
        /// attributes read by name in any order; a rect without x and y is not drawn.
        /// </summary>
        private static readonly Regex CircleRegex = new("<circle[^>]*cx=\"([^\"]+)\"[^>]*cy=\"([^\"]+)\"[^>]*r=\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// A line must list x1, y1, x2 and y2 in that order.
        /// </summary>
        private static readonly Regex LineRegex = new("<line[^>]*x1=\"([^\"]+)\"[^>]*y1=\"([^\"]+)\"[^>]*x2=\"([^\"]+)\"[^>]*y2=\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// Captures the element name and its whole attribute text, which AttrRegex then splits into
        /// name and value pairs.
        /// </summary>
        private static readonly Regex RectOrEllipseRegex = new("<(rect|ellipse)\\b([^>]*)>", RegexOptions.Compiled);
        private static readonly Regex AttrRegex = new("([\\w-]+)=\"([^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Matches both polyline and polygon; the match text is checked later to tell them apart.
        /// </summary>
        private static readonly Regex PolyRegex = new("<poly(?:line|gon)[^>]*points=\"([^\"]+)\"", RegexOptions.Compiled);

        /// <summary>
        /// The static lambda builds the geometry on first request. A missing asset reads as an
        /// empty string and caches an empty GeometryGroup, so it is not retried. Under concurrent
        /// first calls for one name the factory may run more than once, and only one result is
        /// kept.
        /// </summary>
        public static Geometry Get(string name) => Cache.GetOrAdd(name, static n => ParseShape(ReadIconInternal(n)));

        /// <summary>
        /// No shapes give an empty group, one shape is returned as is, and several are wrapped in a
        /// GeometryGroup.
        /// </summary>
        internal static Geometry ParseShape(string xml)
        {
            var geoms = ParseGeoms(xml);
            if (geoms.Count == 0) return new GeometryGroup();
            if (geoms.Count == 1) return geoms[0];
            var grp = new GeometryGroup();
            foreach (var g in geoms) grp.Children.Add(g);
            return grp;
        }

        private static string ReadIconInternal(string name)
        {
            try
            {
                // Icons are embedded resources addressed by file name, e.g. the name "info" opens
                // Assets/Icons/info.svg.
                using var stream = AssetLoader.Open(new Uri($"avares://DalviZa.Desktop/Assets/Icons/{name}.svg"));
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                // Any failure to open or read returns an empty string, which parses to no shapes.
                return "";
            }
        }

        /// <summary>
        /// Shapes are collected by element kind, not in document order: paths first, then circles,
        /// lines, rects and ellipses, then polylines and polygons.
        /// </summary>
        internal static List<Geometry> ParseGeoms(string xml)
        {
            var geoms = new List<Geometry>();
            foreach (Match match in PathRegex.Matches(xml))
                Add(geoms, match.Groups[1].Value);
            foreach (Match match in CircleRegex.Matches(xml))
            {
                // A circle is added only when all three numbers parse.
                if (TryD(match.Groups[1].Value, out var cx) && TryD(match.Groups[2].Value, out var cy) && TryD(match.Groups[3].Value, out var r))
                    Add(geoms, Oval(cx, cy, r, r));
            }
            foreach (Match match in LineRegex.Matches(xml))
                Add(geoms, $"M {match.Groups[1].Value} {match.Groups[2].Value} L {match.Groups[3].Value} {match.Groups[4].Value}");
            foreach (Match match in RectOrEllipseRegex.Matches(xml))
            {
                // A repeated attribute name within one element makes ToDictionary throw; Shape
                // catches that, so the whole icon comes back as null.
                var at = AttrRegex.Matches(match.Groups[2].Value).ToDictionary(a => a.Groups[1].Value, a => a.Groups[2].Value);
                // Num returns NaN for a missing or unparsable attribute.
                double Num(string key) => at.TryGetValue(key, out var raw) && TryD(raw, out var v) ? v : double.NaN;
                // A rect becomes a closed outline: move to the top-left corner, go across by the
                // width, down by the height, then back. An ellipse is drawn as the circle is.
                if (match.Groups[1].Value == "ellipse")
                {
                    double cx = Num("cx"), cy = Num("cy"), erx = Num("rx"), ery = Num("ry");
                    // The sum is NaN if any one value is NaN, so a single test rejects an ellipse
                    // missing cx, cy, rx or ry.
                    if (!double.IsNaN(cx + cy + erx + ery))
                        Add(geoms, Oval(cx, cy, erx, ery));
                    continue;
                }
                // Here rx and ry hold the x and y position, not corner radii. For x=3 y=4 width=18
                // height=16 the path is "M 3 4 H 21 V 20 H 3 Z".
                double rw = Num("width"), rh = Num("height"), rx = Num("x"), ry = Num("y");
                if (!double.IsNaN(rw + rh + rx + ry))
                    Add(geoms, FormattableString.Invariant($"M {rx} {ry} H {rx + rw} V {ry + rh} H {rx} Z"));
            }
            foreach (Match match in PolyRegex.Matches(xml))
            {
                // The builder starts with M, so the first good point becomes the move target and
                // later points are joined with L.
                var sb = new System.Text.StringBuilder("M ");
                var first = true;
                // Numbers are taken in x, y pairs whether commas or spaces separate them, so
                // "3,6 9,12 15,6" and "3 6 9 12 15 6" both become "M 3 6 L 9 12 L 15 6".
                var nums = System.Text.RegularExpressions.Regex.Split(match.Groups[1].Value.Trim(), @"[\s,]+");
                // A trailing odd number has no partner and is dropped.
                for (var i = 0; i + 1 < nums.Length; i += 2)
                {
                    // A pair that fails to parse is skipped; if it was the first, the next good
                    // pair becomes the move target.
                    if (!TryD(nums[i], out var x) || !TryD(nums[i + 1], out var y)) continue;
                    sb.Append(first ? "" : " L ").Append(FormattableString.Invariant($"{x} {y}"));
                    first = false;
                }
                // A polyline with no usable point adds nothing, so it never produces a bare "M "; a
                // polygon is closed back to its first point.
                if (!first) Add(geoms, sb + (match.Value.StartsWith("<polygon") ? " Z" : ""));
            }
            return geoms;
        }

        /// <summary>
        /// Path data has no circle or ellipse primitive, so each becomes two half-arcs. For example,
        /// cx=12 cy=12 r=10 gives "M 2 12 A 10 10 0 1 0 22 12 A 10 10 0 1 0 2 12 Z".
        /// </summary>
        private static string Oval(double cx, double cy, double rx, double ry) =>
            FormattableString.Invariant($"M {cx - rx} {cy} A {rx} {ry} 0 1 0 {cx + rx} {cy} A {rx} {ry} 0 1 0 {cx - rx} {cy} Z");

        /// <summary>
        /// Parses with the invariant culture, so a comma decimal separator in the user's locale
        /// cannot misread SVG numbers.
        /// </summary>
        private static bool TryD(string raw, out double value) =>
            double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);

        private static void Add(List<Geometry> geoms, string svgPathData)
        {
            // A string the geometry parser rejects is dropped, so one malformed element removes
            // only its own shape.
            try { geoms.Add(StreamGeometry.Parse(svgPathData)); }
            catch (Exception) { }
        }
    }

    /// <summary>Calendar date picker showing the date as d MMM yyyy.</summary>
    public static CalendarDatePicker DateField(DateTime? value = null)
        => new()
        {
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "d MMM yyyy",
            Watermark = "Not set",
            SelectedDate = value,
            Width = 180,
        };

    /// <summary>Label/value row for the evidence-request cards.</summary>
    public static Control InfoLine(string label, string value)
    {
        // The fixed 12px third column leaves an empty gutter to the right of the wrapping value.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,12") };
        var labelBlock = new TextBlock { Text = label, Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center };
        var valueBlock = new TextBlock { Text = value, Classes = { "monoSm" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        Avalonia.Controls.Grid.SetColumn(labelBlock, 0);
        Avalonia.Controls.Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        // Only a top border is drawn, so stacked lines are divided by single rules.
        return new Border
        {
            Background = Br("Brush.Surface"), BorderBrush = Br("Brush.Divider"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 8),
            Child = grid,
        };
    }

    /// <summary>Font family stacks.</summary>
    public static class FontFamilies
    {
        /// <summary>
        /// Each constant is a comma-separated list of family names for Avalonia to try in order.
        /// </summary>
        public const string Mono = "JetBrains Mono, SF Mono, Menlo, Consolas, monospace";
        public const string Serif = "New York, Georgia, Hoefler Text, Times New Roman";
        public const string Ui = "SF Pro Text, SF Pro, Host Grotesk, Helvetica Neue, Helvetica, Arial";
    }

    /// <summary>Per-page header styling: eyebrow text, icon name, badge fill brush key and badge tint brush key.</summary>
    public static readonly Dictionary<ShellPage, (string eyebrow, string icon, string badgeFill, string badgeTint)> HueTable = new()
    {
        [ShellPage.Today]                = ("Prepare", "house", "Brush.Ochre", "Brush.OchreTint"),
        [ShellPage.Requirements]         = ("Prepare", "list-checks", "Brush.Green", "Brush.SelBg"),
        [ShellPage.Documents]            = ("Prepare", "files", "Brush.Teal", "Brush.TealTint"),
        [ShellPage.Tasks]                = ("Prepare", "calendar-days", "Brush.Clay", "Brush.ClayTint"),
        [ShellPage.Registers]            = ("Operate", "clipboard-list", "Brush.Umber", "Brush.UmberTint"),
        [ShellPage.People]               = ("Operate", "users", "Brush.Berry", "Brush.BerryTint"),
        [ShellPage.Assessments]          = ("Assess", "clipboard-check", "Brush.Violet", "Brush.VioletTint"),
        [ShellPage.Library]              = ("Assess", "book-open", "Brush.Ink", "Brush.SelBg"),
        [ShellPage.PrintCentre]          = ("Operate", "printer", "Brush.Stone", "Brush.StoneTint"),
        [ShellPage.Settings]             = ("", "settings", "Brush.Stone", "Brush.StoneTint"),
    };
}
