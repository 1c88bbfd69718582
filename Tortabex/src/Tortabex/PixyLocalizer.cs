/*
 * Translates the English text of the application's WPF windows into a chosen language, read from
 * an embedded JSON table for each language code. ChangeLanguageAsync loads a LanguagePack on a
 * pool thread through a shared lazy cache. It then swaps the current pack on the dispatcher, bumps
 * a version counter and reschedules every tracked window. A class-wide Loaded handler picks up
 * windows, and Apply walks their trees, rewriting plain string texts, tool tips, titles and string
 * headers or content. The English source is kept in attached properties, so a later language
 * starts from English again. Install must run first on the UI thread so the dispatcher and the
 * Loaded handler are in place.
 */
global using TortabexLocalizer = Tortabex.PixyLocalizer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalvaLia.Core;

namespace Tortabex;

/// <summary>
/// _current is volatile and each pack's result cache is concurrent, so T reads them without locks.
/// The window list, template cache and watcher tables are plain collections used from dispatcher
/// callbacks.
/// </summary>
public static class PixyLocalizer
{
    /// <summary>
    /// One loaded language: Exact holds every nonblank entry, Patterns holds only placeholder keys,
    /// and Prefixes holds only plain keys ending in ". ". Results memoizes T for this pack alone,
    /// so a newly current pack starts with its own cache.
    /// </summary>
    private sealed class LanguagePack
    {
        /// <summary>
        /// Load sets the requested code only when its resource stream was found, so a missing table
        /// gives a pack coded "en" even when "de" was asked for.
        /// </summary>
        public string Code = "en";
        public Dictionary<string, string> Exact = new(StringComparer.Ordinal);
        public List<(Regex Pattern, string Template)> Patterns = [];
        public List<(string Prefix, string Value)> Prefixes = [];
        /// <summary>
        /// T bounds this cache to 4096 entries of at most 1024 characters each.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Results = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The only codes ChangeLanguageAsync and ForConversation accept; anything else becomes English
    /// or is left untranslated.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"),
        ("ar", "العربية"),
        ("zh", "简体中文"),
        ("es", "Español"),
        ("fr", "Français"),
        ("de", "Deutsch"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("pt", "Português"),
        ("ru", "Русский"),
        ("it", "Italiano"),
        ("vi", "Tiếng Việt"),
    ];

