/*
 * Picks the launcher's language once, then maps French source strings to English or Spanish. Code
 * is fixed at type initialization by Detecter: a valid langue= line in the AppData settings file
 * wins, otherwise the Windows UI culture decides. Translate looks the French text up in Textes and
 * returns it unchanged when the language is French or the key is absent. The formatting overload
 * translates first and fills placeholders afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RedLineOps.Launcher;

/// <summary>
/// Langue du lanceur : la clé de préférence langue=fr/en/es dans
/// %AppData%\RedLineOps\reglages.txt fait foi, sinon la langue de Windows.
/// Le français sert de clé ; une chaîne absente des
/// tables d'anglais / d'espagnol reste en français.
/// </summary>
internal static class Langue
{
    /// <summary>
    /// Static initializers run in textual order, so Code is set while Textes is still null;
    /// Detecter must therefore never call Translate.
    /// </summary>
    public static readonly string Code = Detecter();

    private static string Detecter()
    {
        // Any failure reading the file, such as access denied or a locked file, is swallowed and
        // falls through to the culture-based choice.
        try
        {
            string fichier = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RedLineOps",
                "reglages.txt");
            if (File.Exists(fichier))
            {
                // Lines are scanned in order and the first one with an accepted value returns, so
                // a later langue line is ignored.
                foreach (string ligne in File.ReadAllLines(fichier))
                {
                    int egal = ligne.IndexOf('=');
                    // egal <= 0 skips lines without '=' and lines starting with it. The key is
                    // trimmed and compared case-sensitively, so " langue = en" matches but
                    // "Langue=en" does not.
                    if (egal <= 0 || ligne[..egal].Trim() != "langue") continue;
                    string choix = ligne[(egal + 1)..].Trim();
                    // An unsupported value such as "de" does not stop the scan; a later valid
                    // langue line can still be chosen.
                    if (choix is "fr" or "en" or "es")
                        return choix;
                }
            }
        }
        catch (Exception) { }

        // Only the language part of the culture counts: "fr-CA" gives "fr", "es-MX" gives "es",
        // and any other language, such as "de-DE", gives "en".
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "fr" => "fr",
            "es" => "es",
            _ => "en",
        };
    }

    /// <summary>
    /// French skips the lookup entirely. For en or es, a key not in the table yields the French
    /// text, so untranslated strings still display.
    /// </summary>
    public static string Translate(string fr)
        => Code == "fr" || !Textes.TryGetValue(fr, out (string en, string es) traduction)
            ? fr
            : Code == "es" ? traduction.es : traduction.en;

    /// <summary>
    /// Translations must keep the same placeholders as their key. Formatting uses the current
    /// culture, so {2:0.#} with 12.34 shows "12.3" under en-US but "12,3" under fr-FR.
    /// </summary>
    public static string Translate(string fr, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Translate(fr), args);

    /// <summary>
    /// Keys must match the callers' French text exactly, including the unaccented spellings. With
    /// indexer initializers, a repeated key silently keeps the last entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string en, string es)> Textes = new()
    {
        ["Demarrage..."] = ("Starting...", "Iniciando..."),
        ["ONE OPS - Achat de credits"] = ("ONE OPS - Buy credits", "ONE OPS - Compra de créditos"),
        ["Installation..."] = ("Installing...", "Instalando..."),
        ["Le jeu est introuvable apres la mise a jour."] = ("The game can't be found after the update.", "No se encuentra el juego tras la actualización."),
        ["Le jeu est deja ouvert."] = ("The game is already running.", "El juego ya está abierto."),
        ["Ferme-le (ou termine « RedLineOps.Client » dans le Gestionnaire des taches), puis relance : la mise a jour pourra s installer."] = ("Close it (or end \"RedLineOps.Client\" in Task Manager), then restart: the update can then install.", "Ciérralo (o finaliza \"RedLineOps.Client\" en el Administrador de tareas) y vuelve a abrir: la actualización podrá instalarse."),
        ["Verification des mises a jour..."] = ("Checking for updates...", "Buscando actualizaciones..."),
        ["Version {0} a jour."] = ("Version {0} up to date.", "Versión {0} actualizada."),
        ["Mise a jour {0} : {1} fichier(s), {2:0.#} Mo"] = ("Update {0}: {1} file(s), {2:0.#} MB", "Actualización {0}: {1} archivo(s), {2:0.#} MB"),
        ["Mise a jour terminee."] = ("Update complete.", "Actualización terminada."),
        ["Hors ligne : lancement de la version installee."] = ("Offline: launching the installed version.", "Sin conexión: se inicia la versión instalada."),
        ["Mise a jour impossible ({0}) : lancement de la version installee."] = ("Update failed ({0}): launching the installed version.", "No se pudo actualizar ({0}): se inicia la versión instalada."),
        ["Impossible de telecharger le jeu.\n\n{0}\n\nVerifie ta connexion et relance."] = ("Unable to download the game.\n\n{0}\n\nCheck your connection and restart.", "No se pudo descargar el juego.\n\n{0}\n\nComprueba tu conexión y vuelve a abrir."),
        ["Mise a jour du lanceur..."] = ("Updating the launcher...", "Actualizando el lanzador..."),
        ["Changer l emplacement du jeu"] = ("Change the game location", "Cambiar la ubicación del juego"),
        ["Ou installer ONE OPS ?"] = ("Where should ONE OPS be installed?", "¿Dónde instalar ONE OPS?"),
        ["Prevois environ 80 Go : le jeu (38 Go) et son cache de textures, qui se remplit en jouant."] = ("Plan for about 80 GB: the game (38 GB) and its texture cache, which fills up as you play.", "Prevé unos 80 GB: el juego (38 GB) y su caché de texturas, que se llena al jugar."),
        ["Parcourir..."] = ("Browse...", "Examinar..."),
        ["Deplacer ici"] = ("Move here", "Mover aquí"),
        ["Installer ici"] = ("Install here", "Instalar aquí"),
        ["libres"] = ("free", "libres"),
        ["{0:0.#} Go"] = ("{0:0.#} GB", "{0:0.#} GB"),
        ["Dossier d installation de ONE OPS"] = ("ONE OPS install folder", "Carpeta de instalación de ONE OPS"),
        ["Impossible d ecrire dans {0}. Choisis un autre disque ou dossier."] = ("Can't write to {0}. Pick another drive or folder.", "No se puede escribir en {0}. Elige otro disco o carpeta."),
        ["Attention : {0} libres seulement sur ce disque (environ 80 Go conseilles)."] = ("Warning: only {0} free on this drive (about 80 GB recommended).", "Atención: solo {0} libres en este disco (se recomiendan unos 80 GB)."),
        ["Deplacement du jeu..."] = ("Moving the game...", "Moviendo el juego..."),
        ["Deplacement impossible : {0}"] = ("Unable to move the game: {0}", "No se pudo mover el juego: {0}"),
        ["Le dossier {0} n est pas vide."] = ("The folder {0} is not empty.", "La carpeta {0} no está vacía."),
        ["Le dossier {0} contient des liens : deplacement impossible."] = ("The folder {0} contains links: can't move it.", "La carpeta {0} contiene enlaces: no se puede mover."),
        ["Fichier corrompu au telechargement : {0}"] = ("File corrupted during download: {0}", "Archivo dañado durante la descarga: {0}"),
    };
}
