using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SuppressionFacile;

/// <summary>Transmet la demande d'une seconde copie du programme à la première, déjà ouverte, par un message WM_COPYDATA envoyé à sa fenêtre.</summary>
static class Envoi
{
    public const int WM_COPYDATA = 74;
    /// <summary>
    /// dwData carries this value so the receiver can recognize its own messages.
    /// </summary>
    public const int Signature = 0x5346; // "SF"
    /// <summary>Permet à la première copie de passer au premier plan.</summary>
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int pid);

    public static void VersPremiereCopie(Demande d)
    {
        int moi = Environment.ProcessId;
        string nom = Path.GetFileNameWithoutExtension(Environment.ProcessPath!);
        // Up to 100 tries, 100 ms apart (about 10 seconds), while the first copy's window may not
        // exist yet.
        for (int essai = 0; essai < 100; essai++)
        {
            foreach (Process p in Process.GetProcessesByName(nom))
            {
                if (p.Id == moi) continue;
                IntPtr fenetre = p.MainWindowHandle;
                if (fenetre == IntPtr.Zero) continue;
                // Lets the first copy bring itself to the foreground when it handles the request.
                AllowSetForegroundWindow(p.Id);
                // cbData is the UTF-8 byte count, not the character count. The receiver must
                // decode it as UTF-8.
                byte[] octets = System.Text.Encoding.UTF8.GetBytes(d.VersTexte());
                IntPtr tampon = Marshal.AllocHGlobal(octets.Length);
                try
                {
                    Marshal.Copy(octets, 0, tampon, octets.Length);
                    var cds = new COPYDATASTRUCT { dwData = (IntPtr)Signature, cbData = octets.Length, lpData = tampon };
                    // SendMessage waits until the message is handled, so the buffer is only freed
                    // after the first copy has copied it.
                    SendMessage(fenetre, WM_COPYDATA, IntPtr.Zero, ref cds);
                }
                finally { Marshal.FreeHGlobal(tampon); }
                return;
            }
            System.Threading.Thread.Sleep(100);
        }
    }

    /// <summary>La structure attendue par WM_COPYDATA.</summary>
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref COPYDATASTRUCT l);
}
