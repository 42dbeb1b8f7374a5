using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RedLineOps.Tests;

/// <summary>
/// Un poste de joueur dans un dossier temporaire (HOME, XDG_DATA_HOME, XDG_CONFIG_HOME, TMPDIR),
/// avec ses serveurs stand-in et les lanceurs qu'on y démarre sous Mono.
/// </summary>
internal sealed class Banc : IDisposable
{
    public static readonly string Sortie = AppContext.BaseDirectory;
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(Sortie, "..", "..", "..", "..", "stubs"));
    private readonly List<Process> processus = new();

    public string Dossier { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    public string Installation => Path.Combine(Dossier, "data", "RedLineOps");
    public string LanceurInstalle => Path.Combine(Installation, "RedLineOps.exe");
    public string Racine { get; }
    public string Jeu => Path.Combine(Racine, "jeu");

    /// <summary>Note la racine du jeu (celle du lanceur, ou une autre), pour que la fenêtre d'emplacement ne s'ouvre pas.</summary>
    public Banc(bool racineAilleurs = false)
    {
        Racine = racineAilleurs ? Path.Combine(Dossier, "Jeux") : Installation;
        Directory.CreateDirectory(Installation);
        File.WriteAllText(Path.Combine(Installation, "emplacement.txt"), Racine + "\n");
    }

    /// <summary>Installe le lanceur construit, comme l'aurait fait un premier démarrage.</summary>
    public void Installer() => File.Copy(Path.Combine(Sortie, "RedLineOps.exe"), LanceurInstalle);

    /// <summary>Un dossier servi dont fichiers/ porte le client du jeu et les fichiers donnés.</summary>
    public string Servi(params (string Chemin, string Contenu)[] fichiers)
    {
        var servi = Path.Combine(Dossier, "servi-" + Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(servi, "fichiers"));
        File.Copy(Path.Combine(Sortie, "RedLineOps.Client.exe"), Path.Combine(servi, "fichiers", "RedLineOps.Client.exe"));
        foreach (var (chemin, contenu) in fichiers)
        {
            Ecrire(Path.Combine(servi, "fichiers", chemin), contenu);
        }
        return servi;
    }

    public static void Ecrire(string fichier, string contenu)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllText(fichier, contenu);
    }

    public static int PortLibre()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    /// <summary>Démarre le serveur stand-in sur ce dossier et rend son adresse une fois qu'il écoute.</summary>
    public string Serveur(string servi)
    {
        var port = PortLibre();
        var serveur = Demarrer(new ProcessStartInfo("mono", $"\"{Path.Combine(Sortie, "Serveur.exe")}\" \"{servi}\" {port} 2.0") { RedirectStandardOutput = true });
        Assert.Equal("pret", serveur.StandardOutput.ReadLine());
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Démarre ce lanceur sous Mono contre ce serveur (et ce CDN, sinon le serveur lui-même).</summary>
    public Process Lanceur(string exe, string serveur, string? cdn = null)
    {
        var info = new ProcessStartInfo("mono", $"\"{exe}\"") { RedirectStandardInput = true };
        info.Environment["HOME"] = Dossier;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(Dossier, "data");
        info.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dossier, "config");
        info.Environment["TMPDIR"] = Dossier;
        info.Environment["RLO_SERVEUR"] = serveur;
        info.Environment["RLO_CDN"] = (cdn ?? serveur) + "/fichiers";
        info.Environment["PATH"] = Stubs + Path.PathSeparator + info.Environment["PATH"];
        return Demarrer(info);
    }

    public Process Demarrer(ProcessStartInfo info)
    {
        info.UseShellExecute = false;
        var demarre = Process.Start(info)!;
        processus.Add(demarre);
        return demarre;
    }

    /// <summary>La ligne que le client du jeu a écrite en démarrant dans ce dossier : dossier, RLO_LANCEUR, RLO_CACHE_TEXTURES.</summary>
    public static string[] Lancement(string jeu)
    {
        var fichier = Path.Combine(jeu, "lancement.txt");
        for (var attente = Stopwatch.StartNew(); !File.Exists(fichier) && attente.Elapsed < TimeSpan.FromSeconds(60);)
        {
            Thread.Sleep(200);
        }
        Thread.Sleep(200);
        return File.ReadAllLines(fichier).Single().Split('\t');
    }

    public void Dispose()
    {
        foreach (var p in processus)
        {
            try
            {
                if (p.StartInfo.RedirectStandardInput)
                {
                    p.StandardInput.Close(); // le jeu qu'il a lancé partage cette entrée et s'arrête avec elle
                }
                if (!p.HasExited)
                {
                    p.Kill();
                }
            }
            catch (Exception) { }
        }
        try
        {
            Directory.Delete(Dossier, true);
        }
        catch (IOException) { }
    }
}
