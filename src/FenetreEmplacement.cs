/*
 * A fixed-size dialog for choosing the game's root folder. Typing in the text box refreshes a
 * free-space line and a low-space warning. Browse writes its pick into that text box, and Accept
 * proves the folder is writable before setting Choix and returning OK. The constructor attaches
 * the handlers before assigning the initial path, so that assignment fires TextChanged and fills
 * the free-space line at once.
 */
namespace RedLineOps.Launcher;

/// <summary>
/// Choix du dossier racine du jeu, au premier lancement ou MAJ enfoncée. Si le résultat est OK,
/// Choix est le dossier retenu ; fermer la fenêtre annule.
/// </summary>
internal sealed class FenetreEmplacement : Form
{
    /// <summary>
    /// Bytes in one gigabyte, used only for display: 53687091200 free bytes divided by Go gives 50,
    /// shown as "50 Go".
    /// </summary>
    private const double Go = 1024.0 * 1024 * 1024;
    /// <summary>
    /// 80 × 2^30 bytes; the warning shows only when the drive has less free space than this.
    /// </summary>
    private const long Conseille = 80L * 1024 * 1024 * 1024;
    private readonly TextBox dossier = new() { Width = 380 };
    private readonly Label libre = new() { AutoSize = true };
    private readonly Label attention = new() { AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.DarkRed };

    public string? Choix { get; private set; }

    public FenetreEmplacement(string actuelle, bool connu)
    {
        // A known root means this is a move, so the title and the button label (below) say so;
        // otherwise it is a first install.
        Text = connu ? Langue.Translate("Changer l emplacement du jeu") : "ONE OPS";
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var titre = new Label { Text = Langue.Translate("Ou installer ONE OPS ?"), AutoSize = true, Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) };
        var note = new Label { Text = Langue.Translate("Prevois environ 80 Go : le jeu (38 Go) et son cache de textures, qui se remplit en jouant."), AutoSize = true, MaximumSize = new Size(480, 0) };
        var parcourir = new Button { Text = Langue.Translate("Parcourir..."), AutoSize = true };
        var accepter = new Button { Text = Langue.Translate(connu ? "Deplacer ici" : "Installer ici"), AutoSize = true };
        var ligne = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        ligne.Controls.AddRange(new Control[] { dossier, parcourir });
        var colonne = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        colonne.Controls.AddRange(new Control[] { titre, note, ligne, libre, attention, accepter });
        Controls.Add(colonne);
        // Enter in the text box triggers the same check as clicking the button.
        AcceptButton = accepter;

        dossier.TextChanged += (_, _) => MontrerPlace();
        parcourir.Click += (_, _) => Parcourir();
        accepter.Click += (_, _) => Accepter();
        dossier.Text = actuelle;
    }

    private void MontrerPlace()
    {
        // When the space is unknown, both labels end up empty or hidden: place < Conseille with a
        // null place is false, so the warning is hidden even though its text is still set.
        var place = PlaceLibre(dossier.Text);
        var taille = place is null ? "" : Langue.Translate("{0:0.#} Go", place.Value / Go);
        libre.Text = place is null ? "" : taille + " " + Langue.Translate("libres");
        attention.Text = Langue.Translate("Attention : {0} libres seulement sur ce disque (environ 80 Go conseilles).", taille);
        attention.Visible = place < Conseille;
    }

    /// <summary>Place libre du disque qui porte ce dossier (le point de montage le plus long qui le contient), null si elle est inconnue.</summary>
    private static long? PlaceLibre(string chemin)
    {
        try
        {
            // The separator is added to both sides so that a drive "/mnt/a" does not match
            // "/mnt/ab". A root "/" trims to "" and becomes "/" again. For "/home/x" with drives
            // "/" and "/home", both match and the longest name, "/home", wins.
            var complet = Path.GetFullPath(chemin) + Path.DirectorySeparatorChar;
            var disque = DriveInfo.GetDrives()
                .Where(d => complet.StartsWith(d.Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault();
            return disque?.AvailableFreeSpace;
        }
        catch (Exception)
        {
            // An empty or invalid path (GetFullPath throws) or a drive that cannot be read gives
            // null, which the display treats as unknown.
            return null;
        }
    }

    private void Parcourir()
    {
        // The browser opens on whatever is typed, so the user can refine it.
        using var choix = new FolderBrowserDialog { Description = Langue.Translate("Dossier d installation de ONE OPS"), SelectedPath = dossier.Text };
        if (choix.ShowDialog(this) == DialogResult.OK)
        {
            dossier.Text = choix.SelectedPath;
        }
    }

    /// <summary>Le dossier n'est retenu que si l'on peut y créer, écrire et supprimer un fichier.</summary>
    private void Accepter()
    {
        string choix;
        try
        {
            // The text is trimmed and made absolute first, so Choix is always a full path even if
            // a relative one was typed.
            choix = Path.GetFullPath(dossier.Text.Trim());
            Directory.CreateDirectory(choix);
            var essai = Path.Combine(choix, ".essai-ecriture");
            // Creating and deleting a scratch file is the real test; a folder that exists but is
            // read-only fails here.
            File.WriteAllText(essai, "");
            File.Delete(essai);
        }
        catch (Exception)
        {
            // The message quotes the text as typed, not the resolved path. The dialog stays open
            // and Choix keeps its previous value.
            MessageBox.Show(this, Langue.Translate("Impossible d ecrire dans {0}. Choisis un autre disque ou dossier.", dossier.Text), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Choix = choix;
        // On a form shown with ShowDialog, setting DialogResult closes it and returns OK to the
        // caller, who then reads Choix.
        DialogResult = DialogResult.OK;
    }
}
