/*
 * Runs one instance of the client, guarded by a named mutex. It loads the protected settings, or
 * shows the setup dialog when none are stored or "/setup" is passed. It then refreshes a per-user
 * Run registry entry and hands control to ClientApp until its message loop ends.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace CafeManager.Client
{
    static class Program
    {
        public const string Version = "1.0";

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // created is false when a mutex of this name already exists, meaning another instance
            // holds it.
            var mutex = new System.Threading.Mutex(true, "EVVIRIOCafeManagerClient_SingleInstance", out created);
            if (!created)
            {
                // Already running, unless this is the "/setup" start from the setup button, whose
                // instance exits right after starting it: wait for that one to let go of the mutex.
                try { if (!args.Contains("/setup") || !mutex.WaitOne(30000)) return; }
                catch (System.Threading.AbandonedMutexException) { }   // it exited holding the mutex, which is now ours
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var cfg = Config.Load();
            // Config.Load returns null when the file is missing, unreadable or has no Uid, so a
            // first run lands in setup. The dialog gets the current settings, possibly null.
            if (cfg == null || args.Contains("/setup"))
            {
                using (var f = new SetupForm(cfg))
                {
                    if (f.ShowDialog() != DialogResult.OK) return;   // closed without finishing -> don't run blind
                    cfg = f.Result;
                    cfg.Save();
                }
            }

            // keep a per-user auto-start entry fresh (works for admin and non-admin installs)
            try
            {
                using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    if (rk != null)
                        rk.SetValue("EVVIRIOCafeManagerClient", "\"" + Application.ExecutablePath + "\"");
            }
            catch { }

            Application.Run(new ClientApp(cfg));
            // Keeps the mutex referenced until Run returns, so it cannot be collected and released
            // while the app is still running.
            GC.KeepAlive(mutex);
        }
    }
}
