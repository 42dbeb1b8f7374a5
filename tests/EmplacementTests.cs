/*
 * Exercises Emplacement on real folders inside a per-instance temporary directory. The constructor
 * points the launcher folder, and so emplacement.txt, into that directory, which makes every test
 * start with no root noted. Racine builds a root holding 3000 bytes under jeu/sous and 1000 bytes
 * under textures, 4000 in all. Dispose removes each root or target recorded in aEffacer and then
 * the temporary directory itself.
 */
using System.Diagnostics;
using RedLineOps.Launcher;
using Xunit;

namespace RedLineOps.Tests;

public class EmplacementTests : IDisposable
{
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly List<string> aEffacer = new();

    public EmplacementTests()
    {
        // Installation.Dossier, où la racine est notée, suit LocalApplicationData, soit XDG_DATA_HOME sous Mono.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
    }

    public void Dispose()
    {
        // Moved sources and refused targets may no longer exist, so only existing folders are
        // deleted.
        foreach (var dossier in aEffacer.Append(temp).Where(Directory.Exists))
        {
            Directory.Delete(dossier, true);
        }
    }

    private string Racine(string parent)
    {
        var racine = Path.Combine(parent, Path.GetRandomFileName());
        aEffacer.Add(racine);
        // ASCII text, so 3000 characters make a 3000-byte file; the 1000-byte texture file makes
        // the total 4000.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(racine, "jeu", "sous")).FullName, "a.bin"), new string('a', 3000));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(racine, "textures")).FullName, "t.bin"), new string('t', 1000));
        return racine;
    }

    // Dans /tmp, un renommage ; vers /dev/shm, un autre disque, une copie fichier par fichier.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LaRacineNoteeEstRelueEtLeJeuDeplaceAvecSonCache(bool autreDisque)
    {
        var de = Racine(temp);
        // This holds only because the redirected data folder is new and has no emplacement.txt
        // yet.
        Assert.False(Emplacement.Connu);
        Assert.Equal(Emplacement.ParDefaut, Emplacement.Racine);
        Emplacement.Noter(de);
        Assert.True(Emplacement.Connu);
        Assert.Equal(de, Emplacement.Racine);

        // /dev/shm is a separate tmpfs mount, so Directory.Move fails there and Deplacer falls
        // back to copying.
        var vers = Path.Combine(autreDisque ? "/dev/shm" : temp, Path.GetRandomFileName());
        aEffacer.Add(vers);
        var avancement = new List<(float Part, string Nom)>();
        Emplacement.Deplacer(de, vers, (p, nom) => avancement.Add((p, nom)));

        Assert.Equal(3000, new FileInfo(Path.Combine(Emplacement.Jeu(vers), "sous", "a.bin")).Length);
        Assert.Equal(1000, new FileInfo(Path.Combine(Emplacement.Textures(vers), "t.bin")).Length);
        Assert.False(Directory.Exists(Emplacement.Jeu(de)) || Directory.Exists(Emplacement.Textures(de)));
        // By rename, progress goes 3000/4000 = 0.75 and then 4000/4000 = 1. By copy, it goes a.bin
        // at 0.75 and then t.bin at 1, so the last report is exactly 1 either way.
        Assert.Equal(1f, avancement.Last().Part);
        // Rename reports "jeu" or "textures" relative to the target; copy reports paths such as
        // "jeu/sous/a.bin" relative to the source.
        Assert.All(avancement, a => Assert.False(string.IsNullOrEmpty(a.Nom)));
    }

    [Fact]
    public void UneCibleNonVideOuUnLienEstRefuseSansRienDeplacer()
    {
        var de = Racine(temp);
        // Racine fills the target too, so its jeu folder is non-empty and the first check refuses
        // it.
        var vers = Racine(temp);
        var refus = Assert.Throws<IOException>(() => Emplacement.Deplacer(de, vers, (_, _) => { }));
        Assert.Contains(Emplacement.Jeu(vers), refus.Message);

        Directory.Delete(vers, true);
        // A symlink inside textures. The test expects Mono to flag it as a reparse point.
        Process.Start("ln", $"-s \"{Path.Combine(Emplacement.Jeu(de), "sous", "a.bin")}\" \"{Path.Combine(de, "textures", "lien")}\"")!.WaitForExit();
        refus = Assert.Throws<IOException>(() => Emplacement.Deplacer(de, vers, (_, _) => { }));
        // jeu now passes its checks, so the refusal names textures. Because every folder is
        // checked before any is moved, jeu stays in place and the target is never created.
        Assert.Contains(Emplacement.Textures(de), refus.Message);
        Assert.True(File.Exists(Path.Combine(Emplacement.Jeu(de), "sous", "a.bin")));
        Assert.False(Directory.Exists(vers));
    }
}
