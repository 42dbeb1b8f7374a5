using System.Diagnostics;
using System.Text;
using Xunit;

namespace RedLineOps.Tests;

/// <summary>
/// Le lanceur construit, démarré sous Mono comme un joueur le démarre, contre le serveur stand-in.
/// Une seule classe : ses tests ne tournent pas en même temps, car l'un d'eux simule un jeu ouvert.
/// </summary>
public class LanceurTests
{
    private static void Termine(Process lanceur)
    {
        Assert.True(lanceur.WaitForExit(60000));
        Assert.Equal(0, lanceur.ExitCode);
    }

    [Fact]
    public void DemarreDAilleursIlSInstalleEtSaCopieLanceLeJeu()
    {
        using var banc = new Banc();
        var serveur = banc.Serveur(banc.Servi());
        // L'exe seul : ses dépendances sont dedans.
        var telecharge = Path.Combine(Directory.CreateDirectory(Path.Combine(banc.Dossier, "Telechargements")).FullName, "RedLineOps.exe");
        File.Copy(Path.Combine(Banc.Sortie, "RedLineOps.exe"), telecharge);

        Termine(banc.Lanceur(telecharge, serveur));
        Assert.Equal(new[] { banc.Jeu, banc.LanceurInstalle, "" }, Banc.Lancement(banc.Jeu));
    }

    [Theory]
    [InlineData("serveur")]
    [InlineData("injoignable")]
    [InlineData("faux")]
    public void LaMiseAJourCompleteLeJeuEtRetireCeQuiNEstPlusServi(string cdn)
    {
        using var banc = new Banc();
        banc.Installer();
        var servi = banc.Servi(("nouveau.txt", "nouveau"), ("sous/change.txt", "version 2"));
        var serveur = banc.Serveur(servi);
        var adresseCdn = cdn switch
        {
            "injoignable" => $"http://127.0.0.1:{Banc.PortLibre()}",
            "faux" => banc.Serveur(banc.Servi(("nouveau.txt", "abime"), ("sous/change.txt", "abime"))),
            _ => serveur,
        };
        Banc.Ecrire(Path.Combine(banc.Jeu, "sous", "change.txt"), "version 1");
        Banc.Ecrire(Path.Combine(banc.Jeu, "retire.txt"), "plus servi");

        Termine(banc.Lanceur(banc.LanceurInstalle, serveur, adresseCdn));
        Banc.Lancement(banc.Jeu);
        foreach (var fichier in new[] { "RedLineOps.Client.exe", "nouveau.txt", Path.Combine("sous", "change.txt") })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(servi, "fichiers", fichier)), File.ReadAllBytes(Path.Combine(banc.Jeu, fichier)));
        }
        Assert.False(File.Exists(Path.Combine(banc.Jeu, "retire.txt")));
        Assert.Contains("sous/change.txt", File.ReadAllText(Path.Combine(banc.Jeu, "manifest.json")));
    }

    [Fact]
    public void HorsLigneLeJeuInstalleEstLance()
    {
        using var banc = new Banc();
        banc.Installer();
        File.Copy(Path.Combine(Banc.Sortie, "RedLineOps.Client.exe"), Path.Combine(Directory.CreateDirectory(banc.Jeu).FullName, "RedLineOps.Client.exe"));

        Termine(banc.Lanceur(banc.LanceurInstalle, $"http://127.0.0.1:{Banc.PortLibre()}"));
        Assert.Equal(banc.Jeu, Banc.Lancement(banc.Jeu)[0]);
    }

    [Fact]
    public void UnNouveauLanceurServiRemplaceLInstalleEtLanceLeJeu()
    {
        using var banc = new Banc();
        banc.Installer();
        var servi = banc.Servi();
        var neuf = File.ReadAllBytes(banc.LanceurInstalle).Concat(Encoding.UTF8.GetBytes("version suivante")).ToArray();
        File.WriteAllBytes(Path.Combine(servi, "RedLineOps.exe"), neuf);

        // L'ancien se ferme et laisse le stand-in de cmd.exe échanger les exe et démarrer le nouveau.
        Termine(banc.Lanceur(banc.LanceurInstalle, banc.Serveur(servi)));
        Assert.Equal(banc.LanceurInstalle, Banc.Lancement(banc.Jeu)[1]);
        Assert.Equal(neuf, File.ReadAllBytes(banc.LanceurInstalle));
        Assert.False(File.Exists(banc.LanceurInstalle + ".nouveau"));
    }

    [Fact]
    public void HorsDeLaRacineParDefautLeJeuRecoitSonCacheDeTextures()
    {
        using var banc = new Banc(racineAilleurs: true);
        banc.Installer();

        Termine(banc.Lanceur(banc.LanceurInstalle, banc.Serveur(banc.Servi())));
        Assert.Equal(new[] { banc.Jeu, banc.LanceurInstalle, Path.Combine(banc.Racine, "textures") }, Banc.Lancement(banc.Jeu));
    }

    [Fact]
    public void AvecLeJeuDejaOuvertRienNEstMisAJourNiLance()
    {
        using var banc = new Banc();
        banc.Installer();
        // Sous Mono, un processus porte le nom du runtime : le client tourne ici sous une copie du
        // runtime nommée comme le processus du jeu sous Windows.
        var runtime = Path.Combine(banc.Dossier, "RedLineOps.Client");
        File.Copy("/usr/bin/mono", runtime);
        banc.Demarrer(new ProcessStartInfo(runtime, $"\"{Path.Combine(Banc.Sortie, "RedLineOps.Client.exe")}\"") { RedirectStandardInput = true, WorkingDirectory = banc.Dossier });
        Banc.Lancement(banc.Dossier);

        // Le lanceur s'arrête sur la boîte « Le jeu est deja ouvert », que le test ne ferme pas.
        Assert.False(banc.Lanceur(banc.LanceurInstalle, banc.Serveur(banc.Servi())).WaitForExit(8000));
        Assert.False(Directory.Exists(banc.Jeu));
    }
}
