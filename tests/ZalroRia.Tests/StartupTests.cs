/*
 * Checks three things: model lookup from an OEM string, that the English translation file fills
 * every string of every section, and that both license agreements ship, one as a file beside the
 * tests and one as an embedded resource.
 */
using ZalroRia.DataModels;
using ZalroRia.Utils;

namespace ZalroRia.Tests;

/// <summary>What the start path reads before any window: the model and the English texts.</summary>
public class StartupTests
{
    [Fact]
    public void ModelIsIdentifiedFromItsKeyInTheOemString()
    {
        // Any model with a managed switch will do. Its key is wrapped the way the OEM string
        // carries it, and the lookup must return the very same dictionary instance.
        var (key, expected) = ModelDictionary.modelMap.First(entry => entry.Value.HasManagedSwitch);

        ModelProperties? model = SystemInfoUtils.IdentifyModelFromOemString($"[Vendor, {key}]");

        Assert.Same(expected, model);
        // The key must match whole, so one extra character yields null, as does a blank string.
        Assert.Null(SystemInfoUtils.IdentifyModelFromOemString($"[Vendor, {key}X]"));
        Assert.Null(SystemInfoUtils.IdentifyModelFromOemString("  "));
    }

    [Fact]
    public void EnglishTranslationHoldsEveryString()
    {
        Translations translation = LanguageUtils.LoadTranslation<Translations>(Path.Combine(AppContext.BaseDirectory, "Language"));

        // Reflection walks each section property and each string inside it, so a text added to the
        // classes fails here until the English file provides it.
        foreach (var section in typeof(Translations).GetProperties())
        {
            object? texts = section.GetValue(translation);
            Assert.True(texts != null, $"Section {section.Name} is missing");
            foreach (var text in section.PropertyType.GetProperties().Where(p => p.PropertyType == typeof(string)))
                Assert.True(text.GetValue(texts) != null, $"{section.Name}.{text.Name} is missing");
        }
    }

    [Fact]
    public void LicenseAgreementsShipWithTheProgram()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Resources", "LicenseAgreements", "ArtLicenseAgreement.txt")));
        // The Camera Station Pro landing page loads its EULA from this embedded resource.
        Assert.Contains("ZalroRia.Resources.LicenseAgreements.AcsProLicenseAgreement.rtf",
            typeof(ZalroRia.Configuration.AppInfo).Assembly.GetManifestResourceNames());
    }
}
