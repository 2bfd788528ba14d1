using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SuppressionFacile;

/// <summary>Qui tient un fichier ouvert (par le Gestionnaire de redémarrage de Windows), fermer ces programmes, et supprimer quand même : tout de suite, ou au prochain démarrage.</summary>
static class Verrous
{
    private const int ERROR_MORE_DATA = 234;
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

    /// <summary>Les programmes et les services qui tiennent ces chemins ouverts. Un dossier compte pour les fichiers qu'il contient.</summary>
    public static List<Bloqueur> QuiBloque(IEnumerable<string> chemins)
    {
        // Le Gestionnaire de redémarrage ne connaît que des fichiers.
        var fichiers = new List<string>();
        foreach (string chemin in chemins)
        {
            if (Directory.Exists(chemin)) fichiers.AddRange(Directory.EnumerateFiles(chemin, "*", Options));
            else fichiers.Add(chemin);
        }
        var bloqueurs = new List<Bloqueur>();
        if (fichiers.Count == 0) return bloqueurs;

        int erreur = RmStartSession(out uint session, 0, new StringBuilder(CCH_RM_SESSION_KEY + 1));
        if (erreur != 0) throw new Win32Exception(erreur);
        try
        {
            erreur = RmRegisterResources(session, (uint)fichiers.Count, fichiers.ToArray(), 0, IntPtr.Zero, 0, IntPtr.Zero);
            if (erreur != 0) throw new Win32Exception(erreur);
            RM_PROCESS_INFO[]? infos = null;
            uint n = 0;
            // Un programme peut ouvrir le fichier entre deux appels : on redemande tant que le tableau est trop petit.
            while ((erreur = RmGetList(session, out uint besoin, ref n, infos, out _)) == ERROR_MORE_DATA)
            {
                n = besoin;
                infos = new RM_PROCESS_INFO[n];
            }
            if (erreur != 0) throw new Win32Exception(erreur);
            for (int i = 0; i < n; i++)
                bloqueurs.Add(new Bloqueur((int)infos![i].Process.dwProcessId, infos[i].strAppName, infos[i].strServiceShortName, infos[i].ApplicationType));
        }
        finally { RmEndSession(session); }
        return bloqueurs;
    }

    /// <summary>Ferme chaque programme ou service et attend qu'il soit parti. Retourne une ligne, avec la raison, pour chacun de ceux qui n'ont pas pu être fermés.</summary>
    public static List<string> Fermer(List<Bloqueur> bloqueurs)
    {
        var refus = new List<string>();
        bool explorateur = false;
        foreach (var b in bloqueurs)
        {
            // Fermer un processus critique ferait planter Windows.
            if (b.Critique) { refus.Add($"{b} : indispensable à Windows, il n'est pas fermé"); continue; }
            try
            {
                if (b.Service.Length > 0)
                {
                    using var service = new System.ServiceProcess.ServiceController(b.Service);
                    service.Stop();
                    service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                }
                else
                {
                    using var processus = Process.GetProcessById(b.Pid);
                    // D'abord poliment, comme un clic sur la croix; de force s'il ne répond pas. L'Explorateur, lui, est
                    // arrêté de force : fermer sa fenêtre principale (la barre des tâches) proposerait d'éteindre le PC.
                    if (b.Explorateur || !processus.CloseMainWindow() || !Parti(processus, 3000))
                    {
                        processus.Kill();
                        if (!Parti(processus, 10000)) { refus.Add($"{b} : ne se ferme pas"); continue; }
                    }
                }
                explorateur |= b.Explorateur;
            }
            catch (ArgumentException) { /* déjà fermé */ }
            catch (InvalidOperationException) when (b.Service.Length == 0) { /* fermé entre-temps */ }
            catch (Exception e) { refus.Add($"{b} : {Message(e)}"); }
        }
        // Sans l'Explorateur, plus de bureau ni de barre des tâches : on le relance.
        if (explorateur) Process.Start("explorer.exe");
        return refus;
    }

