namespace SuppressionFacile;

/// <summary>Un texte qui revient à la ligne à la largeur de la page; sa hauteur suit son texte.</summary>
public class Paragraphe : Label
{
    public Paragraphe(string texte, Color? couleur = null, float taille = 9.5f)
    {
        AutoSize = false;
        Font = Theme.Police(taille);
        ForeColor = couleur ?? Theme.Texte;
        Margin = new Padding(0, 0, 0, Theme.S(10));
        Text = texte;
    }

    /// <summary>La hauteur du texte à cette largeur; un texte vide garde la hauteur d'une ligne.</summary>
    private int Hauteur(int largeur)
        => TextRenderer.MeasureText(Text.Length > 0 ? Text : " ", Font, new Size(Math.Max(1, largeur), int.MaxValue),
            TextFormatFlags.WordBreak).Height + Theme.S(4);

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        => base.SetBoundsCore(x, y, width, Hauteur(width), specified | BoundsSpecified.Height);

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Height = Hauteur(Width);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Height = Hauteur(Width);
    }
}
