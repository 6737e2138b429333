/*
 * Switches Loc to French and checks lookups both ways, plus the fallback to the key itself. It
 * also compares every non-English catalogue's keys with French, and the finally block restores
 * English because Loc's language is shared with the other Studio tests.
 */
using LANVORIO.Studio;
using Xunit;

namespace LANVORIO.Tests.Studio;

/// <summary>The interface languages: each one Loc offers ships its table, and a chosen language shows the menus in it.</summary>
[Collection("Studio")]
public sealed class LocalizationTests
{
    [Fact]
    public void EachOfferedLanguageLoadsItsTableAndFrenchShowsTheMenusInFrenchAndTheRestInEnglish()
    {
        try
        {
            Loc.Initialize("fr");
            Assert.Equal("fr", Loc.Code);
            Assert.Equal("Fichier", Loc.T("File"));
            Assert.Equal("Ouvrir un projet…", Loc.T("Open project…"));
            Assert.Equal("File", Loc.Original("Fichier"));
            // A key with no French entry comes back unchanged.
            Assert.Equal("No recent project.", Loc.T("No recent project."));

            var french = Loc.Catalog("fr");
            foreach (var language in Loc.Languages.Where(l => l.Code != "en"))
                Assert.Equal(french.Keys.Order(StringComparer.Ordinal), Loc.Catalog(language.Code).Keys.Order(StringComparer.Ordinal));
        }
        finally
        {
            Loc.Initialize("en");
        }
    }
}
