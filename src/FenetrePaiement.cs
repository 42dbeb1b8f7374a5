namespace RedLineOps.Launcher;

/// <summary>Mode « --paiement URL » : le navigateur intégré sur la page d'achat de crédits.</summary>
internal sealed class FenetrePaiement : Form
{
    public FenetrePaiement(string url)
    {
        Text = Langue.Translate("ONE OPS - Achat de credits");
        ClientSize = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterScreen;
        var navigateur = new WebBrowser { Dock = DockStyle.Fill };
        Controls.Add(navigateur);
        navigateur.Navigate(url);
    }
}
