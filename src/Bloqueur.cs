namespace SuppressionFacile;

/// <summary>Un programme ou un service qui tient un fichier ouvert.</summary>
public sealed record Bloqueur(int Pid, string Nom, string Service, int Type)
{
    public bool Critique => Type == 1000;
    public bool Explorateur => Type == 4;

    /// <summary>
    /// With an empty Service only the name is shown.
    /// </summary>
    public override string ToString() => Service.Length > 0 ? Nom + " (service " + Service + ")" : Nom;
}
