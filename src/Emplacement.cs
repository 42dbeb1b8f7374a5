namespace RedLineOps.Launcher;

/// <summary>
/// Dossier racine du jeu : le jeu vit dans racine\jeu, son cache de textures dans racine\textures.
/// La racine choisie est notée sur une ligne de emplacement.txt, dans le dossier du lanceur.
/// </summary>
internal static class Emplacement
{
    private static string Fichier => Path.Combine(Installation.Dossier, "emplacement.txt");

    public static string ParDefaut => Installation.Dossier;

    public static bool Connu => File.Exists(Fichier);

    public static string Racine => Connu ? File.ReadAllText(Fichier).Trim() : ParDefaut;

    public static string Jeu(string racine) => Path.Combine(racine, "jeu");

    public static string Textures(string racine) => Path.Combine(racine, "textures");

    public static void Noter(string racine)
    {
        Directory.CreateDirectory(Installation.Dossier);
        File.WriteAllText(Fichier, racine + Environment.NewLine);
    }

    /// <summary>
    /// Déplace le jeu et le cache de textures de la racine de vers la racine vers. Sur le même disque,
    /// un simple renommage ; sinon une copie fichier par fichier (avancement : part des octets faite,
    /// chemin relatif), puis la source est supprimée.
    /// </summary>
    public static void Deplacer(string de, string vers, Action<float, string> avancement)
    {
        var dossiers = new[] { (Jeu(de), Jeu(vers)), (Textures(de), Textures(vers)) }
            .Where(d => Directory.Exists(d.Item1))
            .ToList();
        // Tout est vérifié avant de déplacer quoi que ce soit.
        foreach (var (source, cible) in dossiers)
        {
            if (Directory.Exists(cible) && Directory.EnumerateFileSystemEntries(cible).Any())
            {
                throw new IOException(Langue.Translate("Le dossier {0} n est pas vide.", cible));
            }
            if (Directory.EnumerateFileSystemEntries(source, "*", SearchOption.AllDirectories)
                .Any(e => File.GetAttributes(e).HasFlag(FileAttributes.ReparsePoint)))
            {
                throw new IOException(Langue.Translate("Le dossier {0} contient des liens : deplacement impossible.", source));
            }
        }

        var tailles = dossiers.Select(d => Taille(d.Item1)).ToList();
        var total = tailles.Sum();
        long fait = 0;
        float Part() => total == 0 ? 1 : (float)fait / total;
        for (var i = 0; i < dossiers.Count; i++)
        {
            var (source, cible) = dossiers[i];
            Directory.CreateDirectory(cible);
            Directory.Delete(cible); // vide : Directory.Move veut une cible absente
            try
            {
                Directory.Move(source, cible);
                fait += tailles[i];
                avancement(Part(), Path.GetRelativePath(vers, cible));
                continue;
            }
            catch (IOException) { } // autre disque : on copie

            Directory.CreateDirectory(cible);
            foreach (var dossier in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(cible, Path.GetRelativePath(source, dossier)));
            }
            foreach (var fichier in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(fichier, Path.Combine(cible, Path.GetRelativePath(source, fichier)));
                fait += new FileInfo(fichier).Length;
                avancement(Part(), Path.GetRelativePath(de, fichier));
            }
            Directory.Delete(source, true);
        }
    }

    private static long Taille(string dossier) =>
        Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
}
