using System.Security.Cryptography;

namespace SuppressionFacile;

/// <summary>Efface pour de bon : le contenu est écrasé avant que le fichier soit supprimé, pour qu'aucun programme de récupération ne le retrouve.</summary>
static class Broyeur
{
    private const int Bloc = 1 << 20;
    private const int ERROR_HANDLE_DISK_FULL = 39, ERROR_DISK_FULL = 112;

    /// <summary>La taille d'un fichier, ou le total des fichiers d'un dossier.</summary>
    public static long Taille(string chemin)
    {
        if (!Directory.Exists(chemin)) return File.Exists(chemin) ? new FileInfo(chemin).Length : 0;
        long total = 0;
        foreach (var fichier in new DirectoryInfo(chemin).EnumerateFiles("*", Options))
        {
            try { total += fichier.Length; }
            catch { /* disparu entre-temps */ }
        }
        return total;
    }

    /// <summary>Écrase "passes" fois chaque fichier, puis le vide, lui donne un nom au hasard et le supprime; pour un dossier, tous ses fichiers, puis ses dossiers, les plus profonds d'abord. Chaque bloc écrit est compté par "progression".</summary>
    public static void Broyer(string chemin, int passes, Action<long> progression, CancellationToken ct)
    {
        if (!Directory.Exists(chemin))
        {
            BroyerFichier(chemin, passes, progression, ct);
            return;
        }
        foreach (string fichier in Directory.EnumerateFiles(chemin, "*", Options).ToList())
            BroyerFichier(fichier, passes, progression, ct);
        foreach (string dossier in Directory.EnumerateDirectories(chemin, "*", Options).OrderByDescending(d => d.Length).ToList())
            Directory.Delete(dossier);
        Directory.Delete(chemin);
    }

    private static void BroyerFichier(string chemin, int passes, Action<long> progression, CancellationToken ct)
    {
        File.SetAttributes(chemin, FileAttributes.Normal);
        var tampon = new byte[Bloc];
        using (var hasard = RandomNumberGenerator.Create())
        using (var flux = new FileStream(chemin, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            long taille = flux.Length;
            for (int passe = 0; passe < passes; passe++)
            {
                flux.Position = 0;
                for (long fait = 0; fait < taille;)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = (int)Math.Min(Bloc, taille - fait);
                    hasard.GetBytes(tampon);
                    flux.Write(tampon, 0, n);
                    fait += n;
                    progression(n);
                }
                // Chaque passage va jusqu'au disque, pas seulement dans le cache de Windows.
                flux.Flush(true);
            }
            flux.SetLength(0);
        }
        // Le nom aussi peut trahir le contenu : il est remplacé avant la suppression.
        string anonyme = Path.Combine(Path.GetDirectoryName(chemin)!, Path.GetRandomFileName());
        File.Move(chemin, anonyme);
        File.Delete(anonyme);
    }

    /// <summary>Remplit le disque dont "racine" est la racine avec un fichier de remplissage, jusqu'à ce qu'il soit plein, puis le supprime : les restes des fichiers supprimés sont écrasés. Retourne le nombre d'octets écrits; "progression" reçoit le pourcentage de la place libre du départ.</summary>
    public static long EffacerEspaceLibre(string racine, Action<int> progression, CancellationToken ct)
    {
        long libre = Math.Max(1, new DriveInfo(racine).AvailableFreeSpace);
        string remplissage = Path.Combine(racine, "SuppressionFacile-" + Path.GetRandomFileName() + ".tmp");
        var tampon = new byte[Bloc];
        using (var hasard = RandomNumberGenerator.Create()) hasard.GetBytes(tampon);
        long ecrit = 0;
        int pourcent = -1, taille = Bloc;
        try
        {
            // Sans tampon (taille 1) : un bloc refusé faute de place n'est pas réécrit à la fermeture.
            using var flux = new FileStream(remplissage, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                try { flux.Write(tampon, 0, taille); }
                // Plein : on continue avec des blocs de plus en plus petits, pour écraser jusqu'aux derniers Ko.
                catch (IOException e) when ((e.HResult & 0xFFFF) is ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL)
                {
                    if ((taille /= 2) < 4096) break;
                    continue;
                }
                ecrit += taille;
                int p = (int)Math.Min(100, ecrit * 100 / libre);
                if (p != pourcent) progression(pourcent = p);
            }
            flux.Flush(true);
            return ecrit;
        }
        finally { File.Delete(remplissage); }
    }

    /// <summary>Tout le contenu, fichiers cachés et système compris, sans suivre les liens.</summary>
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
}
