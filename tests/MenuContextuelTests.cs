/*
 * Checks the Explorer context-menu entries written under HKCU Software\Classes for all files and
 * for folders.
 */
using Microsoft.Win32;
using Xunit;

namespace SuppressionFacile.Tests;

/// <summary>Le registre de Mono est dans le dossier personnel, que la commande des tests du README met dans tests/bin.</summary>
public class MenuContextuelTests
{
    /// <summary>
    /// Reads the key's default value, or gives null when the command key does not exist.
    /// </summary>
    private static string? Commande(string type, string entree)
        => Registry.CurrentUser.OpenSubKey($@"Software\Classes\{type}\shell\{entree}\command")?.GetValue("") as string;

    [Fact]
    public void Activer_ajoute_les_deux_commandes_pour_fichiers_et_dossiers_Rafraichir_les_reecrit_et_Activer_false_les_enleve()
    {
        MenuContextuel.Activer(true);
        Assert.True(MenuContextuel.Actif);
        foreach (string type in new[] { "*", "Directory" })
            foreach (var (entree, option) in new[] { ("SuppressionFacile", "/bloque"), ("SuppressionFacileBroyer", "/broyer") })
            {
                var commande = Assert.IsType<string>(Commande(type, entree));
                // Each command must end with its option followed by the quoted "%1" placeholder.
                Assert.EndsWith($"\" {option} \"%1\"", commande);
                // The first quoted segment is the program path, which must exist on disk.
                Assert.True(File.Exists(commande.Substring(1, commande.IndexOf('"', 1) - 1)));
            }

        string juste = Commande("*", "SuppressionFacile")!;
        // A stale command is written in; Rafraichir must put back the current one.
        Registry.CurrentUser.CreateSubKey(@"Software\Classes\*\shell\SuppressionFacile\command").SetValue("", "\"ancien.exe\" /bloque \"%1\"");
        MenuContextuel.Rafraichir();
        Assert.Equal(juste, Commande("*", "SuppressionFacile"));

        MenuContextuel.Activer(false);
        Assert.False(MenuContextuel.Actif);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\SuppressionFacileBroyer"));
        // Rafraichir while inactive must not recreate the entries.
        MenuContextuel.Rafraichir();
        Assert.False(MenuContextuel.Actif);
    }
}
