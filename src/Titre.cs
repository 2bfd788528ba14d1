namespace SuppressionFacile;

/// <summary>Un titre en gras; "espace" laisse de la place au-dessus, pour les sous-titres.</summary>
public class Titre : Label
{
    public Titre(string texte, float taille, int espace = 0)
    {
        Text = texte;
        Font = Theme.Police(taille, FontStyle.Bold);
        ForeColor = Theme.Texte;
        AutoSize = false;
        Height = TextRenderer.MeasureText(texte, Font).Height;
        Margin = new Padding(0, Theme.S(espace), 0, Theme.S(8));
    }
}
