/*
 * Paints a flat progress bar: a card-coloured background with a green band whose width is
 * proportional to Valeur.
 */
namespace SuppressionFacile;

/// <summary>Une barre de progression, de 0 à 100.</summary>
public class Jauge : Control
{
    private int valeur;

    public Jauge()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = Theme.S(10);
    }

    public int Valeur
    {
        get => valeur;
        // Out-of-range values are clamped, so 150 becomes 100 and -5 becomes 0.
        set { valeur = Math.Min(100, Math.Max(0, value)); Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var fond = new SolidBrush(Theme.Carte);
        e.Graphics.FillRectangle(fond, 0, 0, Width, Height);
        using var rempli = new SolidBrush(Theme.Vert);
        // Multiplying before dividing keeps integer precision: with a Width of 200 and a value of
        // 37, 7400 / 100 gives 74 pixels.
        e.Graphics.FillRectangle(rempli, 0, 0, Width * valeur / 100, Height);
    }
}
