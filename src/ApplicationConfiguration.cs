namespace SuppressionFacile;

/// <summary>Ce que Windows Forms génère lui-même depuis .NET 6 et que .NET Framework n'a pas : les styles visuels, et le texte dessiné par GDI plutôt que GDI+.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
