/*
 * Translates the WPF interface among five languages using a phrase catalog embedded as JSON. The
 * catalog's keys are the Bulgarian phrases, and each key's array holds the other four languages in
 * Names order. SetStartupLanguage or SetLanguage sets the shared Language index. Apply then walks
 * a window's logical tree and rewrites titles, texts, content and tooltips through Translate. Each
 * element property remembers the catalog key it first showed, so a later language switch starts
 * from that key rather than from text that is already translated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ErasePdf {
  internal static class Localizer {
    /// <summary>
    /// Index into Names; 0 shows the catalog key itself, and any n &gt; 0 reads array slot n - 1.
    /// </summary>
    public static int Language;
    public static readonly string[] Names = { "Български", "English", "Русский", "Français", "Deutsch" };
    private static readonly Dictionary<string, string[]> translations;
    // Phrase -> catalog key
    private static readonly Dictionary<string, string> originals = new Dictionary<string, string>();
    /// <summary>
    /// Holds the catalog key first seen for each element and property; the weak keys let elements
    /// be garbage collected.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<string, string>> keys = new ConditionalWeakTable<DependencyObject, Dictionary<string,string>>();
    private static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ErasePDF", "language.txt");

    static Localizer() {
      using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("translations.json")))
        translations = new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(r.ReadToEnd());
      foreach (KeyValuePair<string, string[]> item in translations) {
        originals[item.Key] = item.Key;
        // A phrase that appears under two keys keeps the key that was read first.
        foreach (string phrase in item.Value) if (!originals.ContainsKey(phrase)) originals[phrase] = item.Key;
      }
    }

    public static void SetStartupLanguage() {
      int saved;
      // For example, a file holding "3" selects French, while "7", other text or an empty string
      // fall through to the system culture.
      if (int.TryParse(ReadSetting(), out saved) && saved >= 0 && saved < Names.Length) { Language = saved; return; }
      string code = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
      switch (code) { case "bg": Language = 0; break; case "en": Language = 1; break; case "ru": Language = 2; break;
        // Any other culture, such as "es", gets English.
        case "fr": Language = 3; break; case "de": Language = 4; break; default: Language = 1; break; }
    }

    public static void SetLanguage(int language) {
      // An out-of-range value leaves both the current language and the settings file unchanged.
      if (language < 0 || language >= Names.Length) return;
      Language = language;
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
        File.WriteAllText(settingsFile, language.ToString(CultureInfo.InvariantCulture));
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }

    private static string ReadSetting() {
      try { return File.Exists(settingsFile) ? File.ReadAllText(settingsFile).Trim() : String.Empty; }
      catch (IOException) { return String.Empty; }
      catch (UnauthorizedAccessException) { return String.Empty; }
    }

    public static string Translate(string text) {
      string[] values;
      // A key whose array lacks the requested slot is shown unchanged.
      if (translations.TryGetValue(text, out values)) return Language == 0 || Language > values.Length ? text : values[Language - 1];
      string key;
      // Text already shown in another language maps back to its key, so a French phrase becomes
      // the German one when Language is 4.
      if (!originals.TryGetValue(text, out key)) return text;
      if (Language == 0) return key;
      values = translations[key];
      return Language <= values.Length ? values[Language - 1] : key;
    }

    private static string Bound(DependencyObject owner, string property, string value) {
      Dictionary<string, string> saved = keys.GetOrCreateValue(owner);
      string key;
      // Unknown text is stored as its own key, so Translate returns it untouched on every later
      // switch.
      if (!saved.TryGetValue(property, out key)) { if (!originals.TryGetValue(value, out key)) key = value; saved[property] = key; }
      return Translate(key);
    }

    public static void Apply(DependencyObject element) {
      Window window = element as Window;
      if (window != null) window.Title = Bound(window, "Title", window.Title);
      TextBlock text = element as TextBlock;
      if (text != null) {
        if (text.Inlines.Count == 0 && !String.IsNullOrEmpty(text.Text)) text.Text = Bound(text, "Text", text.Text);
        else TranslateInlines(text.Inlines);
      }
      ContentControl content = element as ContentControl;
      if (content != null && content.Content is string) content.Content = Bound(content, "Content", (string)content.Content);
      FrameworkElement fe = element as FrameworkElement;
      if (fe != null && fe.ToolTip is string) fe.ToolTip = Bound(fe, "ToolTip", (string)fe.ToolTip);
      // The walk stops at elements that derive from FrameworkContentElement.
      if (element is FrameworkContentElement) return;
      // Children are copied first because changing Content or Text during the walk can alter the
      // logical children being enumerated.
      List<DependencyObject> children = new List<DependencyObject>();
      foreach (object child in LogicalTreeHelper.GetChildren(element)) if (child is DependencyObject) children.Add((DependencyObject)child);
      foreach (DependencyObject child in children) Apply(child);
    }

    private static void TranslateInlines(InlineCollection inlines) {
      // The inlines are copied so the loop does not enumerate the live collection while runs are
      // being rewritten.
      List<Inline> snapshot = new List<Inline>();
      foreach (Inline inline in inlines) snapshot.Add(inline);
      foreach (Inline inline in snapshot) {
        Run run = inline as Run;
        if (run != null) run.Text = Bound(run, "Text", run.Text);
        Span span = inline as Span;
        if (span != null) TranslateInlines(span.Inlines);
      }
    }
  }
}
