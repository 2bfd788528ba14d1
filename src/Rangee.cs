namespace SuppressionFacile;

/// <summary>Une rangée de boutons, côte à côte.</summary>
public class Rangee : FlowLayoutPanel
{
    public Rangee(params Control[] controles)
    {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, Theme.S(2), 0, Theme.S(12));
        Controls.AddRange(controles);
    }
}
