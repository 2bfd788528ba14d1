namespace SuppressionFacile;

/// <summary>Une rangée de boutons, côte à côte; ceux qui ne tiennent pas dans la largeur de la page passent à la ligne.</summary>
public class Rangee : FlowLayoutPanel
{
    public Rangee(params Control[] controles)
    {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        Margin = new Padding(0, Theme.S(2), 0, Theme.S(4));
        Controls.AddRange(controles);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // La hauteur suit les boutons, sur une ligne ou plusieurs.
        int hauteur = Controls.Cast<Control>().Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max();
        if (Height != hauteur) Height = hauteur;
    }
}