    /// <summary>
    /// Language only ever holds a code from Languages, so of these only "ar" can make IsRightToLeft
    /// true.
    /// </summary>
    private static readonly HashSet<string> RightToLeft = new(StringComparer.OrdinalIgnoreCase) { "ar", "he", "fa", "ur" };
    /// <summary>
    /// A pack with no entries: while it is current, T passes each string through Translate
    /// unchanged and caches it as itself.
    /// </summary>
    private static readonly LanguagePack English = new();
    /// <summary>
    /// Swapped only inside the dispatcher callback of ChangeLanguageAsync; volatile so T on other
    /// threads sees the new pack.
    /// </summary>
    private static volatile LanguagePack _current = English;
    /// <summary>
    /// One lazy load task per code, so concurrent requests for a code share one load. A finished
    /// task stays cached, and failures inside Load become an English-coded pack rather than a
    /// faulted task.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<LanguagePack>>> Packs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The English source of a text or tool tip. It is kept apart from the displayed value so
    /// switching from French to German translates from English, not from French.
    /// </summary>
    private static readonly DependencyProperty EnglishTextProperty = DependencyProperty.RegisterAttached("EnglishText", typeof(string), typeof(PixyLocalizer));
    private static readonly DependencyProperty EnglishToolTipProperty = DependencyProperty.RegisterAttached("EnglishToolTip", typeof(string), typeof(PixyLocalizer));
    /// <summary>
    /// The last translation written by Replace, which lets it tell its own writes from new English
    /// set by the application.
    /// </summary>
    private static readonly DependencyProperty LastTextProperty = DependencyProperty.RegisterAttached("LastText", typeof(string), typeof(PixyLocalizer));
    private static readonly DependencyProperty LastToolTipProperty = DependencyProperty.RegisterAttached("LastToolTip", typeof(string), typeof(PixyLocalizer));
    /// <summary>
    /// Weak references, so this list never keeps a closed window alive; dead entries are pruned on
    /// each language swap and window close.
    /// </summary>
    private static readonly List<WeakReference<Window>> _windows = [];
    /// <summary>
    /// Per-window pending flag and last applied version, tied to the window's lifetime.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, WindowTranslation> WindowVersions = new();
    /// <summary>
    /// Display templates keyed by translated text; TextTemplate stops adding entries at 5000.
    /// </summary>
    private static readonly Dictionary<string, DataTemplate> Templates = new(StringComparer.Ordinal);
    /// <summary>
    /// Template properties this class set itself, so Show never clears a template the application
    /// assigned.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, HashSet<DependencyProperty>> OurFormats = new();
    /// <summary>
    /// Properties already hooked on each object, so Watch adds at most one handler per object and
    /// property.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, HashSet<DependencyProperty>> Watched = new();
    private static bool _installed;
    private static Dispatcher? _dispatcher;
    /// <summary>
    /// Set to the normalized code as soon as a change is requested, then to the loaded pack's code,
    /// so it can differ from Language while a load is pending or after a fallback.
    /// </summary>
    public static string RequestedLanguage { get; private set; } = "en";
    /// <summary>
    /// Each request takes the next number; a finished load whose number is no longer the latest
    /// drops its result. Selecting "fr" then "de" quickly gives 1 and 2, so the "fr" load ends
    /// unused.
    /// </summary>
    private static int _request;
    /// <summary>
    /// Raised by one on every real pack swap; a window whose stored version differs needs Apply.
    /// </summary>
    private static int _version;
    public static string Language => _current.Code;

    /// <summary>
    /// Raised on the dispatcher after windows are rescheduled; exceptions from handlers are
    /// swallowed.
    /// </summary>
    public static event Action? LanguageChanged;

    public static bool IsRightToLeft => RightToLeft.Contains(Language);

    /// <summary>
    /// Runs once per process and must be called on the UI thread, since it captures that thread's
    /// dispatcher for later pack swaps.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        // The flag is set before the try block, so a first call that throws is not retried.
        _installed = true;
        try
        {
            var requested = Settings.Load()?.UiLanguage ?? "en";
            _dispatcher = Dispatcher.CurrentDispatcher;
            // A class handler sees the Loaded event of every Window in the process; OnWindowLoaded
            // filters them with Ours.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnWindowLoaded));
            // persist is false so restoring the saved choice does not write settings back; the
            // task is not awaited.
            _ = ChangeLanguageAsync(requested, false);
        }
        catch (Exception)
        {
            // Localization must never prevent the application from starting.
        }
    }

    /// <summary>
    /// Lookup order: empty input, exact entry, cached result, then Translate. With "Save" mapped to
    /// "Guardar", T("Save") hits Exact, while T(" Save ") misses it and Translate returns " Guardar
    /// ".
    /// </summary>
    public static string T(string english)
    {
        var pack = _current;
        if (string.IsNullOrEmpty(english) || pack.Code.Length == 0) return english;
        if (pack.Exact.TryGetValue(english, out var exact)) return exact;
        if (pack.Results.TryGetValue(english, out var cached)) return cached;
        var translated = Translate(pack, english);
        // Longer strings, or any string once 4096 are cached, go through Translate on every call.
        if (english.Length <= 1024 && pack.Results.Count < 4096) pack.Results.TryAdd(english, translated);
        return translated;
    }

