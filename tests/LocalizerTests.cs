/*
 * Checks the Localizer against the program's embedded catalog: that one key translates into each
 * of five language indices, that text shown in one language maps to another, that unknown text is
 * returned as given, and that the chosen language is saved and read back. The tests share the
 * language.txt file and the static Localizer.Language. xUnit builds a new instance for each test,
 * so the field initializers capture both before each test and Dispose restores them after it.
 */
using System;
using System.IO;
using ErasePdf;
using Xunit;

/// <summary>
/// Runs against the catalog embedded in the program. The saved language file and the current
/// language are put back after each test.
/// </summary>
public class LocalizerTests : IDisposable
{
    static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ErasePDF", "language.txt");
    /// <summary>
    /// Null means there was no file, so Dispose deletes any file a test created rather than writing
    /// one back.
    /// </summary>
    readonly string savedSetting = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
    readonly int savedLanguage = Localizer.Language;

    public void Dispose()
    {
        if (savedSetting == null) File.Delete(settingsFile);
        else File.WriteAllText(settingsFile, savedSetting);
        Localizer.Language = savedLanguage;
    }

    [Theory]
    [InlineData(0, "Отвори PDF")]
    [InlineData(1, "Open PDF")]
    [InlineData(2, "Открыть PDF")]
    [InlineData(3, "Ouvrir un PDF")]
    [InlineData(4, "PDF öffnen")]
    public void TranslatesIntoEachLanguage(int language, string expected)
    {
        Localizer.Language = language;
        Assert.Equal(expected, Localizer.Translate("Отвори PDF"));
    }

    [Fact]
    public void MapsShownTextBackThroughItsKey()
    {
        Localizer.Language = 4;
        // French text is passed while German is selected, so the text is found as French and the
        // German entry for the same key comes back.
        Assert.Equal(" Bereiche • Die blauen Rahmen dienen nur zur Orientierung und werden nicht gespeichert.",
            Localizer.Translate(" zones • Les cadres bleus ne servent que de repère et ne sont pas enregistrés."));
    }

    [Fact]
    public void LeavesUnknownTextUnchanged()
    {
        Localizer.Language = 1;
        Assert.Equal("Страница 3 от 7", Localizer.Translate("Страница 3 от 7"));
    }

    [Fact]
    public void SavesOnlyLanguagesInRangeAndReadsThemBackAtStart()
    {
        Localizer.SetLanguage(2);
        // Indices 5 and -1 are ignored, which leaves Language at 2 and the file holding "2".
        Localizer.SetLanguage(5);
        Localizer.SetLanguage(-1);
        Assert.Equal(2, Localizer.Language);
        Assert.Equal("2", File.ReadAllText(settingsFile));

        Localizer.SetLanguage(3);
        // Setting 0 first means the assertion only passes if SetStartupLanguage actually read 3
        // from the file.
        Localizer.Language = 0;
        Localizer.SetStartupLanguage();
        Assert.Equal(3, Localizer.Language);
    }
}
