/*
 * Builds small WPF pieces for the pattern page and guards access to optional AI members.
 * PatternPageUi returns cards, titles, chips, buttons, scroll viewers and preview thumbnails that
 * share frozen brushes and fixed sizes. StructuredAiCompatibility looks up SmartPet members by
 * reflection once, in static initializers, and each call checks the resulting delegates, so a
 * member that is absent gives a fallback instead of a load failure. When a cloud exception reports
 * missing sign-in or pixels, CloudProblem queues SysaVikGate.ShowNeeded on the UI dispatcher,
 * which reads settings and opens the AI-needed window while swallowing any exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Tortabex;

/// <summary>Small, consistent pieces used by the four-step pattern page.</summary>
internal static class PatternPageUi
{
    /// <summary>
    /// Each brush is created and frozen once and shared by every chip; a frozen brush is read-only
    /// and can be used from any thread.
    /// </summary>
    private static readonly SolidColorBrush ChipBg =
        Frozen(0xEE, 0xF2, 0xF8);

    private static readonly SolidColorBrush ChipGreenBg =
        Frozen(0xE7, 0xF5, 0xEC);

    private static readonly SolidColorBrush ChipGreenFg =
        Frozen(0x1E, 0x7A, 0x44);

    /// <summary>
    /// WPF path markup strings meant for the icon parameters of Title, IconButton and LinkButton.
    /// </summary>
    internal const string ScanIcon =
        "M4,8 L4,5 Q4,4 5,4 L8,4 M16,4 L19,4 Q20,4 20,5 L20,8 M20,16 L20,19 " +
        "Q20,20 19,20 L16,20 M8,20 L5,20 Q4,20 4,19 L4,16 M7,12 L17,12";
    internal const string RefreshIcon =
        "M19,12 A7,7 0 1 1 16.9,7 M17,3.5 L17,7.5 L13,7.5";
    internal const string SlidersIcon =
        "M5,7 L19,7 M5,12 L19,12 M5,17 L19,17 M9,5 L9,9 M15,10 L15,14 M11,15 L11,19";
    internal const string UndoIcon =
        "M8,8 L4,12 L8,16 M4,12 L14,12 Q19,12 19,16.5 L19,18";

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        SolidColorBrush brush = new(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only the bottom margin is set, so stacked cards get 8 units between them and no gap above
    /// the first.
    /// </summary>
    internal static Border Card(double padding = 10)
        => PixyStyles.CreateCard(
            cornerRadius: 10,
            padding: new Thickness(padding),
            margin: new Thickness(0, 0, 0, 8));

    internal static FrameworkElement Title(
        string text,
        string? note = null,
        string? icon = null)
    {
        // LastChildFill lets the title text, which is added last, take whatever width the docked
        // note and glyph leave.
        DockPanel row = new() { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };

        // The note must be added before the title so it keeps its docked space on the right; past
        // 240 units it is trimmed with an ellipsis instead of wrapping.
        if (note != null)
        {
            TextBlock muted = Muted(note);
            muted.TextWrapping = TextWrapping.NoWrap;
            muted.TextTrimming = TextTrimming.CharacterEllipsis;
            muted.MaxWidth = 240;
            muted.VerticalAlignment = VerticalAlignment.Center;
            muted.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(muted, Dock.Right);
            row.Children.Add(muted);
        }

        if (icon != null)
        {
            FrameworkElement glyph = PixyIcons.Icon(
                icon,
                PixyStyles.PrimaryBlueBrush,
                15);
            glyph.Margin = new Thickness(0, 0, 6, 0);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
        }
        // Only the title text goes through PixyLocalizer.T; the note is shown exactly as passed.
        row.Children.Add(new TextBlock
        {
            Text = PixyLocalizer.T(text),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.PrimaryBlueBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    /// <summary>
    /// The green flag switches background, foreground and weight together; the chip text is not
    /// localized here.
    /// </summary>
    internal static Border Chip(string text, bool green = false) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(0, 4, 4, 0),
        Background = green ? ChipGreenBg : ChipBg,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            Foreground = green ? ChipGreenFg : PixyStyles.PrimaryBlueBrush,
            FontWeight = green ? FontWeights.SemiBold : FontWeights.Normal
        }
    };

    internal static TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = PixyStyles.TextSecondaryBrush,
        TextWrapping = TextWrapping.Wrap
    };

    // A status line is not guaranteed to relayout its whole page once measured.
    // Keep one explicit surface truthful instead of leaving inherited padding.
    internal static void CollapseWhenEmpty(TextBlock text)
    {
        // A null block is ignored so callers can pass an optional status line.
        if (text == null) return;
        // AddValueChanged reacts to every later change of Text, so visibility follows the content;
        // the null-conditional skips hooking if no descriptor is found.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            TextBlock.TextProperty, typeof(TextBlock))?.AddValueChanged(
            text,
            (_, _) => text.Visibility = string.IsNullOrEmpty(text.Text)
                ? Visibility.Collapsed : Visibility.Visible);
        // The initial state is set directly because the hook only fires on later changes; null or
        // empty text collapses at once.
        text.Visibility = string.IsNullOrEmpty(text.Text)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    internal static TextBlock Tip(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 300
    };

    internal static ScrollViewer Scroll(FrameworkElement content)
    {
        ScrollViewer viewer = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
            Focusable = false
        };
        // A styling failure is ignored so the viewer is still returned, only unstyled.
        try { PixyStyles.ApplyPixyScrollStyle(viewer); } catch { }
        return viewer;
    }

    internal static Button IconButton(string icon, string tip)
    {
        // The secondary button is created empty and its content is replaced by the icon; Focusable
        // false keeps a click from taking keyboard focus.
        Button button = PixyStyles.CreateSecondaryButton("", false);
        button.Content = PixyIcons.Icon(icon, PixyStyles.PrimaryBlueBrush, 15);
        button.Width = 30;
        button.MinWidth = 30;
        button.Height = 28;
        button.Padding = new Thickness(0);
        button.BorderBrush = PixyStyles.CardBorderBrush;
        button.Focusable = false;
        button.ToolTip = tip;
        PixyMotion.AttachPress(button, 1.02, 0.97);
        return button;
    }

    internal static Button LinkButton(string icon, string text)
    {
        // Same base as IconButton, but the icon and a semibold label sit centered in a full-width
        // row.
        Button button = PixyStyles.CreateSecondaryButton("", false);
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        FrameworkElement glyph = PixyIcons.Icon(icon, PixyStyles.PrimaryBlueBrush, 15);
        glyph.Margin = new Thickness(0, 0, 7, 0);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = PixyStyles.PrimaryBlueBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = panel;
        button.Height = 34;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.BorderBrush = PixyStyles.CardBorderBrush;
        button.Focusable = false;
        PixyMotion.AttachPress(button, 1.01, 0.98);
        return button;
    }

    /// <summary>Small preview image, aspect preserved, or a honest state.</summary>
    internal static FrameworkElement Thumb(
        ExplorerCandidate? c,
        double width,
        double height,
        bool pending = true)
    {
        // The frame has a fixed size with ClipToBounds, so nothing inside can draw outside it.
        Border frame = new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            BorderBrush = PixyStyles.CardBorderBrush,
            Background = Brushes.White,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // There are three outcomes: a candidate is rendered at 120 × 120 and scaled to the frame,
        // a missing candidate that is still pending shows a spinner, and a missing one that is not
        // pending leaves the white frame empty.
        if (c != null)
        {
            // Viewbox scales proportionally and centers, so neither axis is cut.
            frame.Child = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = ExplorerView.Thumbnail(c, 120, 120)
            };
        }
        else if (pending)
        {
            // A waiting thumbnail is visibly busy; an empty gray box looks dead.
            FrameworkElement loader = PixyMotion.CreateSpinner(14, PixyStyles.TextSecondaryBrush);
            loader.HorizontalAlignment = HorizontalAlignment.Center;
            loader.VerticalAlignment = VerticalAlignment.Center;
            frame.Child = loader;
        }
        return frame;
    }
}

/// <summary>
/// Every SmartPet member used here is bound as an open-instance delegate from a reflected method or
/// property getter; a lookup whose exact name and parameter types do not match leaves the field
/// null instead of throwing.
/// </summary>
internal static class StructuredAiCompatibility
{
    // All AI access is optional so a stale Core package cannot hide the rest.
    private static readonly Func<PetCompanion.Core.Ai.SmartPet, bool>? Ready =
        typeof(PetCompanion.Core.Ai.SmartPet).GetProperty("AiReady")?.GetMethod?
            .CreateDelegate<Func<PetCompanion.Core.Ai.SmartPet, bool>>();

    /// <summary>
    /// Binds only when the parameters match these five types in this order.
    /// </summary>
    private static readonly CompleteRequest? Complete =
        typeof(PetCompanion.Core.Ai.SmartPet).GetMethod(
            "CompleteStructuredAsync",
            new[] { typeof(string), typeof(string),
                    typeof(System.Text.Json.Nodes.JsonObject),
                    typeof(int), typeof(System.Threading.CancellationToken) })?
            .CreateDelegate<CompleteRequest>();

    private static readonly Func<PetCompanion.Core.Ai.SmartPet, bool, PetCompanion.Core.Ai.ToolAiRoute>?
        RouteOf = typeof(PetCompanion.Core.Ai.SmartPet).GetMethod(
            "CurrentRoute", new[] { typeof(bool) })?
            .CreateDelegate<Func<PetCompanion.Core.Ai.SmartPet, bool,
                PetCompanion.Core.Ai.ToolAiRoute>>();

    private static readonly Action<PetCompanion.Core.Ai.SmartPet,
        TimeSpan>? RestLocal =
        typeof(PetCompanion.Core.Ai.SmartPet).GetMethod(
            "RestLocalAi", new[] { typeof(TimeSpan) })?
            .CreateDelegate<Action<PetCompanion.Core.Ai.SmartPet, TimeSpan>>();

    /// <summary>
    /// When present, CompleteTool is preferred by Request; otherwise projectData and requestId are
    /// dropped.
    /// </summary>
    private static readonly ToolRequest? CompleteTool =
        typeof(PetCompanion.Core.Ai.SmartPet).GetMethod(
            "CompleteToolStructuredAsync",
            new[] { typeof(string), typeof(string),
                    typeof(System.Text.Json.Nodes.JsonObject), typeof(int),
                    typeof(bool), typeof(string), typeof(System.Threading.CancellationToken) })?
            .CreateDelegate<ToolRequest>();

    private delegate System.Threading.Tasks.Task<string?> CompleteRequest(
        PetCompanion.Core.Ai.SmartPet ai,
        string system, string user,
        System.Text.Json.Nodes.JsonObject schema,
        int maxTokens,
        System.Threading.CancellationToken cancel);

    private delegate System.Threading.Tasks.Task<string?> ToolRequest(
        PetCompanion.Core.Ai.SmartPet ai,
        string system, string user,
        System.Text.Json.Nodes.JsonObject schema,
        int maxTokens,
        bool projectData, string? requestId,
        System.Threading.CancellationToken cancel);

    /// <summary>
    /// Only the readiness getter and the basic completion are required; RouteOf, RestLocal and
    /// CompleteTool are optional extras.
    /// </summary>
    internal static bool Available => Ready != null && Complete != null;

    internal static bool CanAnswer(PetCompanion.Core.Ai.SmartPet? ai) =>
        ai != null && Available && Ready!(ai);

    internal static PetCompanion.Core.Ai.ToolAiRoute Route(
        PetCompanion.Core.Ai.SmartPet? ai, bool projectData)
    {
        if (ai == null || !Available) return PetCompanion.Core.Ai.ToolAiRoute.None;
        // Without CurrentRoute, readiness alone picks Local or None, so Cloud can never be
        // reported in that case.
        return RouteOf == null
            ? Ready!(ai) ? PetCompanion.Core.Ai.ToolAiRoute.Local
                : PetCompanion.Core.Ai.ToolAiRoute.None
            : RouteOf(ai, projectData);
    }

    internal static bool TryRestLocal(
        PetCompanion.Core.Ai.SmartPet? ai, TimeSpan time)
    {
        if (ai == null || RestLocal == null) return false;
        // Any exception from the rest call is turned into false instead of propagating.
        try { RestLocal(ai, time); return true; } catch { return false; }
    }

    /// <summary>
    /// When Available is false the task completes with null, the same value callers get when there
    /// is no answer.
    /// </summary>
    internal static System.Threading.Tasks.Task<string?> Request(
        PetCompanion.Core.Ai.SmartPet ai,
        string system, string user,
        System.Text.Json.Nodes.JsonObject schema,
        int maxTokens,
        System.Threading.CancellationToken cancel,
        bool projectData = false, string? requestId = null)
        => Available
            ? CompleteTool == null
                ? Complete!(ai, system, user, schema, maxTokens, cancel)
                : CompleteTool(ai, system, user, schema, maxTokens, projectData,
                    requestId, cancel)
            : System.Threading.Tasks.Task.FromResult<string?>(null);

    /// <summary>Distinguish absent sign-in, pixel confirmation and service refusal.</summary>
    internal static string? CloudProblem(PetCompanion.Core.Ai.SmartPet? ai, Exception ex)
    {
        try
        {
            // Non-cloud exceptions and a null ai give null, leaving the caller to show its own
            // message.
            if (ex is not PetCompanion.Core.Ai.PetCloudException cloud || ai == null)
                return null;
            // BeginInvoke queues the window on the UI thread without waiting, so this can run from
            // a background continuation; a null Application.Current skips it.
            if (cloud.NeedsSignIn || cloud.NeedsPixels)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => SysaVikGate.ShowNeeded(
                        PetCompanion.Core.Ai.ToolAi.NeedsAiFeature,
                        true)));
            return ai.CloudProblemMessage(cloud);
        }
        catch { return null; }
    }

    /// <summary>An explicit cloud action may still show true measurements.</summary>
    internal static bool MayShareProject(
        PetCompanion.Core.Ai.SmartPet? ai,
        PetCompanion.Core.Ai.ToolAiRoute route)
    {
        // A non-cloud route may always share, and a cloud route may share only when the route
        // asked with projectData true is also Cloud.
        return route != PetCompanion.Core.Ai.ToolAiRoute.Cloud
            || Route(ai, true) == PetCompanion.Core.Ai.ToolAiRoute.Cloud;
    }

    /// <summary>
    /// Only a Cloud route gets a localized note; any other route returns null.
    /// </summary>
    internal static string? CloudNote(PetCompanion.Core.Ai.ToolAiRoute route) =>
        route == PetCompanion.Core.Ai.ToolAiRoute.Cloud
            ? PixyLocalizer.T(PetCompanion.Core.Ai.ToolAi.CloudNote) : null;
}

internal static class SysaVikGate
{
    internal static void ShowNeeded(string feature, bool cloudRefused = false,
        (string Label, Action Open)? alternative = null)
    {
        try
        {
            // The sign-in check has its own try, so a failing settings load leaves cloudReady
            // false and the window still opens.
            PetCompanion.Core.Ai.SmartPet? ai = Tortabex.Pet.PixyPetHost.LocalAi;
            bool cloudReady = false;
            try
            {
                DalvaLia.Core.Settings s = DalvaLia.Core.Settings.Load();
                cloudReady = s != null && DalvaLia.Core.PixyCloudAuth.IsSignedIn(s);
            }
            catch { }
            // The alternative's label is localized, and its action is passed on unchanged.
            PetCompanion.Wpf.Setup.AiNeededWindow.ShowFor(ai,
                PixyLocalizer.T(feature),
                cloudRefused, cloudReady,
                alternative: alternative is { } option
                    ? (PixyLocalizer.T(option.Label), option.Open) : null);
        }
        catch (Exception) { /* the window must never break the pattern flow */ }
    }
}
