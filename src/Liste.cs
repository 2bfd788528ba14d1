namespace SuppressionFacile;

/// <summary>Une page : ses éléments empilés de haut en bas, à la largeur de la page, avec une barre de défilement verticale.</summary>
public class Liste : FlowLayoutPanel
{
    public Liste()
    {
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        BackColor = Theme.Fond;
        Padding = new Padding(Theme.S(32), Theme.S(24), Theme.S(32), Theme.S(24));
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        Ajuster();
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        Ajuster();
    }

    /// <summary>Remet chaque élément à la largeur de la page et les empile de nouveau, par exemple quand un élément a changé de hauteur.</summary>
    public void Ajuster()
    {
        SuspendLayout();
        // La place de la barre de défilement est toujours laissée : la largeur ne change pas quand elle apparaît.
        int largeur = ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
        // Les éléments qui se dimensionnent seuls (les rangées de boutons) gardent leur largeur.
        foreach (Control c in Controls)
            if (!c.AutoSize) c.Width = Math.Max(0, largeur - c.Margin.Horizontal);
        ResumeLayout(true);
    }
}