    /// <summary>
    /// Translates tagged text into a given language whatever the UI language is. An empty code uses
    /// the current language through T, and "en" or an unlisted code returns the text unchanged.
    /// </summary>
    public static string ForConversation(string? code, string text)
    {
        if (string.IsNullOrEmpty(text) || code == "en") return text;
        if (string.IsNullOrEmpty(code)) return T(text);
        if (!Languages.Any(l => l.Code == code)) return text;
        try
        {
            // Blocks the calling thread until the pack has loaded, sharing the same cache as
            // language changes.
            var pack = Packs.GetOrAdd(code, c => new Lazy<Task<LanguagePack>>(() => Task.Run(() => Load(c)))).Value.GetAwaiter().GetResult();
            // Only substrings matched as lowercase tags are rewritten; text between tags is
            // returned as is. For "<note title: Hello>" the prefix is "<note title:" and the
            // content " Hello>", closing bracket included.
            return Regex.Replace(text, @"</?[a-z][a-z0-9]*(?:\s+[^<>]*)?>", match =>
            {
                var value = match.Value;
                var prefix = Regex.Match(value, @"^</?[a-z][a-z0-9]*(?:\s+[^:<>=]+:)?");
                var content = value[prefix.Length..];
                // Translates the trimmed piece and puts back its surrounding whitespace. When
                // nothing changes, it splits at the first ". ", translates the head through Exact,
                // and looks up the tail only when it is exactly ".".
                string Wrap(string v)
                {
                    var trimmed = v.Trim();
                    var translated = pack.Exact.TryGetValue(trimmed, out var exact) ? exact : Translate(pack, trimmed);
                    if (translated == trimmed)
                    {
                        var i = trimmed.IndexOf(". ", StringComparison.Ordinal);
                        if (i > 0)
                        {
                            var head = trimmed[..i];
                            var tail = trimmed[(i + 2)..];
                            var h = pack.Exact.TryGetValue(head, out var hv) ? hv : head;
                            var suffix = (tail == "." || tail == ".") && pack.Exact.TryGetValue(tail, out var tv) ? tv : tail;
                            translated = h + ". " + suffix;
                        }
                    }
                    // Whitespace-only input trims to empty and is returned unchanged; otherwise
                    // offset finds where the trimmed text starts so leading spaces survive.
                    var offset = v.IndexOf(trimmed, StringComparison.Ordinal);
                    return trimmed.Length == 0 ? v : v[..offset] + translated + v[(offset + trimmed.Length)..];
                }
                var replaced = Wrap(content);
                // Fallback: split after sentence punctuation with the whitespace captured, so
                // Concat rebuilds the spacing; "Hi. Bye>" yields "Hi.", " ", "Bye>", each passed
                // through Wrap.
                if (replaced == content)
                    replaced = string.Concat(Regex.Split(content, @"(?<=[.!?:;])(\s+)").Select(Wrap));
                return prefix.Value + replaced;
            });
        }
        catch { return text; }
    }

    /// <summary>
    /// Three stages after Exact: a trimmed exact match with whitespace kept, then the first
    /// matching placeholder pattern, then the longest matching sentence prefix. With no match the
    /// input comes back unchanged.
    /// </summary>
    private static string Translate(LanguagePack pack, string english)
    {
        var trimmed = english.Trim();
        if (trimmed.Length != english.Length && pack.Exact.TryGetValue(trimmed, out var exact))
            return english.Replace(trimmed, exact);
        foreach (var (pattern, template) in pack.Patterns)
        {
            var m = pattern.Match(english);
            // {n} in the value takes capture group n+1, because group 0 is the whole match. Key
            // "Found {count} items" with value "Encontrados {0}" turns "Found 3 items" into
            // "Encontrados 3"; an index with no group stays literal.
            if (m.Success) return Regex.Replace(template, @"{(\d+)}", t => { var i=int.Parse(t.Groups[1].Value); return i+1 < m.Groups.Count ? m.Groups[i+1].Value : t.Value; });
        }
        // Prefixes are sorted longest first and need some text after them; that remaining text
        // stays English.
        foreach (var (prefix, prefixValue) in pack.Prefixes)
            if (english.StartsWith(prefix, StringComparison.Ordinal) && english.Length > prefix.Length)
                return prefixValue + english[prefix.Length..];
        return english;
    }

