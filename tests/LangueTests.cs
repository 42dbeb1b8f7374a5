/*
 * Checks that the language in reglages.txt under XDG_CONFIG_HOME wins over the UI culture, and
 * that without that file the culture decides. Each case runs Translate in a fresh AppDomain,
 * because Langue reads its choice only once per domain.
 */
using System.Globalization;
using RedLineOps.Launcher;
using Xunit;

namespace RedLineOps.Tests;

public class LangueTests
{
    /// <summary>Langue lit son choix une fois par processus : chaque cas le lit dans un domaine neuf.</summary>
    public sealed class Domaine : MarshalByRefObject
    {
        public string Demarrage(string culture)
        {
            // The culture is set in the new domain before its first Translate, which is when
            // Langue makes its choice.
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            return Langue.Translate("Demarrage...");
        }
    }

    [Theory]
    [InlineData("langue=es\n", "de-DE", "Iniciando...")]
    [InlineData("Langue=en\nlangue=de\n", "fr-FR", "Demarrage...")]
    [InlineData(null, "de-DE", "Starting...")]
    public void LesReglagesPrimentSurLaLangueDuSysteme(string? reglages, string culture, string attendu)
    {
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        if (reglages is not null)
        {
            Directory.CreateDirectory(Path.Combine(config, "RedLineOps"));
            File.WriteAllText(Path.Combine(config, "RedLineOps", "reglages.txt"), reglages);
        }
        // Environment variables are per process, so the new domain sees this value.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // Reusing the current setup lets the new domain load the test and launcher assemblies from
        // the same folder.
        var domaine = AppDomain.CreateDomain("langue", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var lecteur = (Domaine)domaine.CreateInstanceAndUnwrap(typeof(Domaine).Assembly.FullName, typeof(Domaine).FullName);
            Assert.Equal(attendu, lecteur.Demarrage(culture));
        }
        finally
        {
            // Unloading in finally discards that domain's cached choice even when the assertion
            // fails.
            AppDomain.Unload(domaine);
            Directory.Delete(config, true);
        }
    }
}
