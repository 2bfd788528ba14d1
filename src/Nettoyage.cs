/*
 * Builds the list of things this machine can clean: fixed system and user folders, the recycle bin
 * through its own size and emptying delegates, a replaced crash-dump entry that also counts and
 * deletes MEMORY.DMP, and a browser-cache entry added only when some browser data was found. Each
 * Categorie then measures and cleans itself; this code only supplies folders, patterns, age limits
 * and delegates. At the end, each category's Choisie flag is set from ParDefaut and, for admin
 * categories, from the process's administrator rights.
 */
namespace SuppressionFacile;

static class Nettoyage
{
    static string Env(string v) => Environment.ExpandEnvironmentVariables(v);

    /// <summary>Les choses qu'on peut nettoyer sur ce poste; celles qui demandent les droits d'administrateur ne sont cochées que si on les a.</summary>
    public static List<Categorie> Categories()
    {
        // These are resolved on every call and depend on the current user and the Windows
        // installation.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string programdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        var liste = new List<Categorie>
        {
            new()
            {
                // The recycle bin has no folders. The cleaning delegate reads the size just before
                // emptying and reports that earlier size as the amount freed.
                Nom = "Corbeille",
                Description = "Les fichiers que tu as déjà mis à la corbeille.",
                TailleSpeciale = () => Corbeille.Taille().Octets,
                NettoyageSpecial = () => { long t = Corbeille.Taille().Octets; Corbeille.Vider(); return t; }
            },
            new()
            {
                Nom = "Fichiers temporaires",
                Description = "Laissés par les programmes et les installations. Ceux de moins d'un jour sont gardés.",
                Dossiers = { Path.GetTempPath() },
                AgeMinimumHeures = 24
            },
            new()
            {
                Nom = "Fichiers temporaires de Windows",
                Description = "Le dossier Temp de Windows. Ceux de moins d'un jour sont gardés.",
                Dossiers = { Path.Combine(windows, "Temp") },
                AgeMinimumHeures = 24,
                Admin = true
            },
            new()
            {
                Nom = "Mises à jour de Windows déjà installées",
                Description = "Les fichiers téléchargés par Windows Update, qui ne servent plus une fois installés.",
                Dossiers = { Path.Combine(windows, "SoftwareDistribution", "Download") },
                AgeMinimumHeures = 72,
                Admin = true
            },
            new()
            {
                Nom = "Optimisation de la distribution",
                Description = "Morceaux de mises à jour que Windows garde pour les partager avec d'autres PC.",
                Dossiers =
                {
                    Path.Combine(windows, @"ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache"),
                    Path.Combine(windows, @"SoftwareDistribution\DeliveryOptimization")
                },
                Admin = true
            },
            new()
            {
                Nom = "Rapports d'erreurs",
                Description = "Les rapports envoyés (ou pas) à Microsoft quand un programme plante.",
                Dossiers = { Path.Combine(programdata, @"Microsoft\Windows\WER\ReportArchive"), Path.Combine(programdata, @"Microsoft\Windows\WER\ReportQueue"), Path.Combine(local, @"Microsoft\Windows\WER"), Path.Combine(local, "CrashDumps") },
                Admin = true
            },
            new()
            {
                Nom = "Fichiers de plantage de Windows",
                Description = "Les gros fichiers MEMORY.DMP et Minidump faits après un écran bleu.",
                Dossiers = { Path.Combine(windows, "Minidump"), Path.Combine(windows, "LiveKernelReports") },
                Admin = true,
                TailleSpeciale = null
            },
            new()
            {
                Nom = "Miniatures des images",
                Description = "Les petites images que l'Explorateur garde en mémoire. Elles se refont toutes seules.",
                Dossiers = { Path.Combine(local, @"Microsoft\Windows\Explorer") },
                Motif = "thumbcache_*.db",
                ParDefaut = false
            },
            new()
            {
                Nom = "Journaux de Windows",
                Description = "Les fichiers .log de Windows de plus d'une semaine.",
                Dossiers = { Path.Combine(windows, "Logs") },
                Motif = "*.log",
                AgeMinimumHeures = 24 * 7,
                Admin = true,
                ParDefaut = false
            }
        };

        // MEMORY.DMP sits directly in the Windows folder, outside Minidump and LiveKernelReports,
        // so a walk of those folders never reaches it.
        string dump = Path.Combine(windows, "MEMORY.DMP");
        // First throws if no name starts with this prefix; the entry declared above always
        // matches. The replacement keeps the same index, so the display order does not change. Its
        // delegates call Mesurer and Nettoyer on the original object, which has no special
        // delegates. Those calls therefore walk its folders instead of calling back into the
        // replacement.
        Categorie plantage = liste.First(c => c.Nom.StartsWith("Fichiers de plantage"));
        liste[liste.IndexOf(plantage)] = new Categorie
        {
            Nom = plantage.Nom, Description = plantage.Description, Admin = true, Dossiers = plantage.Dossiers,
            // MEMORY.DMP prend ses Go à lui tout seul, et n'appartient à aucun dossier que le reste parcourt : sans ça, la rubrique ne montrait, et surtout ne rendait, que les broutilles à côté.
            TailleSpeciale = () => plantage.Mesurer() + (File.Exists(dump) ? new FileInfo(dump).Length : 0),
            NettoyageSpecial = () =>
            {
                // If reading the length or deleting fails, the count goes back to 0 so a dump that
                // is still there is not reported as freed. The folder cleaning below runs either
                // way.
                long libere = 0; try { if (File.Exists(dump)) { libere = new FileInfo(dump).Length; File.Delete(dump); } } catch { libere = 0; }
                // Windows le recrée tout seul au prochain écran bleu; c'est sans danger.
                return libere + plantage.Nettoyer(CancellationToken.None);
            }
        };

        // Chrome, Edge, Brave, Opera et Vivaldi ont les mêmes dossiers partout - un sous-dossier par profil, dedans des cache, code cache, etc. Firefox a un dossier cache2 par profil.
        var chromium = new[] {
            ("Google Chrome", Path.Combine(local, @"Google\Chrome\User Data")),
            ("Microsoft Edge", Path.Combine(local, @"Microsoft\Edge\User Data")),
            ("Brave", Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data")),
            ("Opera", Path.Combine(roaming, @"Opera Software\Opera Stable")),
            ("Vivaldi", Path.Combine(local, @"Vivaldi\User Data"))
        };
        // noms feeds the description text; dossiers collects the cache folders that exist, across
        // all browsers.
        var noms = new List<string>();
        var dossiers = new List<string>();
        foreach (var (nom, donnees) in chromium)
        {
            if (!Directory.Exists(donnees)) continue;
            noms.Add(nom);
            // The data folder itself counts as a profile alongside every subfolder. That way cache
            // folders are found both at its root and inside each profile folder.
            var profils = new List<string> { donnees };
            // If the subfolders cannot be listed, only the root is searched.
            try { profils.AddRange(Directory.GetDirectories(donnees)); } catch { }
            foreach (string profil in profils)
                foreach (string dossier in new[] { "Cache", "Code Cache", "GPUCache", @"Service Worker\CacheStorage" })
                    if (Directory.Exists(Path.Combine(profil, dossier))) dossiers.Add(Path.Combine(profil, dossier));
        }
        // Firefox cache2 paths are added without checking that they exist; Categorie skips folders
        // that are missing when it measures or cleans.
        string firefox = Path.Combine(local, @"Mozilla\Firefox\Profiles");
        if (Directory.Exists(firefox))
        {
            noms.Add("Firefox");
            try { foreach (string profil in Directory.GetDirectories(firefox)) dossiers.Add(Path.Combine(profil, "cache2")); } catch { }
        }
        // When nothing was collected, no browser category is shown at all. Any Firefox profile
        // folder is enough to add it, even without a cache2 folder.
        if (dossiers.Count > 0)
            liste.Add(new Categorie
            {
                Nom = "Cache des navigateurs",
                Description = string.Join(", ", noms) + ". Seulement le cache : mots de passe, historique et connexions restent. Ferme le navigateur pour tout enlever.",
                Dossiers = dossiers
            });

        // For example, an admin category with ParDefaut true is checked only when EstAdmin is
        // true. A category with ParDefaut false stays unchecked either way.
        foreach (var c in liste)
            c.Choisie = c.ParDefaut && (!c.Admin || Program.EstAdmin);
        return liste;
    }
}
