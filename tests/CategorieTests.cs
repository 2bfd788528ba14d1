/*
 * Checks cleaning categories. Only files matching the pattern and older than AgeMinimumHeures are
 * measured and deleted, and emptied subfolders go only with the "*" pattern. Special size and
 * cleaning delegates replace the folder scan entirely. A missing folder measures zero, and a
 * cancelled clean throws without deleting.
 */
using Xunit;

namespace SuppressionFacile.Tests;

public class CategorieTests
{
    /// <summary>
    /// Backdates the file by 48 hours, past the 24-hour minimum used below.
    /// </summary>
    static string Vieux(string f) { File.SetLastWriteTime(f, DateTime.Now.AddHours(-48)); return f; }

    [Fact]
    public void Mesurer_et_Nettoyer_ne_prennent_que_les_fichiers_du_motif_assez_vieux()
    {
        using var d = new DossierEssai();
        string v1 = Vieux(d.Fichier("v.tmp", new byte[100])), v2 = Vieux(d.Fichier("s/v.tmp", new byte[50]));
        string recent = d.Fichier("r.tmp", new byte[1000]), autre = Vieux(d.Fichier("v.txt", new byte[10]));
        var c = new Categorie { Nom = "n", Description = "d", Dossiers = { d.Chemin }, Motif = "*.tmp", AgeMinimumHeures = 24 };

        // 100 + 50 from the two old .tmp files. r.tmp is too recent, and v.txt does not match the
        // pattern.
        Assert.Equal(150, c.Mesurer());
        Assert.Equal(150, c.Nettoyer(CancellationToken.None));
        Assert.False(File.Exists(v1) || File.Exists(v2));
        Assert.True(File.Exists(recent) && File.Exists(autre));
        Assert.True(Directory.Exists(Path.Combine(d.Chemin, "s"))); // vide, mais le motif n'est pas "*"
    }

    [Fact]
    public void Nettoyer_avec_le_motif_etoile_supprime_les_sous_dossiers_restes_vides()
    {
        using var d = new DossierEssai();
        Vieux(d.Fichier("a/b/c/v", new byte[10]));
        d.Fichier("g/r", new byte[10]);
        // No Motif is given here; the test expects the "*" behaviour that removes emptied folders.
        var c = new Categorie { Nom = "n", Description = "d", Dossiers = { d.Chemin }, AgeMinimumHeures = 24 };

        // Only the backdated file's 10 bytes count; g/r is recent and stays.
        Assert.Equal(10, c.Nettoyer(CancellationToken.None));
        // The whole chain a/b/c, emptied by the clean, is expected to be gone.
        Assert.False(Directory.Exists(Path.Combine(d.Chemin, "a")));
        Assert.True(File.Exists(Path.Combine(d.Chemin, "g", "r")));
    }

    [Fact]
    public void Categorie_speciale_n_utilise_pas_ses_dossiers()
    {
        using var d = new DossierEssai();
        string f = d.Fichier("f", new byte[10]);
        // The delegates return 42 and 7 regardless of the folder, and the real file must survive.
        var c = new Categorie { Nom = "n", Description = "d", Dossiers = { d.Chemin }, TailleSpeciale = () => 42, NettoyageSpecial = () => 7 };

        Assert.Equal(42, c.Mesurer());
        Assert.Equal(7, c.Nettoyer(CancellationToken.None));
        Assert.True(File.Exists(f));
    }

    [Fact]
    public void Dossier_absent_compte_zero_et_Nettoyer_annule_leve_OperationCanceledException()
    {
        using var d = new DossierEssai();
        Assert.Equal(0, new Categorie { Nom = "n", Description = "d", Dossiers = { Path.Combine(d.Chemin, "absent") } }.Mesurer());

        string f = d.Fichier("f", new byte[10]);
        var c = new Categorie { Nom = "n", Description = "d", Dossiers = { d.Chemin } };
        // The token is already cancelled, so the call must throw and the file must still exist.
        Assert.Throws<OperationCanceledException>(() => c.Nettoyer(new CancellationToken(true)));
        Assert.True(File.Exists(f));
    }
}
