namespace SuppressionFacile.Tests;

/// <summary>Un dossier jetable à côté des tests, supprimé à la fin. La corbeille et la liste des suppressions au démarrage
/// de la bibliothèque qui remplace Windows (stubs/win32.c) sont mises dans un dossier d'essai elles aussi.</summary>
public sealed class DossierEssai : IDisposable
{
    public static readonly string Donnees = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "essais", "donnees");

    static DossierEssai()
    {
        Directory.CreateDirectory(Donnees);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Donnees);
    }

    public string Chemin { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "essais", Guid.NewGuid().ToString("N"));

    public DossierEssai() => Directory.CreateDirectory(Chemin);

    /// <summary>Crée un fichier (et ses dossiers) avec ce contenu, et retourne son chemin complet.</summary>
    public string Fichier(string nom, byte[] contenu)
    {
        string chemin = Path.Combine(Chemin, nom);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllBytes(chemin, contenu);
        return chemin;
    }

    public void Dispose()
    {
        if (Directory.Exists(Chemin)) Directory.Delete(Chemin, true);
    }
}
