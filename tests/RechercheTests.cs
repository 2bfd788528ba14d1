/*
 * Checks the duplicate and large-file searches, their cancellation, and size formatting.
 */
using System.Globalization;
using Xunit;

namespace SuppressionFacile.Tests;

public class RechercheTests
{
    /// <summary>
    /// A seeded Random gives repeatable, distinct contents for each seed.
    /// </summary>
    static byte[] Octets(int n, int graine) { var b = new byte[n]; new Random(graine).NextBytes(b); return b; }

    [Fact]
    public void Doublons_regroupe_les_memes_contenus_du_plus_ancien_au_plus_recent_les_plus_gaspilleurs_en_premier()
    {
        using var d = new DossierEssai();
        string F(string nom, byte[] c, int annee)
        {
            string f = d.Fichier(nom, c);
            File.SetLastWriteTime(f, new DateTime(annee, 1, 1));
            return f;
        }
        byte[] a = Octets(2000, 1), b = Octets(70000, 2), c = Octets(40000, 3), b2 = (byte[])b.Clone(), petit = Octets(1023, 4);
        b2[69000]++; // mêmes 64 premiers Ko que b, fin différente
        string a1 = F("x/un.bin", a, 2020), a2 = F("y/deux.dat", a, 2010), a3 = F("z/w/trois", a, 2015);
        string b1 = F("b1", b, 2001), bb = F("x/b2", b, 2000), c1 = F("c1", c, 2003), c2 = F("y/c2", c, 2004), c3 = F("z/c3", c, 2002);
        // Same size as a but different content, so it must not join a's group.
        F("autre", Octets(2000, 5), 2000);
        // Same size as b and, through the tweak above, different content; it must stay out of b's
        // group.
        F("fin_differente", b2, 1999);
        // Two identical 1023-byte files are not expected in the result, so files this small are
        // left out.
        F("p1", petit, 2000); F("x/p2", petit, 2001);

        var lots = Recherche.Doublons(d.Chemin, _ => { }, CancellationToken.None);

        // Gaspillage : c = 2 × 40000, b = 1 × 70000, a = 2 × 2000.
        Assert.Equal(new[] { new[] { c3, c1, c2 }, new[] { bb, b1 }, new[] { a2, a3, a1 } },
            lots.Select(l => l.Select(f => f.FullName).ToArray()).ToArray());
    }

    [Fact]
    public void GrosFichiers_garde_ceux_d_au_moins_le_minimum_du_plus_gros_au_plus_petit()
    {
        using var d = new DossierEssai();
        foreach (var (nom, n) in new[] { ("a", 100), ("b", 99), ("s/c", 300), ("d", 150), ("s/e", 10) }) d.Fichier(nom, new byte[n]);
        var gros = Recherche.GrosFichiers(d.Chemin, 100, _ => { }, CancellationToken.None);
        // The minimum is inclusive: 100 is kept and 99 dropped. The file in subfolder s is found
        // too.
        Assert.Equal(new long[] { 300, 150, 100 }, gros.Select(f => f.Length));
    }

    [Fact]
    public void Recherches_annulees_levent_OperationCanceledException()
    {
        using var d = new DossierEssai();
        d.Fichier("a", new byte[2000]);
        d.Fichier("b", new byte[2000]);
        var annule = new CancellationToken(true);
        Assert.Throws<OperationCanceledException>(() => Recherche.Doublons(d.Chemin, _ => { }, annule));
        // Even with a minimum of 0, a cancelled token must throw.
        Assert.Throws<OperationCanceledException>(() => Recherche.GrosFichiers(d.Chemin, 0, _ => { }, annule));
    }

    [Fact]
    public void Taille_passe_des_octets_aux_Ko_Mo_Go()
    {
        var avant = CultureInfo.CurrentCulture;
        // fr-FR is set so that the decimal separator is a comma; it is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            Assert.Equal("1023 octets", Recherche.Taille(1023));
            Assert.Equal("1 Ko", Recherche.Taille(1024));
            // 1536 / 1024 = 1.5, shown as "1,5 Ko".
            Assert.Equal("1,5 Ko", Recherche.Taille(1536));
            Assert.Equal("5 Mo", Recherche.Taille(5L << 20));
            // 5 << 29 is 2.5 × 2^30 bytes.
            Assert.Equal("2,5 Go", Recherche.Taille(5L << 29));
        }
        finally { CultureInfo.CurrentCulture = avant; }
    }
}
