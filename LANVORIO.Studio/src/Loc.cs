/*
 * Localizes the running UI. It picks a supported language from a preference or the Windows UI
 * language, loads that language's JSON catalog from the assembly, and keeps a reverse map from
 * translated text back to English. T and F translate strings on demand, and Translate walks a
 * window or loose content and rewrites titles, texts, headers, placeholders, tooltips and
 * accessible names in place. Initialize must run first: until then Code is "en" and the catalog is
 * empty, so every lookup returns its input and Translate does nothing. A weak table records
 * visited nodes so each node is rewritten only once, while list rows and ComboBox string items are
 * handled later through an event handler and a converter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace LANVORIO.Studio;

internal static class Loc
{
    /// <summary>
    /// Two-letter code of the active language; after Initialize it is always one of the codes in
    /// Languages.
    /// </summary>
    public static string Code { get; private set; } = "en";
    /// <summary>
    /// Culture F formats with; for a translated language it is that language's culture carrying the
    /// user's own number format.
    /// </summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.CurrentCulture;
    /// <summary>
    /// English source text to translated text; stays empty for English, which makes T return its
    /// input unchanged.
    /// </summary>
    private static Dictionary<string, string> _catalog = new(StringComparer.Ordinal);
    /// <summary>
    /// Translated text back to English; built from _catalog by Initialize.
    /// </summary>
    private static Dictionary<string, string> _original = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed weakly so visited UI nodes can still be collected; a node is added before its children
    /// are visited, so later walks skip it and its subtree.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> Done = new();

    /// <summary>
    /// Each entry's Code is matched against the resolved preference, and its Culture names the
    /// language set on window content and the base culture for formatting.
    /// </summary>
    public static readonly IReadOnlyList<Language> Languages =
    [
        new Language("en", "English", "en-US"),
        new Language("fr", "Français", "fr-FR"),
        new Language("es", "Español", "es-ES"),
        new Language("ja", "日本語", "ja-JP"),
        new Language("pl", "Polski", "pl-PL"),
        new Language("pt", "Português (Brasil)", "pt-BR"),
    ];

    /// <summary>
    /// Returns the Windows UI language identifier, which WindowsLanguage passes to GetCultureInfo
    /// as a culture ID.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    public static string WindowsLanguage
    {
        get
        {
            try
            {
                // Reduced to the two-letter name, so any French UI variant yields "fr".
                return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).TwoLetterISOLanguageName;
            }
            catch (CultureNotFoundException)
            {
                // An identifier that .NET cannot map to a culture falls back to English.
                return "en";
            }
        }
    }

    public static string Resolve(string? preference)
    {
        // Null, blank or "auto" defer to Windows; anything else is trimmed and lowercased, so " FR
        // " becomes "fr".
        var wanted = string.IsNullOrWhiteSpace(preference) || preference == "auto"
            ? WindowsLanguage : preference.Trim().ToLowerInvariant();
        // Codes that are not listed fall back to English, so "de" resolves to "en".
        return Languages.Any(l => l.Code == wanted) ? wanted : "en";
    }

    public static void Initialize(string? preference)
    {
        Code = Resolve(preference);
        // Reset on every call so switching back to English also drops the culture of an earlier
        // language.
        Culture = CultureInfo.CurrentCulture;
        if (Code != "en")
        {
            // Use the translated language's culture but keep the user's
            // Windows number formatting, so interpolated values look the same
            // in every language.
            var info = (CultureInfo)CultureInfo.GetCultureInfo(Languages.First(l => l.Code == Code).Culture).Clone();
            // Example: an en-US Windows user who picks French gets French culture data but keeps
            // the same number format as in English.
            info.NumberFormat = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            Culture = CultureInfo.ReadOnly(info);
        }
        _catalog = Code == "en" ? new(StringComparer.Ordinal) : Catalog(Code);
        _original = new(StringComparer.Ordinal);
        foreach (var (english, shown) in _catalog)
        {
            // TryAdd keeps the first English key enumerated when two source strings share one
            // translation, and later duplicates are ignored.
            _original.TryAdd(shown, english);
        }
    }

    public static Dictionary<string, string> Catalog(string code)
    {
        // The resource name is built from the code; a missing resource gives an empty catalog,
        // leaving the UI in English even though Code is not "en".
        using var stream = typeof(Loc).Assembly
            .GetManifestResourceStream($"LANVORIO.Studio.Localization.{code}.json");
        if (stream is null)
        {
            return new(StringComparer.Ordinal);
        }
        // A JSON null becomes an empty map, and entries with empty values are dropped so
        // untranslated keys show English instead of blank text.
        return (JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [])
            .Where(e => !string.IsNullOrEmpty(e.Value))
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Lookup is exact and ordinal, so a difference in case or whitespace misses and the English
    /// text is returned.
    /// </summary>
    public static string T(string english)
        => _catalog.TryGetValue(english, out var shown) ? shown : english;

    /// <summary>Translate then format. Catalog values use the same placeholders
    /// as the English strings; formatting with the translation lets word order
    /// change freely per language.</summary>
    public static string F(string english, params object?[] args)
    {
        try
        {
            return string.Format(Culture, T(english), args);
        }
        catch (FormatException)
        {
            // If the translated template has broken placeholders, the English template is used; a
            // FormatException from the English template itself still propagates.
            return string.Format(Culture, english, args);
        }
    }

    /// <summary>The English source string for translated text, so state keyed
    /// by UI text (project patterns, list sorts) stays language-independent.</summary>
    public static string Original(string shown) => _original.TryGetValue(shown, out var en) ? en : shown;

    public sealed record Language(string Code, string Name, string Culture);

    /// <summary>Translate a window: its title and its content.</summary>
    public static void Translate(Window window)
    {
        // The UI is authored in English, so there is nothing to rewrite.
        if (Code == "en")
        {
            return;
        }
        if (!string.IsNullOrEmpty(window.Title))
        {
            window.Title = T(window.Title);
        }
        // Set the language once on the window content; children inherit it.
        if (window.Content is FrameworkElement root)
        {
            root.Language = Languages.First(l => l.Code == Code).Culture;
        }
        Walk(window.Content);
    }

    /// <summary>Translate content that is built outside a window's XAML (dialog
    /// bodies).</summary>
    public static void Translate(object? root)
    {
        if (Code == "en")
        {
            return;
        }
        Walk(root);
    }

    private static void Walk(object? node)
    {
        // Plain strings are skipped here: their containers translate them, or ComboBox displays
        // them through a converter.
        if (node is null or string || Done.TryGetValue(node, out _))
        {
            return;
        }
        // Marked before descending, so a node reached again through a flyout or item list is not
        // translated twice.
        Done.Add(node, node);
        // Menu and flyout types come first; menu items break and continue to tooltip and
        // accessible-name handling, while MenuFlyout and Flyout return once their contents are
        // walked.
        switch (node)
        {
            case MenuBar menu:
                foreach (MenuBarItem top in menu.Items)
                {
                    Walk(top);
                }
                break;
            case MenuBarItem top:
                top.Title = T(top.Title);
                foreach (MenuFlyoutItemBase item in top.Items)
                {
                    Walk(item);
                }
                break;
            case MenuFlyoutSubItem sub:
                sub.Text = T(sub.Text);
                foreach (MenuFlyoutItemBase item in sub.Items)
                {
                    Walk(item);
                }
                break;
            case MenuFlyoutItem plain:
                plain.Text = T(plain.Text);
                break;
            case MenuFlyout flyout:
                foreach (MenuFlyoutItemBase item in flyout.Items)
                {
                    Walk(item);
                }
                return;
            case Flyout body:
                Walk(body.Content);
                return;
        }
        // Item data that is not a DependencyObject, such as plain model objects, has nothing
        // further to translate.
        if (node is not DependencyObject)
        {
            return;
        }
        if (node is FrameworkElement element)
        {
            // The tooltip is read once as a string and, failing that, again to check for a ToolTip
            // whose content is a string.
            if (ToolTipService.GetToolTip(element) is string tip)
            {
                ToolTipService.SetToolTip(element, T(tip));
            }
            else if (ToolTipService.GetToolTip(element) is ToolTip tipBody
                && tipBody.Content is string tipText)
            {
                // A ToolTip object set in XAML still shows its plain string
                // content, which never reaches the runtime translator.
                tipBody.Content = T(tipText);
            }
            // Screen-reader name, if the control set one.
            var accessibleName = AutomationProperties.GetName(element);
            if (!string.IsNullOrEmpty(accessibleName))
            {
                AutomationProperties.SetName(element, T(accessibleName));
            }
            // Context and attached flyouts are not children in the content tree, so they are
            // walked separately; null flyouts return at once.
            Walk(element.ContextFlyout);
            Walk(FlyoutBase.GetAttachedFlyout(element));
        }
        switch (node)
        {
            // Unlike T, this writes only when the catalog has an exact entry, so other text is
            // left untouched.
            case TextBlock text:
                // Text bound to live data is updated by converters and must not
                // be replaced by its English template here.
                if (text.ReadLocalValue(TextBlock.TextProperty) is not BindingExpression
                    && text.Text is string t
                    && _catalog.TryGetValue(t, out var shown))
                {
                    text.Text = shown;
                }
                break;
            case TextBox box:
                // Header takes any object; only string headers are translated, and element headers
                // are left as they are.
                box.Header = Header(box.Header);
                box.PlaceholderText = T(box.PlaceholderText);
                break;
            case NumberBox number:
                number.Header = Header(number.Header);
                number.PlaceholderText = T(number.PlaceholderText);
                break;
            case AutoSuggestBox suggest:
                suggest.Header = Header(suggest.Header);
                suggest.PlaceholderText = T(suggest.PlaceholderText);
                break;
            case ToggleSwitch toggle:
                toggle.Header = Header(toggle.Header);
                if (toggle.OnContent is string on) toggle.OnContent = T(on);
                if (toggle.OffContent is string off) toggle.OffContent = T(off);
                break;
            case Slider slider:
                slider.Header = Header(slider.Header);
                break;
            case ComboBox combo:
                combo.Header = Header(combo.Header);
                combo.PlaceholderText = T(combo.PlaceholderText);
                // The shared template is applied only when the box has no template and at least
                // one string item; item values stay English while the display goes through
                // LocTextConverter.
                if (combo.ItemTemplate is null
                    && combo.Items.Any(i => i is string))
                {
                    // String items carry no templated TextBlock for the
                    // runtime translator to reach; translate the committed
                    // value through a one-line display template.
                    combo.ItemTemplate = StringTemplate.Value;
                }
                foreach (var item in combo.Items)
                {
                    Walk(item); // ComboBoxItems
                }
                break;
            case SelectorBarItem navItem:
                navItem.Text = T(navItem.Text);
                break;
            case SelectorBar nav:
                foreach (SelectorBarItem navItem in nav.Items)
                {
                    Walk(navItem);
                }
                break;
            // Comes before the generic panel case; its HeaderActions sit outside Children, so they
            // are walked separately.
            case PanelSection section:
                section.Header = T(section.Header);
                Walk(section.HeaderActions);
                foreach (UIElement child in section.Children)
                {
                    Walk(child);
                }
                break;
            // Expander is a ContentControl, so this case must come before ContentControl to reach
            // its Header as well as its content.
            case Expander expander:
                expander.Header = Header(expander.Header);
                Walk(expander.Content);
                break;
            case ContentControl content:
                if (content.Content is string contentText)
                {
                    content.Content = T(contentText);
                }
                else
                {
                    Walk(content.Content);
                }
                // A button's flyout is not part of its content, so it is walked on its own.
                if (content is Button { Flyout: { } bodyFlyout })
                {
                    Walk(bodyFlyout);
                }
                break;
            case UserControl user:
                Walk(user.Content);
                break;
            case Panel panel:
                foreach (UIElement child in panel.Children)
                {
                    Walk(child);
                }
                break;
            case Border border:
                Walk(border.Child);
                break;
            case Viewbox viewbox:
                Walk(viewbox.Child);
                break;
        }
        // Runs after the switch so a Panel-based ItemsControl has both its children and its Items
        // visited; string items are skipped by the guard at the top of Walk.
        if (node is ItemsControl items and not ComboBox) // item text is handled above
        {
            foreach (var item in items.Items)
            {
                Walk(item);
            }
            if (items is ListViewBase list)
            {
                // Virtualized lists realize rows lazily: translate each row's
                // tooltips as its container is filled.
                list.ContainerContentChanging += (_, args) =>
                {
                    if (!args.InRecycleQueue)
                    {
                        // ContentTemplateRoot may be null for a container not yet templated, which
                        // TranslateTips ignores.
                        TranslateTips(args.ItemContainer.ContentTemplateRoot);
                    }
                };
            }
        }
    }

    private static object? Header(object? header)
        => header is string s ? T(s) : header;

    /// <summary>Translate tooltips inside a list row, which the
    /// whole-window walk cannot see.</summary>
    private static void TranslateTips(DependencyObject? root)
    {
        if (root is null)
        {
            return;
        }
        // Done keeps a recycled container's elements from being translated again when the
        // container is reused.
        if (root is FrameworkElement element
            && ToolTipService.GetToolTip(element) is string tip
            && !Done.TryGetValue(element, out _))
        {
            Done.Add(element, element);
            ToolTipService.SetToolTip(element, T(tip));
        }
        // Depth-first through the visual tree, because row content exists only there and not in
        // the logical children Walk follows.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            TranslateTips(VisualTreeHelper.GetChild(root, i));
        }
    }

    /// <summary>Template for ComboBox string items: one localized TextBlock,
    /// built once.</summary>
    private static readonly Lazy<DataTemplate> StringTemplate = new(() =>
    {
        // The converter is registered under the key the template's StaticResource names before the
        // template is loaded; Lazy ensures this happens once.
        Application.Current.Resources["LanvorioLocText"] = new LocTextConverter();
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
            + "<TextBlock Text=\"{Binding Converter={StaticResource LanvorioLocText}}\" /></DataTemplate>");
    });
}

/// <summary>Localizes plain string item/value content in XAML templates.</summary>
internal sealed class LocTextConverter : Microsoft.UI.Xaml.Data.IValueConverter
{
    /// <summary>
    /// Non-string values pass through, so ComboBoxItem or object items display unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language)
        => value is string s ? Loc.T(s) : value;

    /// <summary>
    /// Maps displayed text back to its English source, so values written back stay
    /// language-independent.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => value is string s ? Loc.Original(s) : value;
}
