namespace RedLineOps.Launcher;

/// <summary>
/// Fenêtre du lanceur : une ligne d'état, une barre de progression et le fichier en cours.
/// Dire et Avancement sont appelés depuis la tâche de fond : chacun passe au fil de l'interface.
/// </summary>
internal sealed class FenetreLanceur : Form
{
    private readonly Label etat = new() { Dock = DockStyle.Top, Height = 28, Text = Langue.Translate("Demarrage...") };
    private readonly ProgressBar barre = new() { Dock = DockStyle.Top, Height = 22, Maximum = 1000 };
    private readonly Label fichier = new() { Dock = DockStyle.Top, Height = 24, AutoEllipsis = true };

    public FenetreLanceur()
    {
        Text = "ONE OPS";
        ClientSize = new Size(480, 98);
        Padding = new Padding(12);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Dock = Top empile dans l'ordre inverse de l'ajout.
        Controls.Add(fichier);
        Controls.Add(barre);
        Controls.Add(etat);
    }

    public void Dire(string texte) => SurInterface(() => etat.Text = texte);

    /// <summary>part : de 0 à 1 ; nom : le fichier en cours.</summary>
    public void Avancement(float part, string nom) => SurInterface(() =>
    {
        barre.Value = (int)(part * barre.Maximum);
        fichier.Text = nom;
    });

    /// <summary>Exécute travail sur le fil de l'interface et en rend le résultat.</summary>
    public T Invoke<T>(Func<T> travail) => (T)Invoke((Delegate)travail);

    private void SurInterface(Action action)
    {
        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }
}
