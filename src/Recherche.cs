using System.Security.Cryptography;

namespace SuppressionFacile;

static class Recherche
{
    /// <summary>Regroupe les fichiers d'un dossier qui ont le même contenu, du plus ancien au plus récent dans chaque lot; les lots qui gaspillent le plus de place viennent en premier. La progression passe par "etat".</summary>
    public static List<List<FileInfo>> Doublons(string dossier, Action<string> etat, CancellationToken ct)
    {
        etat("Liste des fichiers…");
        var parTaille = new Dictionary<long, List<FileInfo>>();
        int nbFichiers = 0;
        foreach (FileInfo f in new DirectoryInfo(dossier).EnumerateFiles("*", Options))
        {
            ct.ThrowIfCancellationRequested();
            long taille;
            try { taille = f.Length; }
            catch { continue; }
            if (taille < 1024) continue; // les minuscules doublons ne valent pas qu'on les montre
            if (!parTaille.TryGetValue(taille, out var liste)) parTaille[taille] = liste = [];
            liste.Add(f);
            if (++nbFichiers % 2000 == 0) etat($"{nbFichiers:N0} fichiers trouvés…");
        }
        // Only sizes shared by at least two files can hold duplicates; every other file is never
        // read.
        var candidats = parTaille.Values.Where(g => g.Count > 1).ToList();
        int aComparer = candidats.Sum(g => g.Count);
        int compare = 0;
        var resultat = new List<List<FileInfo>>();
        foreach (List<FileInfo> g in candidats)
        {
            // D'abord les 64 premiers Ko; le contenu entier n'est lu que pour les plus gros fichiers qui se ressemblent au début.
            var paquets = g.GroupBy(f => Empreinte(f, PremierBloc)).Where(p => p.Key != null && p.Count() > 1);
            foreach (IGrouping<string?, FileInfo> paquet in paquets)
            {
                ct.ThrowIfCancellationRequested();
                var ensemble = paquet.ToList();
                // When the file is at most 64 KB, the first-block hash already covers the whole
                // content, so it is not read a second time.
                foreach (List<FileInfo> copies in ensemble[0].Length <= PremierBloc ? new List<List<FileInfo>> { ensemble }
                    : ensemble.GroupBy(f => Empreinte(f, long.MaxValue))
                       .Where(p => p.Key != null && p.Count() > 1).Select(p => p.ToList()))
                    resultat.Add(copies.OrderBy(f => f.LastWriteTime).ThenBy(f => f.FullName.Length).ToList());
            }
            compare += g.Count;
            // Progress counts files in every size group, including groups that end with no
            // duplicate. Math.Max avoids dividing by zero when there are no candidates.
            etat($"Comparaison du contenu : {compare * 100 / Math.Max(1, aComparer)} %");
        }
        // Wasted space is size × (copies − 1). For example, three copies of 10 Mo waste 20 Mo.
        return resultat.OrderByDescending(g => g[0].Length * (g.Count - 1)).ToList();
    }

    /// <summary>Hasche au plus jusqu'à "maximum" octets; retourne null si le fichier n'est pas lisible (verrouillé, disparu entre-temps, etc.).</summary>
    private static string? Empreinte(FileInfo f, long maximum)
    {
        try
        {
            using var flux = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var bloc = new byte[65536];
            long reste = maximum;
            int lu;
            // The cast is safe because the value is never above 65536. "reste" stops reading after
            // "maximum" bytes even when the file is longer.
            while (reste > 0 && (lu = flux.Read(bloc, 0, (int)Math.Min(bloc.Length, reste))) > 0)
            {
                hash.AppendData(bloc, 0, lu);
                reste -= lu;
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch { return null; }
    }

    /// <summary>Les fichiers d'un dossier dont la taille est d'au moins "minimum", les plus gros en premier, 500 au plus.</summary>
    public static List<FileInfo> GrosFichiers(string dossier, long minimum, Action<string> etat, CancellationToken ct)
    {
        var liste = new List<FileInfo>();
        int vus = 0;
        foreach (FileInfo f in new DirectoryInfo(dossier).EnumerateFiles("*", Options))
        {
            ct.ThrowIfCancellationRequested();
            try { if (f.Length >= minimum) liste.Add(f); }
            catch { }
            if (++vus % 5000 == 0) etat($"{vus:N0} fichiers regardés, {liste.Count:N0} gros…");
        }
        // The whole list is sorted before only the 500 largest are kept.
        return liste.OrderByDescending(f => f.Length).Take(500).ToList();
    }

    public static string Taille(long o)
    {
        string[] u = ["octets", "Ko", "Mo", "Go", "To"];
        double v = o;
        int i = 0;
        // Stops at To, so larger sizes stay in To. For example, 1536 gives "1.5 Ko" (the decimal
        // sign follows the current culture).
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Under 1024 the exact byte count is shown.
        return i == 0 ? $"{o} octets" : $"{v:0.#} {u[i]}";
    }

    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline
    };

    /// <summary>La taille, en octets, du premier bloc comparé.</summary>
    private const long PremierBloc = 65536;
}
