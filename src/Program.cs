using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RedLineOps.Launcher;

internal static class Program
{
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("RLO_SERVEUR") ?? "https://game.example";
    private static readonly string CdnUrl = Environment.GetEnvironmentVariable("RLO_CDN") ?? "https://cdn.game.example/fichiers";
    private const int EnParallele = 8;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Paths are compared case-insensitively, after full resolution and without a trailing
    /// separator, so "C:\A\" matches "c:\a".
    /// </summary>
    private static bool MemeDossier(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Chemin complet d'un fichier du manifeste, qui doit rester sous le dossier du jeu.</summary>
    private static string DansJeu(string jeu, string chemin)
    {
        // An empty game folder means the current directory.
        var racine = Path.GetFullPath(string.IsNullOrEmpty(jeu) ? "." : jeu);
        var complet = Path.GetFullPath(Path.Combine(racine, chemin.Replace('/', Path.DirectorySeparatorChar)));
        var prefixe = Path.TrimEndingDirectorySeparator(racine) + Path.DirectorySeparatorChar;
        // The trailing separator in the prefix keeps a sibling such as "jeu2" from passing as
        // inside "jeu". A path equal to the root itself also fails, since it lacks the separator.
        if (!complet.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Chemin hors du dossier du jeu : {chemin}");
        }
        return complet;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Mode interne : le lanceur étant un exécutable unique, il sert aussi de navigateur intégré pour le paiement.
        if (args.Length >= 2 && args[0] == "--paiement")
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new FenetrePaiement(args[1]));
            return 0;
        }

        var jeu = Path.Combine(AppContext.BaseDirectory, "jeu");
        string? cacheTextures = null;
        // MAJ (Shift) enfoncée au démarrage : on re-choisit le dossier d'installation (ex. pour passer sur le lecteur D: sans tout reinstaller).
        bool changerEmplacement = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
        using var fenetre = new FenetreLanceur();
        fenetre.Show();
        Application.DoEvents();

        // La fenêtre reste vivante, le travail lourd se fait en arrière-plan.
        Task<string?> travail = Task.Run(() =>
        {
            fenetre.Dire(Langue.Translate("Installation..."));
            if (Installation.DeplacerSiNecessaire())
            {
                // Le lanceur a été ramené dans le dossier du jeu : il se relance là-bas.
                return "";
            }
            Installation.CreerRaccourciBureau();

            // Le jeu peut vivre dans le dossier du lanceur, ou ailleurs (ex. D:\RedLineOpsJeu).
            if (MemeDossier(AppContext.BaseDirectory, Installation.Dossier))
            {
                var actuelle = Emplacement.Racine;
                // Premier lancement (ou MAJ enfoncée) : on demande où installer, style « Paramètres Windows ».
                if (!Emplacement.Connu || changerEmplacement)
                {
                    // The folder dialog must be created on the UI thread, so it is marshalled
                    // through Invoke from the background task.
                    var choisie = fenetre.Invoke(() =>
                    {
                        using var fen = new FenetreEmplacement(actuelle, Emplacement.Connu);
                        return fen.ShowDialog(fenetre) == DialogResult.OK ? fen.Choix : null;
                    });
                    // Cancelling on first launch quits. Cancelling later keeps the current folder.
                    if (choisie is null && !Emplacement.Connu)
                    {
                        return ""; // fenêtre fermée au premier lancement : on quitte proprement
                    }
                    if (choisie is not null && !MemeDossier(choisie, actuelle))
                    {
                        // L'utilisateur a demandé un autre dossier : on y déplace le jeu immédiatement (rapide, sur le même lecteur).
                        try
                        {
                            // There is nothing to move on first launch; the choice is only
                            // recorded.
                            if (Emplacement.Connu)
                            {
                                fenetre.Dire(Langue.Translate("Deplacement du jeu..."));
                                Emplacement.Deplacer(actuelle, choisie, (p, nom) => fenetre.Avancement(p, nom));
                            }

                            Emplacement.Noter(choisie);
                            actuelle = choisie;
                        }
                        catch (Exception e)
                        {
                            return Langue.Translate("Deplacement impossible : {0}", e.Message);
                        }
                    }
                    else if (choisie is not null)
                    {
                        // Choosing the same folder still records it, which marks the location as
                        // known.
                        Emplacement.Noter(actuelle);
                    }
                }
                jeu = Emplacement.Jeu(actuelle);
                // The texture cache variable is passed to the game only when the game lives
                // outside the default location.
                if (!string.Equals(actuelle, Emplacement.ParDefaut, StringComparison.OrdinalIgnoreCase))
                {
                    cacheTextures = Emplacement.Textures(actuelle);
                }
            }

            return MettreAJour(jeu, fenetre);
        });

