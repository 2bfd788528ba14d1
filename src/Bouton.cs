/*
 * Builds a flat, auto-sized button from the shared Theme colours and font. The principal flag
 * picks an accent fill, bold text and no border; otherwise the button gets the card-hover fill,
 * regular text and a one-pixel border.
 */
namespace SuppressionFacile;

/// <summary>Un bouton plat; le principal, en couleur d'accent, est l'action de la page.</summary>
public class Bouton : Button
{
    public Bouton(string texte, bool principal)
    {
        Text = texte;
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        BackColor = principal ? Theme.Accent : Theme.CarteSurvol;
        ForeColor = Theme.Texte;
        Font = Theme.Police(9.5f, principal ? FontStyle.Bold : FontStyle.Regular);
        Cursor = Cursors.Hand;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(Theme.S(12), Theme.S(6), Theme.S(12), Theme.S(6));
        Margin = new Padding(0, 0, Theme.S(8), Theme.S(8));
        FlatAppearance.BorderSize = principal ? 0 : 1;
        FlatAppearance.BorderColor = Theme.Bordure;
        // The principal button hovers to its accent lightened by 0.2. The other hovers to the
        // border colour, so its border blends into the fill.
        FlatAppearance.MouseOverBackColor = principal ? ControlPaint.Light(Theme.Accent, 0.2f) : Theme.Bordure;
    }
}
