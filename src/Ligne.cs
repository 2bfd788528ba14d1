/*
 * Lays out a card by hand in OnLayout. The bold title sits at the top left, with coloured tag
 * labels in a row after it. The wrapped description goes underneath, and the caller's control is
 * centred vertically at the right. The card's height is recomputed on every layout from the
 * description and the right-hand control. Changing Description forces this layout again.
 */
namespace SuppressionFacile;

/// <summary>Une carte : un titre avec ses étiquettes de couleur, sa description en dessous, et un contrôle à droite.</summary>
public class Ligne : Panel
{
    private readonly Label titre;
    private readonly Paragraphe description;
    private readonly Control droite;
    private readonly List<Label> etiquettes = new();

    public Ligne(string titre, string description, Control droite, (string Texte, Color Couleur)[]? etiquettes = null)
    {
        BackColor = Theme.Carte;
        Margin = new Padding(0, 0, 0, Theme.S(8));
        this.titre = new Label { Text = titre, AutoSize = true, Font = Theme.Police(10.5f, FontStyle.Bold), ForeColor = Theme.Texte };
        this.description = new Paragraphe(description, Theme.TexteDoux, 9) { Margin = Padding.Empty };
        this.droite = droite;
        Controls.Add(this.titre);
        Controls.Add(this.description);
        Controls.Add(droite);
        // A null tag array is treated as empty, so the card then has only the title, description
        // and right-hand control.
        foreach (var (texte, couleur) in etiquettes ?? [])
        {
            var etiquette = new Label { Text = texte, AutoSize = true, ForeColor = couleur, Font = Theme.Police(7.5f, FontStyle.Bold) };
            this.etiquettes.Add(etiquette);
            Controls.Add(etiquette);
        }
    }

    /// <summary>Le texte sous le titre; la carte grandit ou rapetisse avec lui.</summary>
    public string Description
    {
        get => description.Text;
        set { description.Text = value; PerformLayout(); }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int marge = Theme.S(14);
        titre.Location = new Point(marge, marge);
        int x = titre.Right + Theme.S(8);
        foreach (var etiquette in etiquettes)
        {
            // Each tag is centred vertically on the title's line, then x moves past it plus a
            // small gap.
            etiquette.Location = new Point(x, titre.Top + (titre.Height - etiquette.Height) / 2);
            x = etiquette.Right + Theme.S(6);
        }
        // La description prend la largeur que le contrôle de droite laisse.
        int gauche = Width - marge - droite.Width;
        // The description width has a floor of Theme.S(120), so it never collapses even when the
        // right-hand control is very wide.
        description.SetBounds(marge, titre.Bottom + Theme.S(4), Math.Max(Theme.S(120), gauche - 2 * marge), 0);
        // The card is as tall as the larger of the description's bottom plus the margin, or the
        // right-hand control plus a margin above and below.
        int hauteur = Math.Max(description.Bottom + marge, droite.Height + 2 * marge);
        // Setting Height triggers layout again, so it is only set when it changes. This stops the
        // relayout once the size is stable.
        if (Height != hauteur) Height = hauteur;
        droite.Location = new Point(gauche, (hauteur - droite.Height) / 2);
    }
}
