// Stand-in du client du jeu (RedLineOps.Client.exe) : note comment le lanceur l'a démarré, une ligne
// « dossier de travail, RLO_LANCEUR, RLO_CACHE_TEXTURES » (séparés par des tabulations) dans
// lancement.txt, puis tourne jusqu'à la fin de son entrée standard, comme le jeu jusqu'à sa fermeture.
namespace RedLineOps.Stubs;

internal static class Client
{
    private static void Main()
    {
        File.AppendAllText("lancement.txt", string.Join("\t",
            Environment.CurrentDirectory,
            Environment.GetEnvironmentVariable("RLO_LANCEUR"),
            Environment.GetEnvironmentVariable("RLO_CACHE_TEXTURES")) + Environment.NewLine);
        while (Console.In.ReadLine() is not null) { }
    }
}