    /// <summary>
    /// Returns the stored English while the block still shows that English, the last translation
    /// written, or the current translation of it. Otherwise the application has set new text, and
    /// that text is returned; a null block gives null.
    /// </summary>
    public static string EnglishOf(TextBlock? block)
    {
        if (block is null) return null!;
        var year = block.GetValue(EnglishTextProperty) as string;
        return year is null ||
               block.Text != year && block.Text != block.GetValue(LastTextProperty) as string &&
               T(year) != block.Text ? block.Text : year;
    }

    /// <summary>
    /// Fire-and-forget change that also saves the choice to settings.
    /// </summary>
    public static void SetLanguage(string code) => _ = ChangeLanguageAsync(code, true);

    /// <summary>A keyed text with values (hidden table): the key's text joined with the values.</summary>
    public static string T(string key, params object?[] args) => Fmt(key, args);

    /// <summary>
    /// A null code means English, and the choice is saved.
    /// </summary>
    public static void SetRequestedLanguage(string? code) => SetLanguage(code ?? "en");

    /// <summary>A keyed text with its values: the key's text joined with the values.</summary>
    public static string Fmt(string key, params object?[] args) =>
        string.Join(" ", new[] { T(key) }.Concat(args.Select(a => Convert.ToString(a, System.Globalization.CultureInfo.CurrentCulture))));

    /// <summary>
    /// Normalizes the code, loads the pack off the UI thread, then swaps it on the dispatcher only
    /// if no newer request arrived.
    /// </summary>
    private static async Task ChangeLanguageAsync(string code, bool persist)
    {
        var request = Interlocked.Increment(ref _request);
        // Without Install, the calling thread's dispatcher is used.
        var dispatcher = _dispatcher ?? Dispatcher.CurrentDispatcher;
        code = (code ?? "en").Trim().ToLowerInvariant();
        // Trimmed and lower-cased before the check, so "EN-us" becomes "en-us", is not listed, and
        // turns into "en".
        if (!Languages.Any(l => l.Code == code)) code = "en";
        RequestedLanguage = code;
        try
        {
            var pack = code.Length == 0
                ? English
                : await Packs.GetOrAdd(code, c => new Lazy<Task<LanguagePack>>(() => Task.Run(() => Load(c)))).Value.ConfigureAwait(false);
            // An early check saves a dispatcher trip; it is repeated inside because another
            // request can arrive while the call is queued.
            if (request != Volatile.Read(ref _request) || dispatcher.HasShutdownStarted) return;
            await dispatcher.InvokeAsync(() =>
            {
                if (request != Volatile.Read(ref _request)) return;
                RequestedLanguage = pack.Code;
                if (persist)
                {
                    // Saving happens before the same-pack check, so re-selecting the current
                    // language still persists it.
                    try { var settings = Settings.Load(); settings.UiLanguage = pack.Code; settings.Save(); }
                    catch (Exception) { }
                }
                // Packs are cached per code, so selecting the language already shown ends here
                // without reapplying.
                if (ReferenceEquals(_current, pack)) return;
                _current = pack;
                _version++;
                // Only loaded, visible windows are queued; hidden ones catch up through their
                // IsVisibleChanged and Activated hooks.
                foreach (var reference in _windows.ToArray())
                    if (reference.TryGetTarget(out var window)) Schedule(window);
                _windows.RemoveAll(w => !w.TryGetTarget(out _));
                try { LanguageChanged?.Invoke(); } catch { }
            }, DispatcherPriority.Normal);
        }
        catch (Exception)
        {
            // A failed translation must not damage the base UI or the language request.
        }
    }

