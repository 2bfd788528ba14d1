using System.Diagnostics;

namespace SuppressionFacile;

/// <summary>Ce qu'on demande au programme, par sa ligne de commande ou depuis une autre copie : la page à ouvrir et les chemins à débloquer ou à broyer.</summary>
public sealed class Demande
{
    public bool Admin;
    public string? Page;
    public string Mode = "bloque";
    public List<string> Chemins = new();
    /// <summary>Les chemins donnés sous l'autre mode, comme la liste à débloquer qu'une relance en administrateur passe avant la liste à broyer.</summary>
    public List<string> Autres = new();

    public static Demande Lire(IEnumerable<string> args)
    {
        var demande = new Demande();
        foreach (string a in args)
        {
            if (a.Equals("/bloque", StringComparison.OrdinalIgnoreCase)) demande.Passer("bloque");
            else if (a.Equals("/broyer", StringComparison.OrdinalIgnoreCase)) demande.Passer("broyer");
            else if (a.Equals("/admin", StringComparison.OrdinalIgnoreCase)) demande.Admin = true;
            else if (a.StartsWith("/page:", StringComparison.OrdinalIgnoreCase)) demande.Page = a.Substring(6);
            else if (a.StartsWith("/liste:", StringComparison.OrdinalIgnoreCase))
            {
                // La liste des chemins passe par un fichier temporaire, supprimé une fois lu.
                try
                {
                    string fichier = a.Substring(7);
                    foreach (string ligne in File.ReadAllLines(fichier))
                        if (ligne.Length > 0) demande.Chemins.Add(ligne);
                    File.Delete(fichier);
                }
                catch { }
            }
            else if (!a.StartsWith('/')) demande.Chemins.Add(a.Trim('"'));
        }
        return demande;
    }

    /// <summary>Change de mode : les chemins déjà donnés gardent le leur, et ceux du nouveau mode reviennent dans Chemins.</summary>
    private void Passer(string mode)
    {
        if (mode != Mode) (Chemins, Autres) = (Autres, Chemins);
        Mode = mode;
    }

    /// <summary>
    /// Text format: line 1 is the mode, line 2 is the page (empty when null), and each further line
    /// is a path. DepuisTexte reads it back the same way.
    /// </summary>
    public string VersTexte() => Mode + "\n" + Page + "\n" + string.Join("\n", Chemins);

    public static Demande DepuisTexte(string t)
    {
        string[] lignes = t.Split('\n');
        var demande = new Demande { Mode = lignes[0] };
        // An empty second line leaves Page null, matching a null Page in VersTexte.
        if (lignes.Length > 1 && lignes[1].Length > 0) demande.Page = lignes[1];
        // Empty lines are skipped, so trailing newlines add no empty path.
        demande.Chemins.AddRange(lignes.Skip(2).Where(x => x.Length > 0));
        return demande;
    }
}

static class Program
{
    private const string NomMutex = "SuppressionFacile-unique";

    [STAThread]
    static void Main(string[] args)
    {
        var demande = Demande.Lire(args);

        // Une seule copie à la fois. La seconde transmet sa demande à la première au lieu de s'ouvrir; une copie relancée en administrateur attend jusqu'à 20 secondes que la première se ferme.
        Mutex? mutex = null;
        bool premier;
        // If the mutex cannot be created, this copy acts as a second copy and forwards its
        // request.
        try { mutex = new Mutex(true, NomMutex, out premier); }
        catch { premier = false; }
        if (!premier && demande.Admin && mutex != null)
        {
            // An abandoned mutex means the first copy exited without releasing it. WaitOne still
            // gives ownership, so this copy becomes the first.
            try { premier = mutex.WaitOne(20000); }
            catch (AbandonedMutexException) { premier = true; }
        }

        if (!premier)
        {
            Envoi.VersPremiereCopie(demande);
            return;
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new FenetrePrincipale(demande));
        // Keeps the mutex referenced until the window closes, so collection cannot release it
        // while the program runs.
        GC.KeepAlive(mutex);
    }

    public static bool EstAdmin { get; } = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

    /// <summary>Relance le programme en administrateur (une seule demande UAC). Les chemins passent par des fichiers temporaires plutôt que par la ligne de commande, dont la longueur est limitée.</summary>
    public static bool RelancerEnAdmin(string page, IEnumerable<string> bloques, IEnumerable<string> broyer)
    {
        var fichiers = new List<string>();
        try
        {
            var args = new System.Text.StringBuilder("/admin /page:" + page);
            void Liste(string mode, IEnumerable<string> chemins)
            {
                var v = chemins.ToList();
                if (v.Count == 0) return;
                // The GUID keeps each list file unique; the elevated copy deletes it after
                // reading.
                string f = Path.Combine(Path.GetTempPath(), $"SuppressionFacile-{mode}-{System.Guid.NewGuid():N}.txt");
                File.WriteAllLines(f, v); // en UTF-8, relu pareil
                fichiers.Add(f);
                args.Append($" /{mode} \"/liste:{f}\"");
            }
            Liste("bloque", bloques);
            Liste("broyer", broyer);
            // "runas" with shell execute triggers the UAC prompt. Refusing it throws, which gives
            // false after deleting the list files that no copy will read.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, args.ToString()) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch { fichiers.ForEach(File.Delete); return false; }
    }
}
