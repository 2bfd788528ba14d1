/*
 * Checks the shredder: whole trees are removed, the byte counts it reports equal size times
 * passes, and a cancelled token throws without leaving files behind.
 */
using Xunit;

namespace SuppressionFacile.Tests;

public class BroyeurTests
{
    [Fact]
    public void Broyer_un_fichier_et_un_dossier_ne_laisse_rien_et_compte_taille_fois_passes()
    {
        using var d = new DossierEssai();
        // 3 << 20 | 5 is 3 145 733 bytes, a size that is not a round number of mebibytes.
        string fichier = d.Fichier("f.bin", new byte[3 << 20 | 5]), dossier = Path.Combine(d.Chemin, "d");
        // A read-only, hidden file three levels deep and an empty file check that such entries are
        // still shredded.
        File.SetAttributes(d.Fichier("d/a/b/g.bin", new byte[1000]), FileAttributes.ReadOnly | FileAttributes.Hidden);
        d.Fichier("d/h.bin", new byte[10]);
        d.Fichier("d/a/vide.bin", []);
        // 1000 + 10 + 0 bytes: the empty file adds nothing.
        Assert.Equal(1010, Broyeur.Taille(dossier));

        long ecrit = 0;
        Broyeur.Broyer(fichier, 3, n => ecrit += n, CancellationToken.None);
        Assert.Equal(3L * (3 << 20 | 5), ecrit);
        ecrit = 0;
        Broyeur.Broyer(dossier, 2, n => ecrit += n, CancellationToken.None);
        Assert.Equal(2 * 1010, ecrit);

        Assert.Empty(Directory.EnumerateFileSystemEntries(d.Chemin));
    }

    [Fact]
    public void Broyer_et_EffacerEspaceLibre_annules_levent_OperationCanceledException_sans_laisser_de_remplissage()
    {
        using var d = new DossierEssai();
        string fichier = d.Fichier("f.bin", new byte[10]);
        var annule = new CancellationToken(true);

        Assert.Throws<OperationCanceledException>(() => Broyeur.Broyer(fichier, 1, _ => { }, annule));
        Assert.True(File.Exists(fichier));
        Assert.Throws<OperationCanceledException>(() => Broyeur.EffacerEspaceLibre(d.Chemin, _ => { }, annule));
        // Only the original file remains, so cancelled free-space wiping must leave no fill file
        // in the folder.
        Assert.Equal([fichier], Directory.GetFileSystemEntries(d.Chemin));
    }
}