    /// <summary>
    /// Runs on a pool thread. The code must be two or three lowercase letters with an optional
    /// hyphenated suffix; otherwise, or when the table is absent or unreadable, an empty English
    /// pack is returned.
    /// </summary>
    private static LanguagePack Load(string code)
    {
        var exact = new Dictionary<string, string>(StringComparer.Ordinal);
        var patterns = new List<(Regex, string)>();
        var prefixes = new List<(string, string)>();
        var effectiveCode = "en";
        if (!string.IsNullOrWhiteSpace(code) && Regex.IsMatch(code, "^[a-z]{2,3}(?:-[a-z0-9]+)?$"))
        {
            try
            {
                using var stream = typeof(PixyLocalizer).Assembly.GetManifestResourceStream(
                    "PetCompanion.Assets.translations." + code + ".json");
                if (stream is not null)
                {
                    var dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
                                     ?? new Dictionary<string, string>();
                    foreach (var pair in dictionary)
                    {
                        // Empty keys and blank values are skipped, so untranslated entries fall
                        // back to English.
                        if (string.IsNullOrEmpty(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)) continue;
                        exact[pair.Key] = pair.Value;
                        // A key is a template when it has a {name} placeholder or a [digits] index
                        // that the negative lookahead does not reject; such keys stay in Exact
                        // too.
                        if (Regex.IsMatch(pair.Key, @"\{[A-Za-z_]\w*\}|\[\d+\](?![^."":{[]*%?[}:\]])"))
                        {
                            // Each placeholder becomes a lazy group (.+?) in an anchored pattern,
                            // numbered by position. So {0} in the value means the first
                            // placeholder in the key, whatever its name.
                            var pattern = "^" + Regex.Replace(Regex.Escape((pair.Key)), @"\\\{(\w+)\}|\\\[(\d+)\](?![^.\"":{\[]*%?[}:\]])", "(.+?)") + "$";
                            patterns.Add((new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant), pair.Value));
                        }
                        else
                        {
                            // Plain keys of at least four characters ending in ". " also serve as
                            // sentence prefixes.
                            if (pair.Key.Length >= 4 && pair.Key.EndsWith(". ")) prefixes.Add((pair.Key, pair.Value));
                        }
                    }
                    effectiveCode = code;
                }
            }
            catch (Exception)
            {
                // Missing, malformed, or wrongly named language files fall back to English.
            }
        }
        // Longest regex text first, so a more specific key is tried before a shorter one that
        // could also match.
        patterns.Sort((a, b) => b.Item1.ToString().Length.CompareTo(a.Item1.ToString().Length));
        prefixes.Sort((a, b) => b.Item1.Length.CompareTo(a.Item1.Length));
        return new LanguagePack
        {
            Code = effectiveCode,
            Exact = exact,
            Patterns = patterns,
            Prefixes = prefixes
        };
    }

    /// <summary>
    /// Queued stops duplicate pending work; Version starts at -1 so the first Apply always runs,
    /// since _version starts at 0.
    /// </summary>
    private sealed class WindowTranslation
    {
        public bool Queued;
        public int Version = -1;
    }

    /// <summary>
    /// Registers each window once, hooks visibility and activation so it catches up after a hidden
    /// swap, and resets its version on every load so rebuilt content is translated again.
    /// </summary>
    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || !Ours(window)) return;
        try
        {
            if (!_windows.Any(w => w.TryGetTarget(out var existing) && ReferenceEquals(existing, window)))
            {
                _windows.Add(new WeakReference<Window>(window));
                window.IsVisibleChanged += (_, _) => Schedule(window);
                window.Activated += (_, _) => Schedule(window);
                // Drops this window and any collected entries when it closes.
                window.Closed += (_, _) => _windows.RemoveAll(w => !w.TryGetTarget(out var item) || ReferenceEquals(item, window));
            }
            WindowVersions.GetValue(window, _ => new WindowTranslation()).Version = -1;
            Schedule(window);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Coalesces requests into at most one pending Apply per window, at Normal priority for the
    /// active window and Background for others.
    /// </summary>
    private static void Schedule(Window window)
    {
        if (!window.IsLoaded || !window.IsVisible) return;
        var state = WindowVersions.GetValue(window, _ => new WindowTranslation());
        if (state.Queued || state.Version == _version) return;
        state.Queued = true;
        window.Dispatcher.BeginInvoke(window.IsActive ? DispatcherPriority.Normal : DispatcherPriority.Background, new Action(() =>
        {
            state.Queued = false;
            // Rechecked because the window may have closed, hidden or been translated while the
            // callback waited.
            if (!window.IsLoaded || !window.IsVisible || state.Version == _version) return;
            try { Apply(window); }
            catch (Exception) { }
        }));
    }

    /// <summary>
    /// Only windows whose type comes from an assembly named with one of three fixed prefixes are
    /// translated; others are left as they are.
    /// </summary>
    private static bool Ours(Window window)
    {
        var name = window.GetType().Assembly.GetName().Name ?? "en";
        return name.StartsWith("Tiger", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Pixy", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PetCompanion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Public so callers can force a pass on any window, even one Ours would reject. It sets flow
    /// direction, translates the title, walks the tree and then records the version.
    /// </summary>
    public static void Apply(Window? window)
    {
        if (window is null) return;
        window.FlowDirection = IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Replace(window, Window.TitleProperty, EnglishTextProperty);
        Walk(window, 0, []);
        WindowVersions.GetValue(window, _ => new WindowTranslation()).Version = _version;
    }

    /// <summary>
    /// Follows both logical and visual children, since some text lives in only one tree. The
    /// visited set prevents repeats and depth stops at 80; template-generated visual children and
    /// their subtrees are skipped.
    /// </summary>
    private static void Walk(DependencyObject? node, int depth, HashSet<DependencyObject> visited)
    {
        if (node is null || depth > 80 || !visited.Add(node)) return;
        Visit(node);
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToArray()) Walk(child, depth + 1, visited);
        if (node is Visual or Visual3D)
        {
            var count = 0;
            // A node that throws when counting its children is treated as having none.
            try { count = VisualTreeHelper.GetChildrenCount(node); } catch { }
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is not FrameworkElement { TemplatedParent: not null }) Walk(child, depth + 1, visited);
            }
        }
    }

    /// <summary>
    /// The first matching case wins. Text inputs return before the tool tip step, so they are left
    /// entirely alone. A TextBlock with several inlines keeps its Text, and its Run nodes are
    /// translated when the walk reaches them.
    /// </summary>
    private static void Visit(DependencyObject node)
    {
        switch (node)
        {
            case TextBox or PasswordBox:
                return;
            case TextBlock { Inlines.Count: <= 1 } textBlock:
                Replace(textBlock, TextBlock.TextProperty, EnglishTextProperty);
                break;
            case Run run:
                Replace(run, Run.TextProperty, EnglishTextProperty);
                break;
            // Placed before ContentControl because HeaderedContentControl derives from it.
            case HeaderedContentControl headerItem:
                Show(headerItem, HeaderedContentControl.HeaderProperty, HeaderedContentControl.HeaderTemplateProperty);
                Show(headerItem, ContentControl.ContentProperty, ContentControl.ContentTemplateProperty);
                break;
            case HeaderedItemsControl items:
                Show(items, HeaderedItemsControl.HeaderProperty, HeaderedItemsControl.HeaderTemplateProperty);
                break;
            // A window's content is its root element, which the walk handles; its title is set in
            // Apply.
            case ContentControl when node is not Window:
                Show(node, ContentControl.ContentProperty, ContentControl.ContentTemplateProperty);
                break;
        }
        if (node is FrameworkElement element)
        {
            Replace(element, FrameworkElement.ToolTipProperty, EnglishToolTipProperty);
            // Images, drawing and media hosts are forced left-to-right so a right-to-left layout
            // does not mirror them.
            if (element is Image or Canvas or Viewport3D or MediaElement or System.Windows.Interop.HwndHost or System.Windows.Controls.InkCanvas)
                element.FlowDirection = FlowDirection.LeftToRight;
        }
    }

    /// <summary>
    /// For string headers or content, the value itself is left as English and a template shows the
    /// translation instead. This happens only where no template was set or this class set it.
    /// </summary>
    private static void Show(DependencyObject target, DependencyProperty value, DependencyProperty template)
    {
        if (target.GetValue(value) is string text)
        {
            var translated = T(text);
            var changed = !string.Equals(translated, text, StringComparison.Ordinal);
            // Only a template that is unset or was installed here is changed.
            if ((target.ReadLocalValue(template) == DependencyProperty.UnsetValue && target.GetValue(template) is null) ||
                IsOurFormat(target, template))
            {
                if (changed)
                {
                    target.SetValue(template, TextTemplate(translated));
                    MarkOurFormat(target, template, true);
                }
                else if (IsOurFormat(target, template))
                {
                    // The text now translates to itself, for example after returning to English,
                    // so the template added here is removed to restore the default display.
                    target.ClearValue(template);
                    MarkOurFormat(target, template, false);
                }
            }
        }
        // Re-runs Show whenever the content or header value changes.
        Watch(target, value, () => Show(target, value, template));
    }

    /// <summary>
    /// Sealed so one template can be shared; after 5000 cached texts new templates are still built
    /// but not stored.
    /// </summary>
    private static DataTemplate TextTemplate(string text)
    {
        if (Templates.TryGetValue(text, out var template)) return template;
        var factory = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetValue(TextBlock.TextProperty, text);
        template = new DataTemplate { VisualTree = factory };
        template.Seal();
        if (Templates.Count < 5000) Templates[text] = template;
        return template;
    }

    private static bool IsOurFormat(DependencyObject target, DependencyProperty format)
        => OurFormats.TryGetValue(target, out var formats) && formats.Contains(format);

    private static void MarkOurFormat(DependencyObject target, DependencyProperty format, bool on)
    {
        var formats = OurFormats.GetOrCreateValue(target);
        if (on) formats.Add(format);
        else formats.Remove(format);
    }

    /// <summary>
    /// Bound properties are skipped. When the stored English is missing, or the text differs from
    /// both it and the last translation, the text becomes the new source. With stored "Open", last
    /// "Abrir", text "Abrir" stays "Open"; text "Close" becomes the source.
    /// </summary>
    private static void Replace(DependencyObject target, DependencyProperty property, DependencyProperty english)
    {
        if (BindingOperations.IsDataBound(target, property)) return;
        if (target.GetValue(property) is string text)
        {
            var source = target.GetValue(english) as string;
            var lastProperty = english == EnglishToolTipProperty ? LastToolTipProperty : LastTextProperty;
            var last = target.GetValue(lastProperty) as string;
            if (source == null || (text != source && text != last)) source = text;
            target.SetValue(english, source);
            var translated = T(source);
            target.SetValue(lastProperty, translated);
            if (!string.Equals(translated, text, StringComparison.Ordinal))
            {
                // Set around the write so the change handler from Watch ignores this class's own
                // update.
                _writing = true;
                try { target.SetValue(property, translated); }
                finally { _writing = false; }
            }
        }
        // Retranslate the freshly exposed English text instead of requiring a screen reload.
        Watch(target, property, () =>
        {
            target.SetValue(english, null);
            Replace(target, property, english);
        });
    }

    /// <summary>
    /// Per thread, matching the synchronous change handler that runs on the same UI thread as the
    /// write.
    /// </summary>
    [ThreadStatic] private static bool _writing;

    /// <summary>
    /// Adds one change handler per object and property. It is removed when the element's window
    /// closes, and objects not in a window when hooked keep theirs.
    /// </summary>
    private static void Watch(DependencyObject target, DependencyProperty property, Action changed)
    {
        if (!Watched.GetOrCreateValue(target).Add(property)) return;
        var descriptor = DependencyPropertyDescriptor.FromProperty(property, target.GetType());
        if (descriptor is null) return;
        EventHandler handler = (_, _) =>
        {
            if (_writing) return;
            try { changed(); }
            catch { }
        };
        descriptor.AddValueChanged(target, handler);
        if (target is FrameworkElement element && Window.GetWindow(element) is { } wpf)
            wpf.Closed += (_, _) => { try { descriptor.RemoveValueChanged(target, handler); } catch { } };
    }
}
