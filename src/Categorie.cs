namespace SuppressionFacile;

/// <summary>Le groupe de choses qu'on peut nettoyer. Toutes les tailles sont en octets.</summary>
public sealed class Categorie
{
    public required string Nom { get; init; }
    public required string Description { get; init; }
    public bool Admin { get; init; }
    public bool ParDefaut { get; init; } = true;

    /// <summary>Les dossiers à parcourir, sous-dossiers compris.</summary>
    public List<string> Dossiers { get; init; } = new();
    public string Motif { get; init; } = "*";

    // 0 pour « pas de condition d'âge ».
    public double AgeMinimumHeures { get; init; }

    /// <summary>Pour les catégories qui savent connaître leur taille sans parcourir les fichiers, comme la corbeille.</summary>
    public Func<long>? TailleSpeciale { get; init; }
    /// <summary>La version rapide quand il faut tout supprimer à coup sûr, par exemple vider la corbeille d'un coup.</summary>
    public Func<long>? NettoyageSpecial { get; init; }

    public bool Choisie { get; set; }
    public long? Taille { get; set; }

    /// <summary>Les fichiers des dossiers qui correspondent au motif et sont assez vieux. Sert à la fois pour mesurer et pour nettoyer.</summary>
    private IEnumerable<FileInfo> Fichiers()
    {
        // The age limit is computed once per enumeration. With AgeMinimumHeures at 24, only files
        // last written more than a day ago are returned.
        DateTime limite = DateTime.Now.AddHours(-AgeMinimumHeures);
        foreach (string d in Dossiers.Where(Directory.Exists))
        {
            IEnumerable<FileInfo>? fichiers;
            try { fichiers = new DirectoryInfo(d).EnumerateFiles(Motif, Options); }
            catch { continue; }
            foreach (FileInfo f in fichiers)
            {
                bool assez_vieux;
                // LastWriteTime can throw if the file vanished during enumeration. The file is
                // then skipped.
                try { assez_vieux = AgeMinimumHeures <= 0 || f.LastWriteTime < limite; }
                catch { continue; }
                if (assez_vieux) yield return f;
            }
        }
    }

    public long Mesurer()
    {
        // A special size replaces the folder scan entirely; Dossiers is not read.
        if (TailleSpeciale != null) return TailleSpeciale();
        long taille = 0;
        foreach (FileInfo fichier in Fichiers())
        {
            try { taille += fichier.Length; }
            catch { /* le fichier a pu disparaître entre-temps */ }
        }
        return taille;
    }

    public long Nettoyer(CancellationToken ct)
    {
        if (NettoyageSpecial != null) return NettoyageSpecial();
        long libere = 0;
        // The file list is copied first so that deleting files does not disturb the enumeration.
        // Cancellation is checked before each file.
        foreach (FileInfo fichier in Fichiers().ToList())
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The length is read before deleting, because afterwards it can no longer be read.
                // It is added only if Delete succeeds.
                long taille = fichier.Length;
                // A read-only file would make Delete fail, so its attributes are reset to Normal
                // first.
                if (fichier.Attributes != FileAttributes.Normal)
                    fichier.Attributes = FileAttributes.Normal;
                fichier.Delete();
                libere += taille;
            }
            catch { /* déjà supprimé, verrouillé par un programme, pas le droit : on passe au suivant */ }
        }
        // On ne supprime que les sous-dossiers restés vides, les plus profonds d'abord.
        if (Motif == "*")
            foreach (string d in Dossiers.Where(Directory.Exists))
            {
                try
                {
                    // Longest paths come first, so a child such as a\b\c is removed before a\b.
                    // That lets a\b become empty and be removed in the same pass.
                    foreach (string r in Directory.EnumerateDirectories(d, "*", Options).OrderByDescending(x => x.Length))
                    {
                        try { if (!Directory.EnumerateFileSystemEntries(r).Any()) Directory.Delete(r); }
                        catch { }
                    }
                }
                catch { }
            }
        return libere;
    }

    /// <summary>
    /// Reparse points are skipped so that junctions and links are never followed out of the listed
    /// folders.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
}
