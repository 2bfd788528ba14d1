/*
 * Checks command-line parsing into a Demande, reading paths from a list file, and a text round
 * trip.
 */
using System.Text;
using Xunit;

namespace SuppressionFacile.Tests;

public class DemandeTests
{
    [Fact]
    public void Lire_reconnait_les_options_sans_casse_et_ignore_les_inconnues()
    {
        // Options match regardless of case and the unknown /x is dropped. The quoted path is
        // expected in Autres, while d.txt goes to Chemins.
        var d = Demande.Lire(["/ADMIN", "/Page:Doublons", "/x", "\"C:\\a b\\c.txt\"", "/Broyer", "d.txt"]);
        Assert.True(d.Admin);
        Assert.Equal("Doublons", d.Page);
        Assert.Equal("broyer", d.Mode);
        Assert.Equal(["d.txt"], d.Chemins);
        Assert.Equal(["C:\\a b\\c.txt"], d.Autres);
        // With two mode options, the later one wins, in lower case.
        Assert.Equal("bloque", Demande.Lire(["/broyer", "/BLOQUE"]).Mode);
    }

    [Fact]
    public void Lire_prend_les_chemins_du_fichier_liste_puis_le_supprime()
    {
        using var e = new DossierEssai();
        // The blank line is skipped; the listed paths come before the other arguments, and the
        // list file is deleted afterwards.
        string liste = e.Fichier("liste.txt", Encoding.UTF8.GetBytes("C:\\a\r\n\r\nD:\\b c\r\n"));
        var d = Demande.Lire(["/Liste:" + liste, "e"]);
        Assert.Equal(["C:\\a", "D:\\b c", "e"], d.Chemins);
        Assert.False(File.Exists(liste));
    }

    [Fact]
    public void VersTexte_puis_DepuisTexte_redonne_la_meme_demande()
    {
        // The second request keeps the default Mode and Page, so defaults must survive the round
        // trip too.
        foreach (var d in new[] { new Demande { Mode = "broyer", Page = "Doublons", Chemins = { "C:\\z", "C:\\a b", "D:\\m" } },
                                  new Demande { Chemins = { "C:\\x" } } })
        {
            var r = Demande.DepuisTexte(d.VersTexte());
            Assert.Equal((d.Mode, d.Page), (r.Mode, r.Page));
            Assert.Equal(d.Chemins, r.Chemins);
        }
    }
}
