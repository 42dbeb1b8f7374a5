// Stand-in du serveur de mise à jour du jeu et de son CDN : sert un dossier en HTTP sur 127.0.0.1.
// Usage : mono Serveur.exe <dossier> <port> <version>
//   GET /manifest.json     le manifeste, calculé à chaque requête depuis <dossier>/fichiers
//                          (plus « __lanceur__ » si <dossier>/RedLineOps.exe existe)
//   GET /fichiers/<chemin> un fichier du jeu ; GET /RedLineOps.exe le lanceur ; le reste : 404.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RedLineOps.Stubs;

internal static class Serveur
{
    private const string Lanceur = "RedLineOps.exe";

    private static void Main(string[] args)
    {
        var dossier = Path.GetFullPath(args[0]);
        var ecoute = new HttpListener();
        ecoute.Prefixes.Add($"http://127.0.0.1:{args[1]}/");
        ecoute.Start();
        Console.WriteLine("pret");
        while (true)
        {
            var contexte = ecoute.GetContext();
            try
            {
                var chemin = Uri.UnescapeDataString(contexte.Request.Url!.AbsolutePath).TrimStart('/');
                var corps = chemin == "manifest.json" ? Manifeste(dossier, args[2])
                    : chemin == Lanceur || chemin.StartsWith("fichiers/") ? Lire(Path.Combine(dossier, chemin))
                    : null;
                if (corps is null)
                {
                    contexte.Response.StatusCode = 404;
                }
                else
                {
                    contexte.Response.ContentLength64 = corps.Length;
                    contexte.Response.OutputStream.Write(corps, 0, corps.Length);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
            finally
            {
                contexte.Response.Close();
            }
        }
    }

    private static byte[]? Lire(string fichier) => File.Exists(fichier) ? File.ReadAllBytes(fichier) : null;

    private static byte[] Manifeste(string dossier, string version)
    {
        var fichiers = Path.Combine(dossier, "fichiers");
        var entrees = (Directory.Exists(fichiers)
                ? Directory.EnumerateFiles(fichiers, "*", SearchOption.AllDirectories)
                : Enumerable.Empty<string>())
            .Select(f => Entree(f.Substring(fichiers.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), f))
            .ToList();
        var lanceur = Path.Combine(dossier, Lanceur);
        if (File.Exists(lanceur))
        {
            entrees.Add(Entree("__lanceur__", lanceur));
        }
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Version = version, Fichiers = entrees }));
    }

    private static object Entree(string chemin, string fichier)
    {
        var octets = File.ReadAllBytes(fichier);
        using var sha = SHA256.Create();
        var empreinte = BitConverter.ToString(sha.ComputeHash(octets)).Replace("-", "").ToLowerInvariant();
        return new { Chemin = chemin, Empreinte = empreinte, Taille = octets.LongLength };
    }
}
