using System;
using System.Linq;
using System.Windows.Forms;

namespace OBSController
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                // Mode administrateur pour configurer le pare-feu
                if (args.Contains("--setup-firewall"))
                {
                    // With --setup-firewall the process only configures the firewall and exits,
                    // without opening the main form.
                    FirewallHelper.HandleFirewallSetup();
                    return;
                }

                // S'assurer que l'application a les droits réseau AVANT de démarrer
                if (!FirewallHelper.EnsureFirewallAccess())
                {
                    return; // L'application a été relancée en tant qu'administrateur
                }
                
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // Exceptions that reach Main are shown in a dialog, after which the process ends.
                MessageBox.Show($"Erreur critique :\n{ex.Message}", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