        // The UI thread pumps messages while the worker runs, so the window stays responsive. The
        // worker reaches controls only through fenetre's own methods and Invoke.
        while (!travail.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(16);
        }
        var resultat = travail.GetAwaiter().GetResult();
        // An empty string means the launcher is restarting or the user quit; null means success;
        // any other text is an error to show.
        if (resultat == "")
        {
            return 0; // relance en cours depuis le dossier du jeu
        }
        if (resultat is not null)
        {
            MessageBox.Show(resultat, "ONE OPS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        var exe = Path.Combine(jeu, "RedLineOps.Client.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(Langue.Translate("Le jeu est introuvable apres la mise a jour."), "ONE OPS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        // UseShellExecute must be false for the Environment entries to reach the child process.
        var info = new ProcessStartInfo(exe) { WorkingDirectory = jeu, UseShellExecute = false };
        if (cacheTextures is not null)
        {
            info.Environment["RLO_CACHE_TEXTURES"] = cacheTextures;
        }

        // Le jeu relancera ce même lanceur s'il se met à jour (chemin fiable, le process ne connaît pas son propre exe).
        if (Environment.ProcessPath is { } moi)
        {
            info.Environment["RLO_LANCEUR"] = moi;
        }
        Process.Start(info);
        return 0;
    }

    /// <summary>Met le dossier du jeu à jour. Renvoie null en cas de succès, sinon le message d'erreur.</summary>
    private static string? MettreAJour(string jeu, FenetreLanceur fenetre)
    {
        try
        {
            // Jeu déjà ouvert : ses fichiers seraient verrouillés. On ne met rien à jour, on le signale et on NE LANCE PAS le jeu.
            if (Process.GetProcessesByName("RedLineOps.Client").Length > 0)
            {
                return Langue.Translate("Le jeu est deja ouvert.") + Environment.NewLine + Environment.NewLine
                     + Langue.Translate("Ferme-le (ou termine « RedLineOps.Client » dans le Gestionnaire des taches), puis relance : la mise a jour pourra s installer.");
            }

            fenetre.Dire(Langue.Translate("Verification des mises a jour..."));
            // The remote manifest is fetched first; a network failure here goes to the offline
            // path below.
            var distant = TelechargerManifeste().GetAwaiter().GetResult();
            var local = LireManifesteLocal(jeu);
            // Lanceur lui-même d'abord : si il est mis à jour, il relance tout le reste.
            SeMettreAJour(distant, fenetre);

            var aTelecharger = ACompleter(jeu, distant, local);
            if (aTelecharger.Count == 0)
            {
                fenetre.Dire(Langue.Translate("Version {0} a jour.", distant.Version));
                return null;
            }

            var poids = aTelecharger.Sum(f => f.Taille);
            fenetre.Dire(Langue.Translate("Mise a jour {0} : {1} fichier(s), {2:0.#} Mo", distant.Version, aTelecharger.Count, poids / 1048576.0));
            Telecharger(jeu, aTelecharger, fenetre, distant.Version).GetAwaiter().GetResult();
            Nettoyer(jeu, distant);
            // The local manifest is written last, after every download and the cleanup. An
            // interrupted update leaves the old manifest, so the changed files are compared again
            // on the next run.
            File.WriteAllText(Path.Combine(jeu, "manifest.json"), JsonSerializer.Serialize(distant));
            fenetre.Dire(Langue.Translate("Mise a jour terminee."));
            return null;
        }
        catch (Exception e)
        {
            // Hors-ligne : on lance le jeu déjà installé (suffisant pour s'exercer seul contre les bots).
            if (File.Exists(Path.Combine(jeu, "RedLineOps.Client.exe")))
            {
                // Network failures can arrive directly or wrapped one level deep. An HttpClient
                // timeout shows up as TaskCanceledException, which also counts as offline.
                var horsLigne = e is HttpRequestException or TaskCanceledException || e.InnerException is HttpRequestException or TaskCanceledException;
                fenetre.Dire(horsLigne ? Langue.Translate("Hors ligne : lancement de la version installee.") : Langue.Translate("Mise a jour impossible ({0}) : lancement de la version installee.", e.Message));
                // The pause keeps the status line readable before the game starts. Other errors
                // stay longer (4 s vs 1.2 s) because their message carries a reason.
                Thread.Sleep(horsLigne ? 1200 : 4000);
                return null;
            }
            return Langue.Translate("Impossible de telecharger le jeu.\n\n{0}\n\nVerifie ta connexion et relance.", e.Message);
        }
    }

    private static void SeMettreAJour(Manifeste distant, FenetreLanceur fenetre)
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
        {
            return;
        }

        var lanceur = distant.Fichiers.FirstOrDefault(f => f.Chemin.Equals("__lanceur__", StringComparison.OrdinalIgnoreCase));
        if (lanceur is null)
        {
            return;
        }
        byte[] moi;
        try
        {
            moi = File.ReadAllBytes(exe);
        }
        catch (Exception) { return; } // lanceur illisible : on continue sans se mettre à jour
        // Hashes are compared as lowercase hex, so the manifest's Empreinte must be lowercase hex
        // SHA-256 or the launcher is fetched again on every start.
        if (Convert.ToHexString(SHA256.HashData(moi)).ToLowerInvariant() == lanceur.Empreinte)
        {
            return; // déjà à jour
        }

        fenetre.Dire(Langue.Translate("Mise a jour du lanceur..."));
        var neuf = Http.GetByteArrayAsync(BaseUrl + "/RedLineOps.exe").GetAwaiter().GetResult();
        // A mismatching download is silently dropped and the old launcher keeps running, so a bad
        // upload never replaces a working exe.
        if (Convert.ToHexString(SHA256.HashData(neuf)).ToLowerInvariant() != lanceur.Empreinte)
        {
            return; // téléchargement incomplet : on continue avec l'ancien
        }

        // The new launcher goes into a side file because a running exe cannot be overwritten; the
        // move happens only after this process has exited.
        var neufChemin = exe + ".nouveau";
        File.WriteAllBytes(neufChemin, neuf);
        // Un script prend la main, attend la fin du lanceur, remplace le fichier puis le relance.
        var script = Path.Combine(Path.GetTempPath(), "redlineops-maj.cmd");
        // The script is written under the temp folder, not next to the launcher, so its last line
        // can delete itself once the exe has been swapped and restarted.
        File.WriteAllText(script, string.Join(Environment.NewLine,
            "@echo off",
            "ping 127.0.0.1 -n 3 >nul",
            $"move /y \"{neufChemin.Replace("%", "%%")}\" \"{exe.Replace("%", "%%")}\" >nul",
            "start \"\" \"" + exe.Replace("%", "%%") + "\"",
            "del \"%~f0\""));
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false });
        // The process ends right away so the script's move can replace the exe; nothing after
        // SeMettreAJour runs in this process once a new launcher has been written.
        Environment.Exit(0);
    }

    private static async Task<Manifeste> TelechargerManifeste()
    {
        // Anti-cache : évite de recevoir un manifeste périmé.
        var url = $"{BaseUrl}/manifest.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var json = await Http.GetStringAsync(url);
        return JsonSerializer.Deserialize<Manifeste>(json) ?? throw new InvalidOperationException("Manifeste illisible.");
    }

    private static Manifeste? LireManifesteLocal(string jeu)
    {
        try
        {
            var chemin = Path.Combine(jeu, "manifest.json");
            // A missing or unreadable local manifest yields null, so every file present on disk is
            // checked against the remote list as unknown.
            return File.Exists(chemin) ? JsonSerializer.Deserialize<Manifeste>(File.ReadAllText(chemin)) : null;
        }
        catch (Exception) { return null; }
    }

    private static List<Fichier> ACompleter(string jeu, Manifeste distant, Manifeste? local)
    {
        // ToDictionary throws on duplicate paths in the local manifest. The exception goes to
        // MettreAJour's catch.
        var connus = local?.Fichiers.ToDictionary(f => f.Chemin, f => f.Empreinte) ?? new Dictionary<string, string>();
        var aTelecharger = new List<Fichier>();
        foreach (var f in distant.Fichiers)
        {
            // Every path starting with "__" is skipped here and in Nettoyer, so such entries never
            // map to a file on disk.
            if (f.Chemin.StartsWith("__", StringComparison.Ordinal))
            {
                continue; // pseudo-fichiers sans téléchargement réel (ex. « __lanceur__ », géré séparément)
            }
            // DansJeu throws for any manifest path that resolves outside the game folder, such as
            // "../x". This aborts the whole update before anything is downloaded.
            var destination = DansJeu(jeu, f.Chemin);
            if (!File.Exists(destination))
            {
                aTelecharger.Add(f);
                continue;
            }
            // Un fichier dont l'empreinte connue diffère du manifeste distant est retéléchargé.
            if (connus.TryGetValue(f.Chemin, out var connu) && connu == f.Empreinte)
            {
                continue; // déjà conforme
            }
            aTelecharger.Add(f);
        }
        return aTelecharger;
    }

    private static async Task Telecharger(string jeu, List<Fichier> fichiers, FenetreLanceur fenetre, string version)
    {
        var total = fichiers.Sum(f => f.Taille);
        long fait = 0;
        // Les gros fichiers d'abord, pour mieux répartir le travail entre les flux.
        var file = new System.Collections.Concurrent.ConcurrentQueue<Fichier>(fichiers.OrderByDescending(f => f.Taille));
        // Le CDN sert les fichiers ; le serveur d'origine prend le relais si le CDN ne repond pas. Le parametre « v »
        // force un fichier neuf dans le cache du CDN a chaque nouvelle version.
        var v = Uri.EscapeDataString(version);
        // Number of workers = min(8, file count), and at least 1. For example, 3 files start 3
        // workers and 20 files start 8. All of them drain the same queue.
        var flux = Enumerable.Range(0, Math.Min(EnParallele, Math.Max(1, fichiers.Count)))
            .Select(_ => Task.Run(async () =>
            {
                while (file.TryDequeue(out var f))
                {
                    var destination = DansJeu(jeu, f.Chemin);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Each path segment is escaped separately so the '/' separators survive in the
                    // URL.
                    var chemin = string.Join('/', f.Chemin.Split('/').Select(Uri.EscapeDataString));
                    byte[] octets;
                    try
                    {
                        // The CDN body is hash-checked too. A stale or wrong cached copy falls
                        // back to the origin just like a network error.
                        octets = await Http.GetByteArrayAsync($"{CdnUrl}/{chemin}?v={v}");
                        if (Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant() != f.Empreinte)
                        {
                            throw new InvalidOperationException("empreinte du CDN differente");
                        }
                    }
                    catch (Exception)
                    {
                        // Repli sur le serveur d'origine (CDN momentanement indisponible ou contenu different).
                        octets = await Http.GetByteArrayAsync(BaseUrl + "/fichiers/" + chemin);
                    }
                    // Double verification : le fichier du repli n'a pas encore ete controle.
                    // On recontrôle ici plutôt que de se retrouver avec un jeu qui plante au démarrage.
                    if (Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant() != f.Empreinte)
                    {
                        throw new InvalidOperationException(Langue.Translate("Fichier corrompu au telechargement : {0}", f.Chemin));
                    }
                    await File.WriteAllBytesAsync(destination, octets);
                    // Progress is shared by the workers, so it is added atomically. Sizes come
                    // from the manifest, not the bytes received.
                    var courant = Interlocked.Add(ref fait, f.Taille);
                    // An empty total would divide by zero, so it reports complete instead.
                    fenetre.Avancement(total == 0 ? 1 : (float)courant / total, f.Chemin);
                    // Le gros tampon du fichier va au garbage collector au lieu de s'accumuler jusqu'à saturer la mémoire.
                    octets = null!;
                }
            }));
        // The first worker to throw makes WhenAll fault. Files already written stay on disk, and
        // the manifest is not updated.
        await Task.WhenAll(flux);
    }

    /// <summary>Supprime ce qui n'est plus dans le manifeste (vieilles variantes de modes), sans toucher aux réglages.</summary>
    private static void Nettoyer(string jeu, Manifeste distant)
    {
        // Jamais de ménage dans un chemin absent ou vide : EnumerateFiles lèverait hors du try, donc on sort proprement.
        if (string.IsNullOrEmpty(jeu) || !Directory.Exists(jeu))
        {
            return;
        }
        var connus = distant.Fichiers
            .Where(f => !f.Chemin.StartsWith("__", StringComparison.Ordinal)) // le pseudo-fichier « __lanceur__ » n'est rangé nulle part : prendrait le chemin d'un dossier
            .Select(f => Path.GetFullPath(Path.Combine(jeu, f.Chemin.Replace('/', Path.DirectorySeparatorChar))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every file under the game folder is a candidate for deletion unless the remote manifest
        // lists it, including subfolders.
        foreach (var fichier in Directory.EnumerateFiles(jeu, "*", SearchOption.AllDirectories))
        {
            var complet = Path.GetFullPath(fichier);
            // manifest.json is kept under any subfolder, since the match is on the name ending
            // only.
            if (complet.EndsWith("manifest.json", StringComparison.OrdinalIgnoreCase) || connus.Contains(complet))
            {
                continue;
            }
            try
            {
                File.Delete(complet);
            }
            catch (Exception) { /* fichier verrouillé : on le reprendra à la prochaine mise à jour */ }
        }
    }

    private sealed record Manifeste(string Version, Fichier[] Fichiers);
    private sealed record Fichier(string Chemin, string Empreinte, long Taille);
}
