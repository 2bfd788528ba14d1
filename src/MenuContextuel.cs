using Microsoft.Win32;

namespace SuppressionFacile;

/// <summary>Les choix de Suppression Facile dans le clic droit de l'Explorateur, pour les fichiers et les dossiers de l'utilisateur.</summary>
static class MenuContextuel
{
    private static readonly string[] Types = ["*", "Directory"];

    private static readonly (string Cle, string Libelle, string Option)[] Entrees =
    [
        ("SuppressionFacile", "Supprimer avec Suppression Facile", "/bloque"),
        ("SuppressionFacileBroyer", "Effacer pour de bon", "/broyer"),
    ];

    private static string Cle(string type, string entree) => $@"Software\Classes\{type}\shell\{entree}";

    /// <summary>Vrai si les choix sont dans le clic droit.</summary>
    public static bool Actif
    {
        get
        {
            using var cle = Registry.CurrentUser.OpenSubKey(Cle(Types[0], Entrees[0].Cle) + @"\command");
            return cle != null;
        }
    }

    /// <summary>Ajoute les choix, qui lancent le programme avec /bloque ou /broyer et le chemin cliqué, ou les enlève.</summary>
    public static void Activer(bool actif)
    {
        foreach (string type in Types)
            foreach (var (entree, libelle, option) in Entrees)
            {
                if (!actif)
                {
                    Registry.CurrentUser.DeleteSubKeyTree(Cle(type, entree), false);
                    continue;
                }
                using var cle = Registry.CurrentUser.CreateSubKey(Cle(type, entree));
                cle.SetValue("", libelle);
                using var commande = cle.CreateSubKey("command");
                commande.SetValue("", $"\"{Application.ExecutablePath}\" {option} \"%1\"");
            }
    }

    /// <summary>Réécrit les choix avec l'emplacement actuel du programme, qui a pu être déplacé depuis.</summary>
    public static void Rafraichir()
    {
        if (Actif) Activer(true);
    }
}
