using System.Runtime.InteropServices;

namespace SuppressionFacile;

/// <summary>Le thème sombre : les couleurs, la police, et les tailles mises à l'échelle de l'écran.</summary>
static class Theme
{
    public static readonly Color Fond = Color.FromArgb(24, 25, 30);
    public static readonly Color Barre = Color.FromArgb(32, 33, 40);
    public static readonly Color Carte = Color.FromArgb(40, 42, 50);
    public static readonly Color CarteSurvol = Color.FromArgb(52, 54, 64);
    public static readonly Color Bordure = Color.FromArgb(70, 72, 84);
    public static readonly Color Texte = Color.FromArgb(236, 237, 242);
    public static readonly Color TexteDoux = Color.FromArgb(158, 161, 174);
    /// <summary>Ce qui a réussi.</summary>
    public static readonly Color Vert = Color.FromArgb(84, 200, 124);
    /// <summary>Ce qui demande attention.</summary>
    public static readonly Color Jaune = Color.FromArgb(238, 190, 72);
    /// <summary>Les erreurs et les boutons principaux.</summary>
    public static readonly Color Accent = Color.FromArgb(226, 84, 72);

    /// <summary>Le rapport entre la résolution de l'écran et 96 DPI (1,5 à 144 DPI).</summary>
    public static float Echelle = 1;

    /// <summary>Une taille donnée en pixels à 96 DPI, mise à l'échelle de l'écran.</summary>
    public static int S(int pixels) => (int)Math.Round(pixels * Echelle);

    private static readonly Dictionary<(float, FontStyle), Font> polices = new();

    /// <summary>La police du programme, à cette taille en points. Chaque police n'est créée qu'une fois.</summary>
    public static Font Police(float taille, FontStyle style = FontStyle.Regular)
    {
        if (!polices.TryGetValue((taille, style), out var police))
            polices[(taille, style)] = police = new Font("Segoe UI", taille, style);
        return police;
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr fenetre, int attribut, ref int valeur, int taille);

    /// <summary>Demande à Windows une barre de titre sombre pour cette fenêtre.</summary>
    public static void BarreTitreSombre(IntPtr fenetre)
    {
        int oui = 1;
        DwmSetWindowAttribute(fenetre, DWMWA_USE_IMMERSIVE_DARK_MODE, ref oui, sizeof(int));
    }
}
