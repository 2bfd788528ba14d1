/*
 * Exercises the recycle bin helpers and the "Corbeille" cleaning category.
 */
using Xunit;

namespace SuppressionFacile.Tests;

/// <summary>La corbeille est celle de l'essai (voir DossierEssai); ses tests sont ensemble, l'un après l'autre.</summary>
public class CorbeilleTests
{
    [Fact]
    public void Envoyer_met_fichiers_et_dossiers_a_la_corbeille_que_Taille_compte_et_Vider_vide()
    {
        using var d = new DossierEssai();
        // Emptied first so that Taille counts only what this test sends.
        Corbeille.Vider();
        string fichier = d.Fichier("f.txt", new byte[100]), dossier = Path.Combine(d.Chemin, "d");
        d.Fichier("d/g.txt", new byte[20]);

        Assert.True(Corbeille.Envoyer([fichier, dossier]));
        Assert.False(File.Exists(fichier) || Directory.Exists(dossier));
        // 100 + 20 bytes in two entries: the file and the folder count as one item each.
        Assert.Equal((120, 2), Corbeille.Taille());
        // A missing path makes Envoyer return false.
        Assert.False(Corbeille.Envoyer([Path.Combine(d.Chemin, "absent")]));

        Corbeille.Vider();
        Assert.Equal((0, 0), Corbeille.Taille());
    }

    [Fact]
    public void La_categorie_Corbeille_du_nettoyage_mesure_puis_vide_la_corbeille()
    {
        using var d = new DossierEssai();
        Corbeille.Vider();
        Assert.True(Corbeille.Envoyer([d.Fichier("f.txt", new byte[300])]));
        // The category is found by its Nom among Nettoyage.Categories(); Single fails if it is
        // absent or duplicated.
        var corbeille = Nettoyage.Categories().Single(c => c.Nom == "Corbeille");

        Assert.Equal(300, corbeille.Mesurer());
        Assert.Equal(300, corbeille.Nettoyer(CancellationToken.None));
        Assert.Equal((0, 0), Corbeille.Taille());
    }
}
