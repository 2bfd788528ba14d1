/*
 * Checks file-lock tools. Verrous must find the process holding a file or its folder and close it,
 * refuse protected paths, and force-delete read-only trees. It must also schedule a folder's
 * contents for deletion at startup, deepest first, and map errors to messages.
 */
using System.ComponentModel;
using System.Diagnostics;
using Xunit;

namespace SuppressionFacile.Tests;

public class VerrousTests
{
    [Fact]
    public void QuiBloque_nomme_le_programme_qui_tient_le_fichier_et_Fermer_le_ferme()
    {
        using var d = new DossierEssai();
        string tenu = d.Fichier("dossier/tenu.txt", [1]), libre = d.Fichier("libre.txt", [2]);
        // tail -f keeps the file open; it is started directly, without the shell, so its Id is the
        // real holder.
        using var tail = Process.Start(new ProcessStartInfo("tail", $"-f \"{tenu}\"") { UseShellExecute = false })!;
        try
        {
            // Le temps que tail ouvre le fichier.
            List<Bloqueur> bloqueurs = [];
            // Retries up to 50 times with 100 ms sleeps, about five seconds, until the holder
            // appears.
            for (int essai = 0; essai < 50 && bloqueurs.Count == 0; essai++, Thread.Sleep(100))
                bloqueurs = Verrous.QuiBloque([tenu]);
            var bloqueur = Assert.Single(bloqueurs);
            // A plain process is expected with an empty Service name.
            Assert.Equal((tail.Id, "tail", ""), (bloqueur.Pid, bloqueur.Nom, bloqueur.Service));
            // Asking about the parent folder must also report the process holding a file inside
            // it.
            Assert.Equal(tail.Id, Assert.Single(Verrous.QuiBloque([Path.GetDirectoryName(tenu)!])).Pid);
            Assert.Empty(Verrous.QuiBloque([libre]));

            // The test expects an empty list back and tail to have exited.
            Assert.Empty(Verrous.Fermer(bloqueurs));
            Assert.True(tail.HasExited);
        }
        finally { if (!tail.HasExited) tail.Kill(); }
    }

    [Fact]
    public void Protege_refuse_la_racine_et_le_profil_mais_pas_un_fichier_du_profil()
    {
        using var d = new DossierEssai();
        string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The drive root and the profile folder with a trailing separator get a non-null reason; a
        // file in the profile and the test folder get null.
        Assert.NotNull(Verrous.Protege(Path.GetPathRoot(d.Chemin)!));
        Assert.NotNull(Verrous.Protege(profil + Path.DirectorySeparatorChar));
        Assert.Null(Verrous.Protege(Path.Combine(profil, "document.txt")));
        Assert.Null(Verrous.Protege(d.Chemin));
    }

    [Fact]
    public void SupprimerDefinitif_enleve_un_fichier_en_lecture_seule_et_un_dossier_entier()
    {
        using var d = new DossierEssai();
        string fichier = d.Fichier("seul.txt", [1]), arbre = Path.Combine(d.Chemin, "arbre");
        // The read-only file sits three levels down, so deletion must clear attributes throughout
        // the tree.
        File.SetAttributes(d.Fichier("arbre/a/b/protege.txt", [2]), FileAttributes.ReadOnly);
        d.Fichier("arbre/c.txt", [3]);
        File.SetAttributes(fichier, FileAttributes.ReadOnly);

        Verrous.SupprimerDefinitif(fichier);
        Verrous.SupprimerDefinitif(arbre);

        Assert.False(File.Exists(fichier));
        Assert.False(Directory.Exists(arbre));
    }

    [Fact]
    public void AuDemarrage_d_un_dossier_programme_ses_fichiers_puis_ses_dossiers_du_plus_profond_au_dossier()
    {
        using var d = new DossierEssai();
        string dossier = Path.Combine(d.Chemin, "d"), sous = Path.Combine(dossier, "s"), profond = Path.Combine(sous, "t");
        string f1 = d.Fichier("d/s/t/f1", [1]), f2 = d.Fichier("d/f2", [2]);

        Verrous.AuDemarrage(dossier);

        var prevus = File.ReadAllLines(Path.Combine(DossierEssai.Donnees, "SuppressionFacile", "supprimer-au-demarrage.txt"))
            .Where(l => l.StartsWith(d.Chemin)).ToList();
        // Two files and three folders.
        Assert.Equal(5, prevus.Count);
        // The two files come first, in either order; sorting by length puts the deeper f1 ahead of
        // f2 for the comparison.
        Assert.Equal([f1, f2], prevus.Take(2).OrderBy(l => l.Length).Reverse());
        // The folders follow from deepest to the folder itself, so each is empty when its turn
        // comes.
        Assert.Equal([profond, sous, dossier], prevus.Skip(2));
    }

    [Fact]
    public void Message_donne_accès_refusé_que_SupprimerBloques_reconnaît()
    {
        Assert.Equal("accès refusé", Verrous.Message(new UnauthorizedAccessException()));
        // Win32 error 5 gives the same text, directly or as an inner exception.
        Assert.Equal("accès refusé", Verrous.Message(new Win32Exception(5)));
        Assert.Equal("accès refusé", Verrous.Message(new InvalidOperationException("x", new Win32Exception(5))));
        Assert.Equal("introuvable", Verrous.Message(new FileNotFoundException()));
    }
}
