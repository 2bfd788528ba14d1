using System.Runtime.InteropServices;

namespace SuppressionFacile;

/// <summary>La corbeille de Windows : y envoyer des fichiers, savoir ce qu'elle contient, la vider.</summary>
static class Corbeille
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;
    private const uint SHERB_NOCONFIRMATION = 1, SHERB_NOPROGRESSUI = 2, SHERB_NOSOUND = 4;
    // Ce que Windows répond quand on vide une corbeille déjà vide.
    private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

    /// <summary>Envoie les fichiers et dossiers à la corbeille, en une seule opération, sans fenêtre. Faux si Windows refuse, ou si un chemin n'a pas pu y aller.</summary>
    public static bool Envoyer(IEnumerable<string> chemins)
    {
        // Windows veut des chemins complets, séparés par un caractère nul, la liste finie par un second.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = string.Join("\0", chemins.Select(Path.GetFullPath)) + "\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
        };
        return SHFileOperation(ref op) == 0 && op.fAnyOperationsAborted == 0;
    }

    /// <summary>Ce que la corbeille contient, sur tous les disques.</summary>
    public static (long Octets, long Elements) Taille()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
        Marshal.ThrowExceptionForHR(SHQueryRecycleBin(null, ref info));
        return (info.i64Size, info.i64NumItems);
    }

    /// <summary>Vide la corbeille pour de bon, sans question, sans fenêtre ni son.</summary>
    public static void Vider()
    {
        int resultat = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        if (resultat != E_UNEXPECTED) Marshal.ThrowExceptionForHR(resultat);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? racine, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr fenetre, string? racine, uint options);
}
