/*
 * Draws an on/off switch as a pill-shaped track with a round knob. The track is green when active
 * and border-coloured otherwise, and the knob sits at the right when active. A click only raises
 * Bascule. The listener must set Actif, and that setter invalidates the control so the new state
 * is painted.
 */
using System.Drawing.Drawing2D;

namespace SuppressionFacile;

/// <summary>Un interrupteur marche/arrêt dessiné à la main. Un clic lève Bascule; c'est à qui l'écoute de changer Actif.</summary>
public class Interrupteur : Control
{
    private bool actif;

    public event EventHandler? Bascule;

    public Interrupteur()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(Theme.S(46), Theme.S(24));
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
    }

    public bool Actif
    {
        get => actif;
        set { actif = value; Invalidate(); }
    }

    /// <summary>
    /// The state is not flipped here: without a listener setting Actif, clicking changes nothing on
    /// screen.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Bascule?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One less than Height, so the arcs and the knob fit inside the last pixel row and column.
        int h = Height - 1;
        using (var piste = new GraphicsPath())
        {
            // Two half-circle arcs of diameter h, left and right, which CloseFigure joins into a
            // rounded track.
            piste.AddArc(0, 0, h, h, 90, 180);
            piste.AddArc(Width - 1 - h, 0, h, h, 270, 180);
            piste.CloseFigure();
            using var pinceau = new SolidBrush(actif ? Theme.Vert : Theme.Bordure);
            g.FillPath(pinceau, piste);
        }
        // Le bouton rond est à droite quand c'est actif.
        int marge = Theme.S(3);
        // The knob's diameter is the track height minus a margin on each side. With h = 23 and a
        // margin of 3, it is 17, drawn at x = 3 or at Width - 21.
        int d = h - 2 * marge;
        int x = actif ? Width - 1 - marge - d : marge;
        using var blanc = new SolidBrush(Theme.Texte);
        g.FillEllipse(blanc, x, marge, d, d);
    }
}