    /// <summary>Attend au plus "delai" millisecondes que le processus soit parti. WaitForExit est redemandé à intervalles : pour un processus
    /// qui n'est pas son enfant, Mono répond tout de suite au lieu d'attendre.</summary>
    private static bool Parti(Process processus, int delai)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(delai);
        while (!processus.WaitForExit(100))
        {
            if (DateTime.UtcNow > fin) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>Null si on peut supprimer ce chemin, sinon la phrase qui dit pourquoi il ne faut pas.</summary>
    public static string? Protege(string chemin)
    {
        string complet = Complet(chemin);
        if (complet == Path.GetPathRoot(complet))
            return "C'est la racine d'un disque : tout ce qu'il contient disparaîtrait.";
        foreach (var dossier in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86 })
        {
            string protege = Environment.GetFolderPath(dossier);
            // Un dossier spécial que le système donne vide ne protège rien.
            if (protege.Length == 0) continue;
            protege = Complet(protege);
            if (complet.Equals(protege, StringComparison.OrdinalIgnoreCase) ||
                complet.StartsWith(protege.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "Ça fait partie de Windows : sans lui, le PC pourrait ne plus démarrer.";
        }
        string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var importants = new[]
        {
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments
        }.Select(Environment.GetFolderPath).Append(profil.Length > 0 ? Path.GetDirectoryName(profil) ?? "" : "");
        foreach (string dossier in importants)
            if (dossier.Length > 0 && complet.Equals(Complet(dossier), StringComparison.OrdinalIgnoreCase))
                return "C'est un dossier important de Windows : le supprimer casserait des programmes ou ton compte.";
        return null;
    }

    private static string Complet(string chemin)
    {
        string complet = Path.GetFullPath(chemin);
        string racine = Path.GetPathRoot(complet)!;
        return complet.Length > racine.Length ? complet.TrimEnd(Path.DirectorySeparatorChar) : racine;
    }

    /// <summary>Supprime pour de bon un fichier, ou un dossier et tout ce qu'il contient, même en lecture seule.</summary>
    public static void SupprimerDefinitif(string chemin)
    {
        if (Directory.Exists(chemin))
        {
            var dossier = new DirectoryInfo(chemin);
            foreach (var element in dossier.EnumerateFileSystemInfos("*", Options))
                if ((element.Attributes & FileAttributes.ReadOnly) != 0) element.Attributes &= ~FileAttributes.ReadOnly;
            dossier.Attributes = FileAttributes.Directory;
            dossier.Delete(true);
        }
        else
        {
            File.SetAttributes(chemin, FileAttributes.Normal);
            File.Delete(chemin);
        }
    }

    /// <summary>Donne le fichier ou le dossier (et tout son contenu) aux administrateurs, avec tous les droits, comme takeown et icacls.</summary>
    public static void PrendrePossession(string chemin)
    {
        // Le droit de prendre possession de ce qui appartient à un autre : un administrateur l'a, mais éteint.
        using (var moi = WindowsIdentity.GetCurrent())
        {
            var privilege = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = SE_TAKE_OWNERSHIP_PRIVILEGE, Attributes = SE_PRIVILEGE_ENABLED };
            if (!AdjustTokenPrivileges(moi.Token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        Posseder(chemin, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    }

    private static void Posseder(string chemin, SecurityIdentifier admins)
    {
        var regle = new FileSystemAccessRule(admins, FileSystemRights.FullControl, AccessControlType.Allow);
        if (File.Exists(chemin))
        {
            var fichier = new FileInfo(chemin);
            var droits = fichier.GetAccessControl();
            droits.SetOwner(admins);
            droits.AddAccessRule(regle);
            fichier.SetAccessControl(droits);
            return;
        }
        // Le dossier d'abord : sans ses droits, on ne pourrait pas lire ce qu'il contient.
        var dossier = new DirectoryInfo(chemin);
        var droitsDossier = dossier.GetAccessControl();
        droitsDossier.SetOwner(admins);
        droitsDossier.AddAccessRule(regle);
        dossier.SetAccessControl(droitsDossier);
        foreach (var element in dossier.EnumerateFileSystemInfos())
            if ((element.Attributes & FileAttributes.ReparsePoint) == 0) Posseder(element.FullName, admins);
    }

    /// <summary>Fait supprimer par Windows au prochain démarrage, avant que les programmes s'ouvrent : les fichiers d'un dossier, puis ses dossiers, les plus profonds d'abord.</summary>
    public static void AuDemarrage(string chemin)
    {
        var ordre = new List<string>();
        if (Directory.Exists(chemin))
        {
            ordre.AddRange(Directory.EnumerateFiles(chemin, "*", Options));
            ordre.AddRange(Directory.EnumerateDirectories(chemin, "*", Options).OrderByDescending(d => d.Length));
        }
        ordre.Add(chemin);
        foreach (string c in ordre)
            if (!MoveFileEx(c, null, MOVEFILE_DELAY_UNTIL_REBOOT)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>La raison d'un échec, courte, pour la liste.</summary>
    public static string Message(Exception e) => e switch
    {
        UnauthorizedAccessException or Win32Exception { NativeErrorCode: 5 }
            or InvalidOperationException { InnerException: Win32Exception { NativeErrorCode: 5 } } => "accès refusé",
        FileNotFoundException or DirectoryNotFoundException => "introuvable",
        PathTooLongException => "chemin trop long",
        IOException when (e.HResult & 0xFFFF) is 32 or 33 => "ouvert dans un autre programme",
        _ => e.Message
    };

    /// <summary>Tout le contenu, fichiers cachés et système compris, sans suivre les liens.</summary>
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;
    private const int CCH_RM_SESSION_KEY = 32;

    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public uint dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int options, StringBuilder cle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint nFichiers,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] fichiers,
        uint nApplications, IntPtr applications, uint nServices, IntPtr services);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmGetList(uint session, out uint besoin, ref uint n, [In, Out] RM_PROCESS_INFO[]? infos, out uint raisons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);

    private const long SE_TAKE_OWNERSHIP_PRIVILEGE = 9;
    private const int SE_PRIVILEGE_ENABLED = 2;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public int Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr jeton, bool toutEteindre, ref TOKEN_PRIVILEGES nouveaux, int taille, IntPtr anciens, IntPtr tailleAnciens);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string? destination, int options);
}
