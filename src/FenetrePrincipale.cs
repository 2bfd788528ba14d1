/*
 * Builds the program's main window: a navigation bar on the left whose buttons switch between five
 * pages, all kept in one dictionary with only one visible at a time. Requests arrive in three
 * ways: the request handed to the constructor, WM_COPYDATA messages from another instance, and
 * files dropped on the window. All of them end in Recevoir or Ajouter, which put paths into the
 * blocked-files list or the shredder list. Shredding, free-space wiping, cleanup and the two
 * searches run on worker tasks and report progress through Progress objects created on the UI
 * thread. These jobs set the shared field annulation, refuse to start while it is set and clear it
 * when they finish; closing the window and relaunching as administrator check it first.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SuppressionFacile;

/// <summary>La fenêtre : barre de navigation à gauche, une page par fonction.</summary>
public class FenetrePrincipale : Form
{
    /// <summary>
    /// Used as the window title and as the caption of every message box shown through Question and
    /// Info.
    /// </summary>
    private const string NomProgramme = "Suppression Facile";
    /// <summary>
    /// Win32 values for the imported functions below. WM_COPYDATA carries another instance's
    /// request, MSGFLT_ALLOW lets that message through the window's message filter, and
    /// LVM_GETHEADER asks a list view for its header control so the header can get its own theme.
    /// </summary>
    private const int WM_COPYDATA = 0x004A;
    private const int MSGFLT_ALLOW = 1;
    private const int LVM_GETHEADER = 0x101F;

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint hWnd, int msg, int action, nint info);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string app, string? id);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private readonly Panel contenu = new() { Dock = DockStyle.Fill, BackColor = Theme.Fond };
    private readonly Panel barreGauche = new() { Dock = DockStyle.Left, BackColor = Theme.Barre };
    /// <summary>
    /// Each navigation button paired with its page key, so Afficher can restyle the active button
    /// and dim the others.
    /// </summary>
    private readonly List<(Button Bouton, string Page)> nav = new();
    /// <summary>
    /// Keyed by the same names as nav, Demande.Page and pageActuelle. Afficher falls back to
    /// "bloques" for any key that is not here.
    /// </summary>
    private readonly Dictionary<string, Control> pages = new();
    /// <summary>
    /// Decides where dropped files go, whether drops are accepted at all, and which page
    /// PasserAdmin asks the relaunched instance to open.
    /// </summary>
    private string pageActuelle = "bloques";
    private readonly Icon icone;

    /// <summary>
    /// Filled by PageNettoyage. A null Taille means the category has not been measured yet;
    /// Afficher and MajTotal both rely on that.
    /// </summary>
    private List<Categorie> categories = new();
    private readonly Dictionary<Categorie, Ligne> lignesCategories = new();
    /// <summary>
    /// Non-null exactly while a shredding, wiping, cleanup or search job runs. The Stop buttons
    /// cancel it, and OnFormClosing cancels it when the user agrees to close.
    /// </summary>
    private CancellationTokenSource? annulation;

    /// <summary>
    /// These controls are created in the Page methods that the constructor calls. The button
    /// handlers read the fields only when clicked, by which time all of them are set.
    /// </summary>
    private ListView lvBloques;
    private Interrupteur intCorbeille;
    private ListView lvBroyer;
    private ComboBox cbPasses;
    private ComboBox cbDisques;
    private Jauge jaugeBroyer;
    private Paragraphe etatBroyer;
    private Bouton btBroyer;
    private Bouton btEspace;
    private Bouton btArreterBroyer;
    private Paragraphe etatNettoyage;
    private Bouton btAnalyser;
    private Bouton btNettoyer;
    private Ligne ligneDossierDoublons;
    private ListView lvDoublons;
    private Paragraphe etatDoublons;
    private Bouton btDoublons;
    private Ligne ligneDossierGros;
    private ComboBox cbMinimum;
    private ListView lvGros;
    private Paragraphe etatGros;
    private Bouton btGros;

    /// <summary>
    /// Default folder for the duplicate search (the user profile). It changes when the user picks
    /// another folder.
    /// </summary>
    private string dossierDoublons = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Default place for the big-file search: the root of the drive that holds the system
    /// directory, for example "C:\".
    /// </summary>
    private string dossierGros = Path.GetPathRoot(Environment.SystemDirectory + "/")!;

    public FenetrePrincipale(Demande demande)
    {
        // All sizes in this window go through Theme.S with this factor. At 144 dpi the factor is
        // 1.5, so the 1100-pixel width becomes 1650.
        using (var g = CreateGraphics()) Theme.Echelle = g.DpiX / 96f;
        // The icon comes from a resource embedded in the assembly; the null-forgiving operator
        // assumes that resource is present.
        icone = new Icon(typeof(FenetrePrincipale).Assembly.GetManifestResourceStream("logo.ico")!);
        Text = NomProgramme + (Program.EstAdmin ? " (administrateur)" : "");
        Icon = icone;
        // Automatic scaling is turned off because every size is already multiplied by
        // Theme.Echelle.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Fond;
        ForeColor = Theme.Texte;
        Font = Theme.Police(9.5f);
        Size = new Size(Theme.S(1100), Theme.S(740));
        MinimumSize = new Size(Theme.S(860), Theme.S(580));
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;

        // The navigation bar is built first because Afficher, reached later through Recevoir,
        // walks the nav list to restyle its buttons.
        ConstruireBarreGauche();
        Controls.Add(contenu);
        Controls.Add(barreGauche);

        pages["bloques"] = PageBloques();
        pages["broyer"] = PageBroyer();
        pages["nettoyage"] = PageNettoyage();
        pages["doublons"] = PageDoublons();
        pages["gros"] = PageGros();
        // Every page starts hidden; Afficher shows exactly one of them.
        foreach (var page in pages.Values)
        {
            page.Visible = false;
            contenu.Controls.Add(page);
        }

        MenuContextuel.Rafraichir();
        // The first request goes through the same path as a request from another instance, so
        // paths given on the command line land in the lists before the window appears.
        Recevoir(demande);
        // When the request has no paths of its own mode, the page is chosen here from its page
        // name, falling back to the blocked-files page.
        if (demande.Chemins.Count == 0) Afficher(demande.Page ?? "bloques");
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs each time the handle is created, so the title bar theme and the message filter
        // apply to the current handle.
        Theme.BarreTitreSombre(Handle);
        // Autorise la relance en administrateur à nous envoyer la ligne de commande.
        ChangeWindowMessageFilterEx(Handle, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
    }

    protected override void WndProc(ref Message m)
    {
        // Only messages that carry the program's own signature in dwData and a non-empty payload
        // are handled. Any other WM_COPYDATA goes on to the default handling.
        if (m.Msg == WM_COPYDATA)
        {
            var data = Marshal.PtrToStructure<Envoi.COPYDATASTRUCT>(m.LParam);
            if (data.dwData == (IntPtr)Envoi.Signature && data.cbData > 0)
            {
                // The payload is copied into a managed array at once, because the sender's buffer
                // is only valid while this message is being handled.
                var octets = new byte[data.cbData];
                Marshal.Copy(data.lpData, octets, 0, data.cbData);
                var demande = Demande.DepuisTexte(Encoding.UTF8.GetString(octets));
                // The request is handled later through BeginInvoke, so the sending instance gets
                // its reply right away instead of waiting while pages change or dialogs open.
                BeginInvoke(new Action(() => Recevoir(demande)));
                // A result of 1 tells the sender that the message was accepted.
                m.Result = (IntPtr)1;
                return;
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>Un clic droit dans l'Explorateur, ou la relance en administrateur.</summary>
    private void Recevoir(Demande demande)
    {
        // A request that carries paths decides the page from its mode, and any page name it holds
        // is ignored. Only "broyer" goes to the shredder list, and every other mode goes to the
        // blocked-files list. Paths given under the other mode go to the other list.
        if (demande.Chemins.Count + demande.Autres.Count > 0)
        {
            var broyer = demande.Mode == "broyer";
            Ajouter(broyer ? lvBroyer : lvBloques, demande.Chemins, broyer);
            Ajouter(broyer ? lvBloques : lvBroyer, demande.Autres, !broyer);
            Afficher(broyer ? "broyer" : "bloques");
        }
        else if (demande.Page != null)
        {
            Afficher(demande.Page);
        }

        // The window is restored from the taskbar and brought forward so the user sees the request
        // that just came in.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        SetForegroundWindow(Handle);
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Files are accepted only on the two pages that have a path list. On any other page the
        // effect stays None, so a drop is refused.
        if ((e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) && (pageActuelle is "bloques" or "broyer"))
            e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Anything dropped that is not a file list is ignored. The shredder list gets sizes
        // computed; the blocked-files list does not.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] chemins) return;
        if (pageActuelle == "broyer") Ajouter(lvBroyer, chemins, true);
        else Ajouter(lvBloques, chemins, false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The question is asked only for a running job and only when the user closes the window.
        // Closing for other reasons, such as Windows shutting down, does not ask.
        if (annulation != null && e.CloseReason == CloseReason.UserClosing)
        {
            if (Question("Un travail est en cours. L'arrêter et fermer le programme ?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // The job is only signalled here. Its worker task sees the token and stops on its own
            // while the form closes.
            annulation.Cancel();
        }
        base.OnFormClosing(e);
    }

    // --- Barre de navigation -------------------------------------------------

    private void ConstruireBarreGauche()
    {
        // The bar's height follows the window through docking; only its width is fixed, before
        // scaling.
        barreGauche.Width = Theme.S(220);

        var logo = new PictureBox
        {
            Image = new Icon(icone, Theme.S(40), Theme.S(40)).ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(Theme.S(20), Theme.S(22), Theme.S(40), Theme.S(40)),
        };
        var nomApp = new Label
        {
            Text = "Suppression\nFacile",
            Font = Theme.Police(12, FontStyle.Bold),
            ForeColor = Theme.Texte,
            Bounds = new Rectangle(Theme.S(68), Theme.S(18), Theme.S(145), Theme.S(50)),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        barreGauche.Controls.Add(logo);
        barreGauche.Controls.Add(nomApp);

        // Buttons start below the logo and name. Each one is 42 scaled pixels high and the step is
        // 48, which leaves a 6-pixel gap.
        var y = Theme.S(96);
        foreach (var (libelle, page) in new[]
        {
            ("🔒   Fichiers bloqués", "bloques"),
            ("🔥   Effacer pour de bon", "broyer"),
            ("🧹   Nettoyage du PC", "nettoyage"),
            ("📑   Doublons", "doublons"),
            ("📦   Gros fichiers", "gros"),
        })
        {
            var bouton = new Button
            {
                Text = libelle,
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.Police(10.5f),
                ForeColor = Theme.TexteDoux,
                BackColor = Theme.Barre,
                Cursor = Cursors.Hand,
                Bounds = new Rectangle(Theme.S(12), y, Theme.S(196), Theme.S(42)),
                Padding = new Padding(Theme.S(10), 0, 0, 0),
                UseVisualStyleBackColor = false,
            };
            bouton.FlatAppearance.BorderSize = 0;
            bouton.FlatAppearance.MouseOverBackColor = Theme.Carte;
            bouton.FlatAppearance.MouseDownBackColor = Theme.CarteSurvol;
            // The lambda captures the page key of its own iteration, so each button opens its own
            // page.
            bouton.Click += (_, _) => Afficher(page);
            barreGauche.Controls.Add(bouton);
            nav.Add((bouton, page));
            y += Theme.S(48);
        }

        var version = new Label
        {
            Text = "Version " + Application.ProductVersion.Split('+')[0],
            ForeColor = Theme.TexteDoux,
            Font = Theme.Police(8.5f),
            Dock = DockStyle.Bottom,
            Height = Theme.S(30),
            TextAlign = ContentAlignment.MiddleCenter,
        };
        barreGauche.Controls.Add(version);

        // Both bottom labels and the relaunch zone are docked to the bottom. The version label was
        // added first, so the admin line or the relaunch button sits just above it.
        if (Program.EstAdmin)
        {
            barreGauche.Controls.Add(new Label
            {
                Text = "✓ Mode administrateur",
                ForeColor = Theme.Vert,
                Font = Theme.Police(9),
                Dock = DockStyle.Bottom,
                Height = Theme.S(30),
                TextAlign = ContentAlignment.MiddleCenter,
            });
        }
        else
        {
            // The button fills a padded panel, so it keeps a 14-pixel margin on the sides and 8
            // above and below, before scaling.
            var passer = new Bouton("Passer en administrateur", false)
            {
                AutoSize = false,
                Dock = DockStyle.Bottom,
                Height = Theme.S(36),
                Margin = Padding.Empty,
                Font = Theme.Police(9),
            };
            // The bool result of PasserAdmin is dropped here; on success the window is already
            // closing.
            passer.Click += (_, _) => PasserAdmin();
            var zone = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(52), Padding = new Padding(Theme.S(14), Theme.S(8), Theme.S(14), Theme.S(8)) };
            zone.Controls.Add(passer);
            barreGauche.Controls.Add(zone);
        }
    }

    private void Afficher(string page)
    {
        // Unknown page names, including one from a command line or another instance, fall back to
        // the blocked-files page.
        if (!pages.ContainsKey(page)) page = "bloques";
        pageActuelle = page;

        foreach (var (bouton, destination) in nav)
        {
            // The active button gets the card colour, full text colour and bold font; all other
            // buttons go back to the bar colour and the dimmed regular font.
            var actif = destination == page;
            bouton.BackColor = actif ? Theme.Carte : Theme.Barre;
            bouton.ForeColor = actif ? Theme.Texte : Theme.TexteDoux;
            bouton.Font = Theme.Police(10.5f, actif ? FontStyle.Bold : FontStyle.Regular);
        }
        foreach (var (nom, controle) in pages) controle.Visible = nom == page;

        // The cleanup page starts a scan by itself only the first time it is opened, when no
        // category has a size yet, and only if no scan (its button is off) or other job is running.
        if (page == "nettoyage" && categories.All(c => c.Taille == null) && annulation == null && btAnalyser.Enabled)
            Analyser();
    }

    private bool PasserAdmin()
    {
        // A running job blocks the relaunch, because closing the window would leave the job half
        // done.
        if (annulation != null)
        {
            Info("Attends que le travail en cours soit fini.");
            return false;
        }
        // The new elevated instance gets the current page and both path lists, so the user finds
        // the same lists there. This window closes only when the relaunch succeeded; otherwise it
        // stays open and false is returned.
        if (!Program.RelancerEnAdmin(pageActuelle, Chemins(lvBloques), Chemins(lvBroyer))) return false;
        Close();
        return true;
    }

    /// <summary>Propose de relancer en administrateur, avec la permission Windows habituelle.</summary>
    private bool ProposerAdmin(string pourquoi)
    {
        // Already elevated: nothing to offer, and false tells the caller that no relaunch
        // happened.
        if (Program.EstAdmin) return false;
        // Because of the && operator, PasserAdmin runs only when the user answers Yes; the result
        // is true only when the window is really closing.
        return Question(pourquoi + "\n\nVeux-tu relancer Suppression Facile en administrateur ? " +
            "Windows va te demander la permission. Ta liste est gardée.") == DialogResult.Yes && PasserAdmin();
    }

    /// <summary>
    /// Message boxes are owned by this window so they stay in front of it. The defaults make a
    /// plain Yes/No question.
    /// </summary>
    private DialogResult Question(string texte, MessageBoxButtons boutons = MessageBoxButtons.YesNo,
        MessageBoxIcon icone = MessageBoxIcon.Question)
        => MessageBox.Show(this, texte, NomProgramme, boutons, icone);

    private void Info(string texte, MessageBoxIcon icone = MessageBoxIcon.Information)
        => MessageBox.Show(this, texte, NomProgramme, MessageBoxButtons.OK, icone);

    // --- Composants communs --------------------------------------------------

    /// <summary>Une liste à colonnes, sombre (la liste de Windows est claire et ne suit pas le thème).</summary>
    private static ListView NouvelleListe(bool cases, int hauteur, params (string Titre, int Largeur)[] colonnes)
    {
        // Lists are full-row, details-view lists. HideSelection is false so the selection stays
        // visible when focus moves to a button such as Remove or Delete.
        var lv = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = cases,
            HideSelection = false,
            BackColor = Theme.Carte,
            ForeColor = Theme.Texte,
            BorderStyle = BorderStyle.None,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = Theme.Police(9.5f),
            Height = Theme.S(hauteur),
            Margin = new Padding(0, 0, 0, Theme.S(10)),
        };
        foreach (var (titre, largeur) in colonnes) lv.Columns.Add(titre, Theme.S(largeur));

        // Owner drawing is turned on only to paint the column headers; rows and cells keep the
        // default drawing through DrawDefault.
        lv.OwnerDraw = true;
        lv.DrawItem += (_, e) => e.DrawDefault = true;
        lv.DrawSubItem += (_, e) => e.DrawDefault = true;
        lv.DrawColumnHeader += (_, e) =>
        {
            // The header cell is filled with the bar colour, and a thin separator line is drawn on
            // its right edge, 4 pixels shorter at each end.
            using (var pinceau = new SolidBrush(Theme.Barre)) e.Graphics.FillRectangle(pinceau, e.Bounds);
            using (var stylo = new Pen(Theme.Bordure)) e.Graphics.DrawLine(stylo, e.Bounds.Right - 1, e.Bounds.Top + 4, e.Bounds.Right - 1, e.Bounds.Bottom - 4);
            // The title text is inset by 6 scaled pixels on each side and shortened with an
            // ellipsis when the column is too narrow.
            var zone = Rectangle.Inflate(e.Bounds, -Theme.S(6), 0);
            TextRenderer.DrawText(e.Graphics, e.Header?.Text, Theme.Police(9, FontStyle.Bold), zone, Theme.TexteDoux,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        // Themes can only be set on a real window handle, so they are applied when the list's
        // handle exists. If the header handle comes back as zero, the header keeps its default
        // look.
        lv.HandleCreated += (_, _) =>
        {
            SetWindowTheme(lv.Handle, "DarkMode_Explorer", null);
            var entete = SendMessage(lv.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
            if (entete != IntPtr.Zero) SetWindowTheme(entete, "DarkMode_ItemsView", null);
        };
        // Une colonne qui suit la largeur de la liste.
        lv.Resize += (_, _) =>
        {
            // A list with no columns has nothing to stretch.
            if (lv.Columns.Count == 0) return;
            var autres = lv.Columns.Cast<ColumnHeader>().Take(lv.Columns.Count - 1).Sum(f => f.Width);
            // The last column takes the width left by the others, minus 2 pixels, but never less
            // than 80 scaled pixels. With a client width of 800 and other columns totalling 530,
            // it becomes 268.
            lv.Columns[lv.Columns.Count - 1].Width = Math.Max(Theme.S(80), lv.ClientSize.Width - autres - 2);
        };
        return lv;
    }

    /// <summary>
    /// Each row's Tag holds its full path as a string; every row added in this file sets it, so the
    /// cast holds.
    /// </summary>
    private static List<string> Chemins(ListView lv) => lv.Items.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToList();

    /// <summary>Ajoute des chemins à une liste, sans doublons.</summary>
    private void Ajouter(ListView lv, IEnumerable<string> chemins, bool avecTaille)
    {
        // Duplicates are found by full path, ignoring case, against both the rows already listed
        // and the paths added earlier in the same call.
        var dejaLa = new HashSet<string>(Chemins(lv), StringComparer.OrdinalIgnoreCase);
        lv.BeginUpdate();
        foreach (var brut in chemins)
        {
            string chemin;
            // A path that GetFullPath rejects (bad characters, too long, and so on) is skipped
            // without a message.
            try { chemin = Path.GetFullPath(brut); } catch { continue; }
            if (!dejaLa.Add(chemin)) continue;
            var estDossier = Directory.Exists(chemin);
            // The trailing backslash is removed first so a folder given as "D:\Photos\" shows the
            // name "Photos" and the location "D:\". When the name comes out empty, the full path
            // is shown instead.
            var nom = Path.GetFileName(chemin.TrimEnd('\\'));
            if (nom.Length == 0) nom = chemin;
            var ligne = new ListViewItem((estDossier ? "📁 " : "") + nom) { Tag = chemin };
            ligne.SubItems.Add(Path.GetDirectoryName(chemin.TrimEnd('\\')) ?? "");
            // The third column holds either the size (shredder list) or the state (blocked-files
            // list); Etat rewrites the same column later.
            ligne.SubItems.Add(avecTaille ? "…" : "À supprimer");
            lv.Items.Add(ligne);

            // Sizes are computed on a worker task so a large folder does not freeze the window;
            // the row shows "…" until then.
            if (avecTaille)
                _ = Task.Run(() => Broyeur.Taille(chemin)).ContinueWith(t =>
                {
                    // The continuation runs on the UI thread. It does nothing if the list was
                    // disposed or the row was removed from it in the meantime.
                    if (lv.IsDisposed || ligne.ListView == null) return;
                    ligne.SubItems[2].Text = Recherche.Taille(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        lv.EndUpdate();
    }

    /// <summary>
    /// Writes the third column and colours the whole row; without a colour the row goes back to
    /// normal text colour.
    /// </summary>
    private static void Etat(ListViewItem ligne, string etat, Color? couleur = null)
    {
        ligne.SubItems[2].Text = etat;
        ligne.ForeColor = couleur ?? Theme.Texte;
    }

    /// <summary>Choisit des fichiers ou un dossier (on ne suit pas à l'intérieur des liens).</summary>
    private string[]? ChoisirFichiers()
    {
        // With DereferenceLinks off, picking a shortcut returns the shortcut file itself and not
        // the file it points to.
        using var dlg = new OpenFileDialog { Multiselect = true, Title = "Choisis les fichiers", DereferenceLinks = false };
        // Cancel returns null, and callers then add nothing.
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileNames : null;
    }

    private string? ChoisirDossier(string titre, string? depart = null)
    {
        using var dlg = new FolderBrowserDialog { Description = titre };
        // An empty starting path lets the dialog open at its own default place.
        dlg.SelectedPath = depart ?? "";
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
    }

    private static Ligne LigneAvec(string titre, string description, Control droite)
        => new(titre, description, droite);

    private static Interrupteur NouvelInterrupteur(bool actif)
    {
        var i = new Interrupteur { Actif = actif };
        // This first handler flips the switch. Handlers added later by a caller run after it and
        // therefore see the new state.
        i.Bascule += (_, _) => i.Actif = !i.Actif;
        return i;
    }

    private static ComboBox Choix(int largeur, params string[] options)
    {
        var box = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Theme.S(largeur),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.CarteSurvol,
            ForeColor = Theme.Texte,
            Font = Theme.Police(9.5f),
        };
        box.Items.AddRange(options);
        // The first option is selected so SelectedIndex is never -1; callers that want another
        // default set it afterwards.
        if (options.Length > 0) box.SelectedIndex = 0;
        return box;
    }

    private static void Ouvrir(string chemin)
    {
        // Explorer opens the containing folder with the file selected. Failures to start it are
        // ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{chemin}\""); }
        catch { }
    }

    // --- Fichiers bloqués ----------------------------------------------------

    private Control PageBloques()
    {
        var page = new Liste();
        page.Controls.Add(new Titre("Fichiers bloqués", 20));
        page.Controls.Add(new Paragraphe("Pour les fichiers et dossiers que Windows refuse de supprimer " +
            "(« le fichier est ouvert dans un autre programme », « accès refusé »). Ajoute-les ici, glisse-les dans la fenêtre, " +
            "ou fais un clic droit dessus dans l'Explorateur."));

        var ajouterFichiers = new Bouton("Ajouter des fichiers", false);
        // Picked files go to the blocked-files list without sizes; the state column shows "À
        // supprimer" until an action runs.
        ajouterFichiers.Click += (_, _) => { var f = ChoisirFichiers(); if (f != null) Ajouter(lvBloques, f, false); };
        var ajouterDossier = new Bouton("Ajouter un dossier", false);
        ajouterDossier.Click += (_, _) =>
        {
            var d = ChoisirDossier("Choisis le dossier à supprimer");
            if (d != null) Ajouter(lvBloques, new[] { d }, false);
        };
        var retirer = new Bouton("Retirer de la liste", false);
        // Only the rows are removed; the files on disk are not touched.
        retirer.Click += (_, _) => { foreach (ListViewItem i in lvBloques.SelectedItems) i.Remove(); };
        var vider = new Bouton("Vider la liste", false);
        vider.Click += (_, _) => lvBloques.Items.Clear();
        page.Controls.Add(new Rangee(ajouterFichiers, ajouterDossier, retirer, vider));

        lvBloques = NouvelleListe(false, 250,
            ("Nom", 230), ("Emplacement", 300), ("État", 200));
        lvBloques.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) foreach (ListViewItem i in lvBloques.SelectedItems) i.Remove();
        };
        page.Controls.Add(lvBloques);

        // The switch starts on, so by default deletions on this page go to the recycle bin.
        intCorbeille = NouvelInterrupteur(true);
        page.Controls.Add(LigneAvec("Mettre à la corbeille",
            "Si c'est possible, les fichiers vont à la corbeille : tu peux encore changer d'idée. " +
            "Sinon, ils sont supprimés pour de bon.", intCorbeille));

        var supprimer = new Bouton("Supprimer", true);
        supprimer.Click += (_, _) => SupprimerBloques();
        var voirQui = new Bouton("Voir qui bloque", false);
        voirQui.Click += (_, _) => VoirQuiBloque();
        var plusTard = new Bouton("Supprimer au prochain démarrage", false);
        plusTard.Click += (_, _) => SupprimerAuDemarrage();
        page.Controls.Add(new Rangee(supprimer, voirQui, plusTard));

        page.Controls.Add(new Titre("Clic droit de l'Explorateur", 13, 14));
        var intMenu = NouvelInterrupteur(MenuContextuel.Actif);
        // This handler runs after the one added by NouvelInterrupteur, so intMenu.Actif already
        // holds the new state. If changing the Explorer menu fails, the switch is flipped back so
        // it matches the real state again.
        intMenu.Bascule += (_, _) =>
        {
            try { MenuContextuel.Activer(intMenu.Actif); }
            catch (Exception ex) { intMenu.Actif = !intMenu.Actif; Info("Impossible de changer le clic droit : " + ex.Message, MessageBoxIcon.Warning); }
        };
        page.Controls.Add(LigneAvec("Ajouter Suppression Facile au clic droit",
            "Ajoute « Supprimer avec Suppression Facile » et « Effacer pour de bon » " +
            "quand tu fais un clic droit sur un fichier ou un dossier. Sur Windows 11, ces choix sont dans « Afficher d'autres options ».", intMenu));
        return page;
    }

    /// <summary>Les lignes sélectionnées, ou toutes les lignes si rien n'est sélectionné.</summary>
    private List<ListViewItem> ItemsBloques()
        => (lvBloques.SelectedItems.Count > 0 ? lvBloques.SelectedItems.Cast<ListViewItem>() : lvBloques.Items.Cast<ListViewItem>()).ToList();

    private async void VoirQuiBloque()
    {
        // Works on the selected rows, or on all rows when nothing is selected.
        var items = ItemsBloques();
        if (items.Count == 0) { Info("Ajoute d'abord des fichiers ou des dossiers."); return; }
        Cursor = Cursors.WaitCursor;
        // Rows are checked one at a time, awaiting each check, so every row's state is updated as
        // soon as its answer is known.
        foreach (var item in items)
        {
            var chemin = (string)item.Tag!;
            if (!File.Exists(chemin) && !Directory.Exists(chemin))
            {
                Etat(item, "Introuvable", Theme.TexteDoux);
                continue;
            }
            Etat(item, "Vérification…");
            // Asking which programs hold the path runs on a worker task so the window keeps
            // painting.
            var bloqueurs = await Task.Run(() => Verrous.QuiBloque(new[] { chemin }));
            Etat(item, bloqueurs.Count == 0 ? "Libre (rien ne le bloque)" : "Bloqué par " + string.Join(", ", bloqueurs),
                bloqueurs.Count == 0 ? Theme.Vert : Theme.Jaune);
        }
        Cursor = Cursors.Default;
    }

    private async void SupprimerBloques()
    {
        var items = ItemsBloques();
        if (items.Count == 0) { Info("Ajoute d'abord des fichiers ou des dossiers à supprimer."); return; }
        // The switch is read once, so flipping it during the run does not change how the remaining
        // rows are deleted.
        var corbeille = intCorbeille.Actif;
        // Only permanent deletion asks for confirmation; the recycle bin can be undone.
        if (!corbeille && Question($"Supprimer pour de bon {items.Count} élément(s) ? Ils n'iront pas à la corbeille.",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        Cursor = Cursors.WaitCursor;
        // Paths that need administrator rights are collected here, so the relaunch is offered once
        // at the end instead of once per row.
        var aRelancer = new List<string>();
        foreach (var item in items)
        {
            var chemin = (string)item.Tag!;
            if (!File.Exists(chemin) && !Directory.Exists(chemin)) { Etat(item, "Déjà parti", Theme.TexteDoux); continue; }

            // Paths that Verrous.Protege refuses are never deleted; the reason is shown and the
            // row is marked Refused.
            var refus = Verrous.Protege(chemin);
            if (refus != null) { Etat(item, "Refusé", Theme.Accent); Info(chemin + "\n\n" + refus, MessageBoxIcon.Warning); continue; }

            // Qu'est-ce qui l'ouvre ? On le dit, et on propose de le fermer.
            Etat(item, "Vérification…");
            var bloqueurs = await Task.Run(() => Verrous.QuiBloque(new[] { chemin }));
            if (bloqueurs.Count > 0)
            {
                var liste = string.Join("\n", bloqueurs.Select(b => "• " + b));
                if (Question($"{Path.GetFileName(chemin)} est ouvert dans :\n\n{liste}\n\n" +
                    "Fermer ce(s) programme(s) pour pouvoir supprimer ?\nCe qui n'est pas enregistré dans ces programmes sera perdu.",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    Etat(item, "Bloqué par " + string.Join(", ", bloqueurs), Theme.Jaune);
                    continue;
                }
                Etat(item, "Fermeture des programmes…");
                // Verrous.Fermer returns a message for each program it could not close. An empty
                // list means every program holding the file was closed.
                var fermes = await Task.Run(() => Verrous.Fermer(bloqueurs));
                // When not elevated, any "accès refusé" message sends the row to the administrator
                // list instead of trying a delete that would fail.
                if (fermes.Count > 0 && !Program.EstAdmin && fermes.Any(p => p.Contains("accès refusé")))
                {
                    aRelancer.Add(chemin);
                    Etat(item, "Il faut le mode administrateur", Theme.Jaune);
                    continue;
                }
                // Ceux qui refusent (antivirus, processus protégés) : on le dit.
                if (fermes.Count > 0) Info(string.Join("\n", fermes), MessageBoxIcon.Warning);
            }

            Etat(item, "Suppression…");
            // Essayer returns null on success, "corbeille" when the recycle bin refused, "acces"
            // for access denied, or the error message in other cases.
            var erreur = await Task.Run(() => Essayer(chemin, corbeille));
            if (erreur == null) { Etat(item, corbeille ? "Mis à la corbeille ✓" : "Supprimé ✓", Theme.Vert); continue; }

            // La corbeille refuse si le fichier est trop gros ou sur une clé USB.
            if (erreur == "corbeille")
            {
                if (Question($"{Path.GetFileName(chemin)} ne peut pas aller à la corbeille (trop gros, ou sur une clé USB / un disque réseau).\n\n" +
                    "Le supprimer pour de bon ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Etat(item, "Pas supprimé", Theme.TexteDoux);
                    continue;
                }
                // Second try after the user agrees: same path, permanent deletion this time.
                erreur = await Task.Run(() => Essayer(chemin, false));
                if (erreur == null) { Etat(item, "Supprimé ✓", Theme.Vert); continue; }
            }

            // Access denied is reached either from the first try, or from the permanent retry
            // after the bin refused.
            if (erreur == "acces")
            {
                if (!Program.EstAdmin) { aRelancer.Add(chemin); Etat(item, "Il faut le mode administrateur", Theme.Jaune); continue; }
                // On reprend les droits, on retire la protection qui empêche d'écrire, et on réessaie.
                Etat(item, "Prise de possession…");
                // Errors while taking ownership are ignored; the next delete attempt decides the
                // outcome.
                await Task.Run(() => { try { Verrous.PrendrePossession(chemin); } catch { } });
                erreur = await Task.Run(() => Essayer(chemin, false));
                if (erreur == null) { Etat(item, "Supprimé ✓", Theme.Vert); continue; }
            }

            // Encore bloqué : on propose de le supprimer au démarrage, avant tout le reste.
            if (Question($"{Path.GetFileName(chemin)} est encore bloqué ({erreur}).\n\n" +
                "Le supprimer au prochain démarrage du PC, avant que les programmes s'ouvrent ?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ProgrammerDemarrage(item, aRelancer);
            else
                Etat(item, "Pas supprimé : " + erreur, Theme.Accent);
        }
        Cursor = Cursors.Default;
        // The relaunch offer carries the number of rows that need rights; ProposerAdmin keeps the
        // lists through PasserAdmin.
        if (aRelancer.Count > 0)
            ProposerAdmin($"{aRelancer.Count} élément(s) sont protégés par Windows : il faut les droits d'administrateur pour les supprimer.");
    }

    /// <summary>Null si ça a marché, sinon une cause : "corbeille", "acces" ou pourquoi ça a échoué.</summary>
    private static string? Essayer(string chemin, bool corbeille)
    {
        // With the recycle bin, a refusal by Corbeille.Envoyer maps to "corbeille" so the caller
        // can offer permanent deletion.
        if (corbeille) return Corbeille.Envoyer(new[] { chemin }) ? null : "corbeille";
        try { Verrous.SupprimerDefinitif(chemin); return null; }
        catch (UnauthorizedAccessException) { return "acces"; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return File.Exists(chemin) || Directory.Exists(chemin) ? e.Message : null; }
        catch (Exception e) { return e.Message; }
    }

    private void SupprimerAuDemarrage()
    {
        var items = ItemsBloques();
        if (items.Count == 0) { Info("Ajoute d'abord des fichiers ou des dossiers."); return; }
        // Deletion at startup is permanent, so it always asks, whatever the recycle-bin switch
        // says.
        if (Question($"Supprimer {items.Count} élément(s) au prochain démarrage du PC ? Ils seront supprimés pour de bon (pas de corbeille).",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        var aRelancer = new List<string>();
        // The same helper as the delete flow, so refusals, the administrator requirement and
        // errors are handled the same way.
        foreach (var item in items) ProgrammerDemarrage(item, aRelancer);
        if (aRelancer.Count > 0)
            ProposerAdmin("Pour supprimer au démarrage, Windows demande les droits d'administrateur.");
        else
            Info("C'est noté. Les fichiers disparaîtront au prochain redémarrage du PC.");
    }

    private void ProgrammerDemarrage(ListViewItem item, List<string> aRelancer)
    {
        var chemin = (string)item.Tag!;
        // The check order is: refused paths first, then the administrator requirement, then the
        // registration itself. A refused path therefore never lands in the administrator list.
        var refus = Verrous.Protege(chemin);
        if (refus != null) { Etat(item, "Refusé", Theme.Accent); Info(refus, MessageBoxIcon.Warning); return; }
        if (!Program.EstAdmin) { aRelancer.Add(chemin); Etat(item, "Il faut le mode administrateur", Theme.Jaune); return; }
        try
        {
            // Rows are only marked; the file stays until the next restart.
            Verrous.AuDemarrage(chemin);
            Etat(item, "Au prochain démarrage ✓", Theme.Vert);
        }
        catch (Exception e) { Etat(item, "Erreur : " + Verrous.Message(e), Theme.Accent); }
    }

    // --- Effacer pour de bon -------------------------------------------------

    private Control PageBroyer()
    {
        var page = new Liste();
        page.Controls.Add(new Titre("Effacer pour de bon", 20));
        page.Controls.Add(new Paragraphe("Quand on supprime un fichier normalement, il reste sur le disque et un programme " +
            "de récupération peut le retrouver. Ici, le contenu est d'abord écrasé, puis le nom est effacé : plus personne ne peut le récupérer. " +
            "Il n'y a pas de corbeille."));

        var ajouterFichiers = new Bouton("Ajouter des fichiers", false);
        ajouterFichiers.Click += (_, _) => { var f = ChoisirFichiers(); if (f != null) Ajouter(lvBroyer, f, true); };
        var ajouterDossier = new Bouton("Ajouter un dossier", false);
        ajouterDossier.Click += (_, _) =>
        {
            var d = ChoisirDossier("Choisis le dossier à effacer pour de bon");
            if (d != null) Ajouter(lvBroyer, new[] { d }, true);
        };
        var retirer = new Bouton("Retirer de la liste", false);
        retirer.Click += (_, _) => { foreach (ListViewItem i in lvBroyer.SelectedItems) i.Remove(); };
        page.Controls.Add(new Rangee(ajouterFichiers, ajouterDossier, retirer));

        lvBroyer = NouvelleListe(false, 200,
            ("Nom", 230), ("Emplacement", 300), ("Taille", 160));
        lvBroyer.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) foreach (ListViewItem i in lvBroyer.SelectedItems) i.Remove();
        };
        page.Controls.Add(lvBroyer);

        // Maps to 1, 3 or 7 passes in BroyerListe. The middle option is preselected, so 3 passes
        // is the default.
        cbPasses = Choix(260, "1 passage (rapide)", "3 passages (recommandé)", "7 passages (très sûr, lent)");
        cbPasses.SelectedIndex = 1;
        page.Controls.Add(LigneAvec("Nombre de passages",
            "Combien de fois le contenu est écrasé. Un seul passage suffit déjà " +
            "sur les disques modernes.", cbPasses));

        btBroyer = new Bouton("Effacer pour de bon", true);
        btBroyer.Click += (_, _) => BroyerListe();
        btArreterBroyer = new Bouton("Arrêter", false) { Enabled = false };
        // The Stop button starts disabled; Occupe turns it on while a job runs on this page.
        btArreterBroyer.Click += (_, _) => annulation?.Cancel();
        page.Controls.Add(new Rangee(btBroyer, btArreterBroyer));

        jaugeBroyer = new Jauge { BackColor = Theme.Fond, Margin = new Padding(0, Theme.S(4), 0, Theme.S(8)) };
        page.Controls.Add(jaugeBroyer);
        etatBroyer = new Paragraphe("");
        page.Controls.Add(etatBroyer);

        page.Controls.Add(new Titre("Effacer l'espace libre", 13, 14));
        page.Controls.Add(new Paragraphe("Les fichiers que tu as déjà supprimés avant (même avec la corbeille vidée) " +
            "peuvent encore être récupérés. Ceci écrase toute la place libre du disque. Tes fichiers actuels ne sont pas touchés. " +
            "Ça peut prendre un bon moment."));

        cbDisques = Choix(260);
        // Only drives that are ready and are fixed or removable are listed; network and optical
        // drives are left out.
        foreach (var disque in DriveInfo.GetDrives().Where(d => d.IsReady &&
            (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)))
        {
            var nom = string.IsNullOrWhiteSpace(disque.VolumeLabel) ? "" : " " + disque.VolumeLabel;
            // Each entry starts with the drive name without its backslash, such as "C:".
            // EffacerEspaceLibre reads those first two characters back.
            cbDisques.Items.Add($"{disque.Name.TrimEnd('\\')}{nom} ({Recherche.Taille(disque.AvailableFreeSpace)} libres)");
        }
        if (cbDisques.Items.Count > 0) cbDisques.SelectedIndex = 0;
        page.Controls.Add(LigneAvec("Disque", "Le disque dont la place libre sera écrasée.", cbDisques));

        btEspace = new Bouton("Effacer l'espace libre", false);
        btEspace.Click += (_, _) => EffacerEspaceLibre();
        page.Controls.Add(new Rangee(btEspace));
        page.Controls.Add(new Paragraphe("Bon à savoir : sur un disque SSD, le disque lui-même déplace les données ; " +
            "l'effacement n'y est jamais garanti à 100 %. Pour un SSD, le plus sûr est de chiffrer le disque avec BitLocker.",
            Theme.TexteDoux, 8.5f));
        return page;
    }

    /// <summary>
    /// Disables the given buttons while a job runs and enables them again after. The Stop button is
    /// enabled only when this page is the one being shown at the moment of the call.
    /// </summary>
    private void Occupe(bool oui, params Control[] boutons)
    {
        foreach (var b in boutons) b.Enabled = !oui;
        btArreterBroyer.Enabled = oui && pageActuelle == "broyer";
    }

    private async void BroyerListe()
    {
        // A second click while a job runs does nothing.
        if (annulation != null) return;
        var items = lvBroyer.Items.Cast<ListViewItem>().ToList();
        if (items.Count == 0) { Info("Ajoute d'abord des fichiers ou des dossiers à effacer."); return; }

        // On refuse les éléments protégés, avant d'écraser quoi que ce soit.
        foreach (var item in items.ToList())
        {
            var refus = Verrous.Protege((string)item.Tag!);
            if (refus != null) { Info($"{item.Tag}\n\n{refus}", MessageBoxIcon.Warning); items.Remove(item); Etat(item, "Refusé", Theme.Accent); }
        }
        if (items.Count == 0) return;

        if (Question($"Effacer pour de bon {items.Count} élément(s) ?\n\nIls ne pourront JAMAIS être récupérés, " +
            "même pas par la corbeille.", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // Index 0 gives 1 pass, 2 gives 7, and 1 or anything else gives 3.
        int passes = cbPasses.SelectedIndex switch { 0 => 1, 2 => 7, _ => 3 };
        annulation = new CancellationTokenSource();
        var ct = annulation.Token;
        Occupe(true, btBroyer, btEspace);

        // Sizes are computed again here on a worker task, since those shown in the list may still
        // be "…".
        var tailles = await Task.Run(() => items.Select(i => Broyeur.Taille((string)i.Tag!)).ToList());
        // The total counts every pass, because each pass rewrites the content; the minimum of 1
        // avoids dividing by zero for empty files. For 100 MB and 3 passes the total is 300 MB.
        var total = Math.Max(1, tailles.Sum() * passes);
        long fait = 0;
        int ok = 0; var erreurs = new List<string>();
        // Progress was created on the UI thread, so the callback runs there and fait is only
        // changed on that thread. With a 300 MB total, 150 MB written gives a gauge of 50.
        IProgress<long> progression = new Progress<long>(n =>
        {
            fait += n;
            jaugeBroyer.Valeur = (int)(fait * 100 / total);
        });

        try
        {
            foreach (var item in items)
            {
                var chemin = (string)item.Tag!;
                Etat(item, "Effacement…");
                etatBroyer.Text = $"Effacement de {Path.GetFileName(chemin)}…";
                string? erreur;
                try
                {
                    // Broyeur.Broyer reports the bytes written, which add up in fait.
                    await Task.Run(() => Broyeur.Broyer(chemin, passes, n => progression.Report(n), ct));
                    erreur = null;
                }
                catch (OperationCanceledException) { throw; }
                catch (UnauthorizedAccessException) { erreur = "accès refusé"; }
                catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33) { erreur = "ouvert dans un autre programme"; }
                catch (Exception e) { erreur = Verrous.Message(e); }

                // Shredded rows leave the list; failed rows stay with the reason in the third
                // column.
                if (erreur == null) { item.Remove(); ok++; }
                else { Etat(item, "Pas effacé : " + erreur, Theme.Accent); erreurs.Add($"• {Path.GetFileName(chemin)} : {erreur}"); }
            }
            jaugeBroyer.Valeur = 100;
            etatBroyer.ForeColor = erreurs.Count == 0 ? Theme.Vert : Theme.Jaune;
            etatBroyer.Text = $"{ok} élément(s) effacé(s) pour de bon." + (erreurs.Count > 0 ? $" {erreurs.Count} n'ont pas pu l'être." : "");
            // At most 15 failures are listed in the message box; the status line gives the full
            // count.
            if (erreurs.Count > 0)
                Info("Certains éléments n'ont pas pu être effacés :\n\n" + string.Join("\n", erreurs.Take(15)) +
                    "\n\nS'ils sont ouverts dans un programme, va dans « Fichiers bloqués » et clique sur « Voir qui bloque ».",
                    MessageBoxIcon.Warning);
        }
        catch (OperationCanceledException)
        {
            etatBroyer.ForeColor = Theme.Jaune;
            etatBroyer.Text = $"Arrêté. {ok} élément(s) effacé(s) avant l'arrêt. Le fichier en cours a pu être abîmé.";
        }
        finally
        {
            // Cleared before Occupe so another job can start as soon as the buttons come back.
            annulation = null;
            Occupe(false, btBroyer, btEspace);
        }
    }

    private async void EffacerEspaceLibre()
    {
        // Nothing happens while a job runs, or when no drive is selected.
        if (annulation != null || cbDisques.SelectedItem is not string choix) return;
        // The combo text starts with the drive name, for example "C: Data (12 Go libres)". The
        // first two characters give "C:", and GetPathRoot makes the root "C:\" ("/" under Mono).
        var racine = Path.GetPathRoot(choix[..2] + Path.DirectorySeparatorChar)!;
        if (Question($"Écraser toute la place libre du disque {choix[..2]} ?\n\nTes fichiers ne sont pas touchés. " +
            "Le disque va se remplir pendant un moment, puis la place revient. Évite de télécharger ou " +
            "d'enregistrer de gros fichiers pendant ce temps.", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The same token and busy state as shredding, so this job and the shredding job cannot run
        // at the same time.
        annulation = new CancellationTokenSource();
        var ct = annulation.Token;
        Occupe(true, btBroyer, btEspace);
        etatBroyer.ForeColor = Theme.TexteDoux;
        etatBroyer.Text = $"Effacement de l'espace libre de {choix[..2]}…";
        // The worker reports a percentage; the gauge and the status text show the same value.
        IProgress<int> progression = new Progress<int>(v =>
        {
            jaugeBroyer.Valeur = v;
            etatBroyer.Text = $"Effacement de l'espace libre de {choix[..2]} : {v} %";
        });

        try
        {
            // The result is the number of bytes overwritten, shown in the final message.
            var libere = await Task.Run(() => Broyeur.EffacerEspaceLibre(racine, v => progression.Report(v), ct));
            jaugeBroyer.Valeur = 100;
            etatBroyer.ForeColor = Theme.Vert;
            etatBroyer.Text = $"Terminé : {Recherche.Taille(libere)} d'espace libre écrasés sur {choix[..2]}. " +
                "Les anciens fichiers supprimés ne peuvent plus être récupérés.";
        }
        catch (OperationCanceledException)
        {
            etatBroyer.ForeColor = Theme.Jaune;
            etatBroyer.Text = "Arrêté. La place libre est revenue.";
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied turns into a relaunch offer instead of an error message. The job is
            // over, so its token is cleared first, or PasserAdmin would refuse to relaunch.
            etatBroyer.Text = "";
            annulation = null;
            ProposerAdmin($"Windows refuse d'écrire sur {choix[..2]} sans les droits d'administrateur.");
        }
        catch (Exception e) { etatBroyer.ForeColor = Theme.Accent; etatBroyer.Text = "Erreur : " + e.Message; }
        finally
        {
            annulation = null;
            Occupe(false, btBroyer, btEspace);
        }
    }

    // --- Nettoyage du PC -----------------------------------------------------

    private Control PageNettoyage()
    {
        // Layout: a title, an intro, the total line, the action buttons, then one row per cleanup
        // category.
        var page = new Liste();
        page.Controls.Add(new Titre("Nettoyage du PC", 20));
        page.Controls.Add(new Paragraphe("Enlève les fichiers qui ne servent plus et prennent de la place. " +
            "Tes documents, photos et programmes ne sont jamais touchés."));

        // This line shows the total that can be freed, "Analyse…" while measuring, or the result
        // of the last cleanup.
        etatNettoyage = new Paragraphe("", Theme.Texte, 11);
        page.Controls.Add(etatNettoyage);

        btAnalyser = new Bouton("Analyser de nouveau", false);
        btAnalyser.Click += (_, _) => Analyser();
        btNettoyer = new Bouton("Nettoyer", true);
        btNettoyer.Click += (_, _) => Nettoyer();
        page.Controls.Add(new Rangee(btNettoyer, btAnalyser));

        // Categories are built once here; Analyser and Nettoyer then work on these same objects.
        categories = Nettoyage.Categories();
        foreach (var c in categories)
        {
            // Built directly, not through NouvelInterrupteur, because this handler decides itself
            // whether to flip the switch.
            var interrupteur = new Interrupteur { Actif = c.Choisie };
            var ligne = new Ligne(c.Nom, c.Description, interrupteur,
                c.Admin && !Program.EstAdmin ? new[] { ("ADMINISTRATEUR", Theme.Jaune) } : Array.Empty<(string, Color)>());
            interrupteur.Bascule += (_, _) =>
            {
                // Pas de droits administrateur : on le propose au lieu de refuser tout seul
                // (Windows demande la permission comme n'importe quel programme).
                if (!interrupteur.Actif && c.Admin && !Program.EstAdmin)
                {
                    ProposerAdmin($"« {c.Nom} » est dans un dossier de Windows : il faut les droits d'administrateur.");
                    return;
                }
                interrupteur.Actif = !interrupteur.Actif;
                // The choice is stored on the category itself, which MajTotal and Nettoyer read.
                c.Choisie = interrupteur.Actif;
                MajTotal();
            };
            lignesCategories[c] = ligne;
            page.Controls.Add(ligne);
        }
        return page;
    }

    private void MajTotal()
    {
        // Adds the sizes of the chosen categories; unmeasured sizes count as 0. For example 1.2 GB
        // and 300 MB chosen gives 1.5 GB.
        var total = categories.Where(c => c.Choisie).Sum(c => c.Taille ?? 0);
        etatNettoyage.ForeColor = Theme.Texte;
        // While any category is unmeasured, the text stays "Analyse…" and no partial total is
        // shown.
        etatNettoyage.Text = categories.Any(c => c.Taille == null) ? "Analyse…" : Recherche.Taille(total) + " peuvent être libérés.";
    }

    /// <summary>
    /// The optional text replaces the total once measuring ends; Nettoyer uses it to show what was
    /// freed.
    /// </summary>
    private async void Analyser(string? resultat = null)
    {
        // This job does not set annulation. It only disables its buttons, which is why Afficher
        // also checks btAnalyser.Enabled before starting one.
        if (annulation != null) return;
        btAnalyser.Enabled = btNettoyer.Enabled = false;
        // All sizes are reset first, so MajTotal shows "Analyse…" until every category has been
        // measured again.
        foreach (var c in categories) c.Taille = null;
        MajTotal();

        foreach (var c in categories)
        {
            var ligne = lignesCategories[c];
            ligne.Description = c.Description + "\nAnalyse…";
            // Categories are measured one after another on a worker task; a category whose measure
            // throws counts as 0.
            c.Taille = await Task.Run(() => { try { return c.Mesurer(); } catch { return 0L; } });
            ligne.Description = c.Description + "\n" + (c.Taille > 0 ? Recherche.Taille(c.Taille.Value) : "Rien à enlever");
            (ligne.Parent as Liste)?.Ajuster();
        }
        MajTotal();
        if (resultat != null)
        {
            etatNettoyage.ForeColor = Theme.Vert;
            etatNettoyage.Text = resultat;
        }

        btAnalyser.Enabled = btNettoyer.Enabled = true;
    }

    private async void Nettoyer()
    {
        if (annulation != null) return;
        // Administrator categories are skipped when not elevated, even if they are chosen.
        var choisies = categories.Where(c => c.Choisie && (!c.Admin || Program.EstAdmin)).ToList();
        if (choisies.Count == 0) { Info("Choisis au moins une sorte de fichiers à enlever.", MessageBoxIcon.Information); return; }
        // The confirmation appears only when the recycle bin is one of the chosen categories and
        // is not empty.
        if (choisies.Any(c => c.Nom == "Corbeille") && Corbeille.Taille().Octets > 0 &&
            Question("La corbeille va être vidée pour de bon. Continuer ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        annulation = new CancellationTokenSource();
        var ct = annulation.Token;
        btAnalyser.Enabled = btNettoyer.Enabled = false;
        long libere = 0;
        try
        {
            foreach (var c in choisies)
            {
                etatNettoyage.ForeColor = Theme.TexteDoux;
                etatNettoyage.Text = "Nettoyage : " + c.Nom + "…";
                // Categories are cleaned in order and the freed bytes add up. A category that
                // fails counts as 0 and the rest go on; only cancellation stops the run.
                libere += await Task.Run(() =>
                {
                    try { return c.Nettoyer(ct); }
                    catch (OperationCanceledException) { throw; }
                    catch { return 0L; }
                });
            }
        }
        catch (OperationCanceledException) { }
        finally { annulation = null; }
        btAnalyser.Enabled = btNettoyer.Enabled = true;
        // The sizes are measured again after cleaning, and the final text replaces the total with
        // the amount freed.
        Analyser(Recherche.Taille(libere) + " libérés ✓  Les fichiers utilisés par des programmes ouverts sont restés.");
    }

    // --- Doublons ------------------------------------------------------------

    private Control PageDoublons()
    {
        var page = new Liste();
        page.Controls.Add(new Titre("Doublons", 20));
        page.Controls.Add(new Paragraphe("Trouve les fichiers qui sont en double (exactement le même contenu, même si le nom est différent). " +
            "Les copies cochées vont à la corbeille : tu peux toujours les récupérer."));

        var choisirDossier = new Bouton("Choisir…", false);
        // The row's description shows the chosen folder and is updated when a new one is picked.
        ligneDossierDoublons = LigneAvec("Dossier à fouiller", dossierDoublons, choisirDossier);
        choisirDossier.Click += (_, _) =>
        {
            var d = ChoisirDossier("Dans quel dossier chercher les doublons ?", dossierDoublons);
            // The row is already on the page when the click happens, so its parent is the page and
            // the layout can be adjusted for the new text.
            if (d != null) { dossierDoublons = d; ligneDossierDoublons.Description = d; ((Liste)ligneDossierDoublons.Parent!).Ajuster(); }
        };
        page.Controls.Add(ligneDossierDoublons);

        btDoublons = new Bouton("Chercher les doublons", true);
        btDoublons.Click += (_, _) => ChercherDoublons();
        var arreterD = new Bouton("Arrêter", false);
        // The Stop button cancels whichever job currently holds annulation.
        arreterD.Click += (_, _) => annulation?.Cancel();
        page.Controls.Add(new Rangee(btDoublons, arreterD));

        etatDoublons = new Paragraphe("");
        page.Controls.Add(etatDoublons);

        lvDoublons = NouvelleListe(true, 320,
            ("Nom", 230), ("Emplacement", 330), ("Taille", 90), ("Modifié", 130));
        // Double-click and the Open Location button both open Explorer on the focused row's file.
        lvDoublons.DoubleClick += (_, _) => { if (lvDoublons.FocusedItem?.Tag is string c) Ouvrir(c); };
        page.Controls.Add(lvDoublons);

        var cocher = new Bouton("Cocher les copies (garder la plus ancienne)", false);
        cocher.Click += (_, _) => CocherCopies();
        var toutDecocher = new Bouton("Tout décocher", false);
        toutDecocher.Click += (_, _) => { foreach (ListViewItem i in lvDoublons.Items) i.Checked = false; };
        var ouvrirDossierD = new Bouton("Ouvrir l'emplacement", false);
        ouvrirDossierD.Click += (_, _) => { if (lvDoublons.FocusedItem?.Tag is string c) Ouvrir(c); };
        var corbeilleD = new Bouton("Mettre les cochés à la corbeille", true);
        // The true argument turns on the check that warns when every file of a group is checked.
        corbeilleD.Click += (_, _) => CochesALaCorbeille(lvDoublons, etatDoublons, true);
        page.Controls.Add(new Rangee(corbeilleD, cocher, toutDecocher, ouvrirDossierD));

        return page;
    }

    private async void ChercherDoublons()
    {
        if (annulation != null) return;
        annulation = new CancellationTokenSource();
        var ct = annulation.Token;
        btDoublons.Enabled = false;
        lvDoublons.Items.Clear();
        etatDoublons.ForeColor = Theme.TexteDoux;
        // Status text from the worker is shown as it comes, on the UI thread.
        IProgress<string> progression = new Progress<string>(t => etatDoublons.Text = t);

        try
        {
            // The folder is copied first so that picking another folder during the search does not
            // change the running one.
            var dossier = dossierDoublons;
            var groupes = await Task.Run(() => Recherche.Doublons(dossier, t => progression.Report(t), ct));
            // Awaiting gives progress reports already posted to the UI thread a chance to run
            // before the summary is written, so a late report does not replace it.
            await Task.Delay(50);
            lvDoublons.BeginUpdate();
            int g = 0; long gaspille = 0;
            // Groups alternate between two background colours. CocherCopies and CochesALaCorbeille
            // find where groups begin from these colour changes.
            var couleurs = new[] { Theme.Carte, Theme.CarteSurvol };
            foreach (var groupe in groupes)
            {
                // Listing stops once more than 5000 rows are shown. The check happens before each
                // group, so the last group is always complete.
                if (lvDoublons.Items.Count > 5000) break;
                foreach (var f in groupe)
                {
                    var ligne = new ListViewItem(f.Name) { Tag = f.FullName, BackColor = couleurs[g % 2] };
                    ligne.SubItems.Add(f.DirectoryName ?? "");
                    ligne.SubItems.Add(Recherche.Taille(f.Length));
                    ligne.SubItems.Add(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                    lvDoublons.Items.Add(ligne);
                }
                // Every file in a group has the same size, so all copies but one are waste. Three
                // copies of 10 MB give 20 MB.
                gaspille += groupe[0].Length * (groupe.Count - 1);
                g++;
            }
            lvDoublons.EndUpdate();
            etatDoublons.ForeColor = groupes.Count == 0 ? Theme.Vert : Theme.Texte;
            // The count and the wasted size cover only the groups that were listed.
            etatDoublons.Text = groupes.Count == 0
                ? "Aucun doublon trouvé ✓"
                : $"{groupes.Count:N0} fichier(s) en double. Les copies prennent {Recherche.Taille(gaspille)}. " +
                  "Chaque bande de couleur est un groupe de fichiers identiques.";
        }
        catch (OperationCanceledException) { etatDoublons.ForeColor = Theme.Jaune; etatDoublons.Text = "Recherche arrêtée."; }
        catch (Exception e) { etatDoublons.ForeColor = Theme.Accent; etatDoublons.Text = "Erreur : " + e.Message; }
        finally
        {
            annulation = null;
            btDoublons.Enabled = true;
        }
    }

    private void CocherCopies()
    {
        // Chaque groupe a une couleur de fond différente : on coche tout sauf la première ligne de chaque groupe.
        Color? precedente = null;
        foreach (ListViewItem ligne in lvDoublons.Items)
        {
            // A row starts a new group when its colour differs from the row before. The first row
            // of each group is unchecked and the rest are checked.
            bool debut = precedente != ligne.BackColor;
            precedente = ligne.BackColor;
            ligne.Checked = !debut;
        }
    }

    private async void CochesALaCorbeille(ListView lv, Paragraphe etat, bool doublons)
    {
        // Only checked rows are sent, whatever is selected.
        var cochees = lv.CheckedItems.Cast<ListViewItem>().ToList();
        if (cochees.Count == 0) { Info("Coche d'abord les fichiers à enlever."); return; }
        if (doublons)
        {
            // Garde-fou : ne jamais cocher tous les fichiers d'un même groupe.
            Color? groupe = null; bool vu = false, tout = false;
            foreach (ListViewItem ligne in lv.Items)
            {
                // vu records whether the current group has at least one unchecked row. When the
                // colour changes and the group that just ended had none, tout is set. For example,
                // two checked rows of one colour followed by a row of the other colour set tout.
                if (groupe != ligne.BackColor) { if (groupe != null && !vu) tout = true; groupe = ligne.BackColor; vu = false; }
                if (!ligne.Checked) vu = true;
            }
            // The last group has no colour change after it, so it is checked here after the loop.
            if (groupe != null && !vu) tout = true;
            if (tout && Question("Dans au moins un groupe, TOUTES les copies sont cochées : le fichier disparaîtrait complètement.\n\nContinuer quand même ?",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        }
        // A file that cannot be read, for example one that is already gone, counts as 0 bytes in
        // the total shown.
        long taille = cochees.Sum(i => { try { return new FileInfo((string)i.Tag!).Length; } catch { return 0L; } });
        if (Question($"Mettre {cochees.Count} fichier(s) à la corbeille ({Recherche.Taille(taille)}) ?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        Cursor = Cursors.WaitCursor;
        int ok = 0; var refus = new List<string>();
        // Par paquets, pour que la fenêtre ne se fige pas complètement.
        foreach (var lot in cochees.Chunk(100))
        {
            var chemins = lot.Select(i => (string)i.Tag!).ToList();
            await Task.Run(() => Corbeille.Envoyer(chemins));
            foreach (var item in lot)
            {
                // Success is judged by the file being gone, not by what Corbeille.Envoyer
                // returned. Files still there are counted as refused and stay in the list.
                if (!File.Exists((string)item.Tag!)) { item.Remove(); ok++; }
                else refus.Add((string)item.Tag!);
            }
        }
        Cursor = Cursors.Default;
        etat.ForeColor = refus.Count == 0 ? Theme.Vert : Theme.Jaune;
        etat.Text = $"{ok} fichier(s) mis à la corbeille ✓" +
            (refus.Count > 0 ? $"  {refus.Count} n'ont pas pu y aller (ouverts, ou sur un disque sans corbeille)." : "");
    }

    // --- Gros fichiers -------------------------------------------------------

    private Control PageGros()
    {
        var page = new Liste();
        page.Controls.Add(new Titre("Gros fichiers", 20));
        page.Controls.Add(new Paragraphe("Trouve les plus gros fichiers du disque, pour voir ce qui prend toute la place. " +
            "Rien n'est enlevé sans toi : coche ce que tu veux mettre à la corbeille."));

        var choisirDossier = new Bouton("Choisir…", false);
        // The row shows the chosen drive or folder, and it is updated on each new choice.
        ligneDossierGros = LigneAvec("Où chercher", dossierGros, choisirDossier);
        choisirDossier.Click += (_, _) =>
        {
            var d = ChoisirDossier("Dans quel disque ou dossier chercher ?", dossierGros);
            if (d != null) { dossierGros = d; ligneDossierGros.Description = d; ((Liste)ligneDossierGros.Parent!).Ajuster(); }
        };
        page.Controls.Add(ligneDossierGros);

        // The order of these options must match the switch in ChercherGros: index 3 is 50 MB even
        // though it comes last.
        cbMinimum = Choix(200, "Plus de 100 Mo", "Plus de 500 Mo", "Plus de 1 Go", "Plus de 50 Mo");
        page.Controls.Add(LigneAvec("Taille minimale", "Les fichiers plus petits ne sont pas montrés.", cbMinimum));

        btGros = new Bouton("Chercher", true);
        btGros.Click += (_, _) => ChercherGros();
        var arreterG = new Bouton("Arrêter", false);
        arreterG.Click += (_, _) => annulation?.Cancel();
        page.Controls.Add(new Rangee(btGros, arreterG));

        etatGros = new Paragraphe("");
        page.Controls.Add(etatGros);

        lvGros = NouvelleListe(true, 340,
            ("Nom", 250), ("Emplacement", 340), ("Taille", 90), ("Modifié", 130));
        lvGros.DoubleClick += (_, _) => { if (lvGros.FocusedItem?.Tag is string c) Ouvrir(c); };
        page.Controls.Add(lvGros);

        var ouvrirDossierG = new Bouton("Ouvrir l'emplacement", false);
        ouvrirDossierG.Click += (_, _) => { if (lvGros.FocusedItem?.Tag is string c) Ouvrir(c); };
        var corbeilleG = new Bouton("Mettre les cochés à la corbeille", true);
        corbeilleG.Click += (_, _) => CochesALaCorbeille(lvGros, etatGros, false);
        page.Controls.Add(new Rangee(corbeilleG, ouvrirDossierG));
        return page;
    }

    private async void ChercherGros()
    {
        if (annulation != null) return;
        // Minimum sizes in bytes: 500 << 20 is 500 MB, 1 << 30 is 1 GB, 50 << 20 is 50 MB, and
        // index 0 or anything else gives 100 MB.
        var minimum = cbMinimum.SelectedIndex switch { 1 => 500L << 20, 2 => 1L << 30, 3 => 50L << 20, _ => 100L << 20 };
        annulation = new CancellationTokenSource();
        var ct = annulation.Token;
        btGros.Enabled = false;
        lvGros.Items.Clear();
        etatGros.ForeColor = Theme.TexteDoux;
        etatGros.Text = "Recherche…";
        IProgress<string> progression = new Progress<string>(t => etatGros.Text = t);

        try
        {
            // Copied so that picking another place during the search does not change the running
            // one.
            var dossier = dossierGros;
            var fichiers = await Task.Run(() => Recherche.GrosFichiers(dossier, minimum, t => progression.Report(t), ct));
            // As for duplicates, queued progress reports get a chance to run before the summary
            // text is set.
            await Task.Delay(50);
            // The trailing backslash makes only files inside the Windows folder match, and not a
            // sibling folder whose name starts the same way.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\";
            lvGros.BeginUpdate();
            foreach (var f in fichiers)
            {
                var ligne = new ListViewItem(f.Name) { Tag = f.FullName };
                ligne.SubItems.Add(f.DirectoryName ?? "");
                ligne.SubItems.Add(Recherche.Taille(f.Length));
                ligne.SubItems.Add(f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                // Windows files are still listed and can be checked; they are only shown in the
                // dimmed colour.
                if (f.FullName.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) ligne.ForeColor = Theme.TexteDoux;
                lvGros.Items.Add(ligne);
            }
            lvGros.EndUpdate();
            etatGros.ForeColor = Theme.Texte;
            etatGros.Text = fichiers.Count == 0 ? "Aucun fichier aussi gros."
                : $"{fichiers.Count} gros fichier(s), {Recherche.Taille(fichiers.Sum(f => f.Length))} en tout. " +
                  "Double-clique pour voir où il est. Les fichiers en gris font partie de Windows : laisse-les.";
        }
        catch (OperationCanceledException) { etatGros.ForeColor = Theme.Jaune; etatGros.Text = "Recherche arrêtée."; }
        catch (Exception e) { etatGros.ForeColor = Theme.Accent; etatGros.Text = "Erreur : " + e.Message; }
        finally
        {
            // Cleared in every outcome, so the next search or job can start.
            annulation = null;
            btGros.Enabled = true;
        }
    }
}
