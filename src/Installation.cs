using System;
using System.Diagnostics;
using System.IO;

namespace RedLineOps.Launcher;

/// <summary>
/// Installe le lanceur dans %LocalAppData%\RedLineOps
/// et crée un raccourci sur le bureau.
/// </summary>
internal static class Installation
{
    public static string Dossier => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RedLineOps");

    /// <summary>
    /// Si le lanceur ne tourne pas depuis son dossier d'installation,
    /// il s'y copie puis se relance. S'il tourne déjà depuis
    /// %LocalAppData%\RedLineOps, on n'y touche pas.
    /// </summary>
    public static bool DeplacerSiNecessaire()
    {
        string? courant = Environment.ProcessPath;
        // Without a process path there is nothing to copy, so the launcher keeps running from
        // where it is.
        if (courant == null) return false;

        string cible = Path.Combine(Dossier, "RedLineOps.exe");
        // Only the full path of the running file is normalised; the target is already absolute
        // because it is built from the LocalApplicationData folder. The comparison ignores case
        // because Windows paths do.
        if (string.Equals(Path.GetFullPath(courant), cible,
                StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            Directory.CreateDirectory(Dossier);
            var source = new FileInfo(courant);
            var deja = new FileInfo(cible);
            // The copy is skipped when size and last write time (UTC) both match, so a launcher
            // already installed is not rewritten at every start.
            if (!deja.Exists || deja.Length != source.Length
                || deja.LastWriteTimeUtc != source.LastWriteTimeUtc)
                File.Copy(courant, cible, overwrite: true);

            // Returning true tells the caller a copy is now starting from the install folder. Any
            // failure (copy refused, file locked, start refused) returns false, so the caller
            // keeps running from the current location.
            Process.Start(new ProcessStartInfo(cible) { UseShellExecute = false });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void CreerRaccourciBureau()
    {
        // Silencieux : un raccourci manqué ne doit jamais bloquer le jeu.
        try
        {
            string bureau = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnk = Path.Combine(bureau, "ONE OPS.lnk");

            // Depuis le rebranding, le raccourci libre est « ONE OPS ».
            // Les PC ayant déjà l'ancien raccourci « RED LINE OPS » vers ce
            // lanceur le retirent ici à chaque démarrage du lanceur, au
            // lieu d'en avoir deux à la suite sur le même bureau. On ne
            // supprime l'ancien que s'il pointe vers ce lanceur.
            string ancienLnk = Path.Combine(bureau, "RED LINE OPS.lnk");

            string? monExe = Environment.ProcessPath;
            if (monExe == null) return;

            // The shell object is reached by ProgID through COM late binding. If it is absent, no
            // shortcut is made and no error is raised.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell is null) return;

            // The Directory.Exists check keeps a folder that happens to carry the .lnk name from
            // being opened or deleted as a shortcut.
            if (File.Exists(ancienLnk) && !Directory.Exists(ancienLnk))
            {
                try
                {
                    dynamic vieux = shell.CreateShortcut(ancienLnk);
                    string cible = vieux.TargetPath;
                    // The old shortcut is removed only when its target resolves to this same
                    // executable. A shortcut with an empty or malformed target throws here and is
                    // left in place.
                    if (string.Equals(Path.GetFullPath(cible), Path.GetFullPath(monExe),
                            StringComparison.OrdinalIgnoreCase))
                        File.Delete(ancienLnk);
                }
                catch (Exception) { } // raccourci illisible : on le laisse
            }

            // An existing shortcut is never overwritten, so one the user has edited keeps its
            // settings.
            if (File.Exists(lnk)) return;

            dynamic nouveau = shell.CreateShortcut(lnk);
            nouveau.TargetPath = monExe;
            // The working directory is the executable's folder, so a start from the desktop
            // behaves like a start from the install folder.
            nouveau.WorkingDirectory = Path.GetDirectoryName(monExe);
            nouveau.IconLocation = monExe;
            nouveau.Description = "ONE OPS";
            nouveau.Save();
        }
        catch (Exception) { }
    }
}
