/*
 * Test fixture: runs the cloud stand-in (stubs/cloud.py) on the port of the tests' App.config with
 * a three-second token lifetime, seeds the shop's info, and plays the counter through a Cloud
 * signed in as the shop. Helpers start the client as its own process with stubs/ first on PATH,
 * wait while pumping the UI thread, and answer the dialogs an in-process client opens.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CafeManager.Client.Tests
{
    public class Shop : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public const string Uid = "shop1", Email = "owner@shop.test", Password = "secret1", Pin = "123456";
        public static readonly int Port = new Uri(ConfigurationManager.AppSettings["db"]).Port;
        public readonly string PrintDir = Path.Combine(Path.GetTempPath(), "cafe-prints"), ShutdownLog = Path.GetTempFileName();
        internal Cloud Counter;
        Process service;
        readonly List<Process> clients = new List<Process>();

        public Shop()
        {
            ServicePointManager.DefaultConnectionLimit = 50;
            Directory.CreateDirectory(PrintDir);
            Start();
        }

        public void Start()
        {
            service = Process.Start(new ProcessStartInfo("python3", $"\"{Root}/stubs/cloud.py\" --port {Port} --ttl 3 {Email}:{Password}:{Uid} other@shop.test:pw2:shop2") { UseShellExecute = false });
            for (int i = 0; ; i++)
                try { Counter = new Cloud(Uid, Cloud.Str(Cloud.SignIn(Email, Password), "refreshToken")); break; }
                catch when (i < 50) { Thread.Sleep(200); }
            Counter.Put("shops/" + Uid + "/info", new Dictionary<string, object> { {"name","Sai Net Cafe"}, {"pinHash",Config.Sha("s1" + Pin)}, {"pinSalt","s1"},
                {"rateHour",30}, {"ratePage",5}, {"minMinutes",10}, {"board","Printing Rs 5 a page"} });
        }

        public void Stop() { service.Kill(); service.WaitForExit(); }

        internal Config Settings(string pcId)
        {
            var c = new Config { Login = Email, Uid = Uid, Refresh = Counter.RefreshToken, PcId = pcId, PcName = pcId };
            c.ApplyInfo(Doc("shops/" + Uid + "/info"));
            return c;
        }

        /// <summary>Starts the client as the README does, with fresh settings for pcId and an empty outbox.</summary>
        public Process Client(string pcId)
        {
            File.Delete(Config.QueuePath);
            Settings(pcId).Save();
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CafeManager.Client.exe") + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["PATH"] = Root + "/stubs:" + psi.EnvironmentVariables["PATH"];
            psi.EnvironmentVariables["CAFE_PRINT_DIR"] = PrintDir;
            psi.EnvironmentVariables["SHUTDOWN_LOG"] = ShutdownLog;
            var p = Process.Start(psi);
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            clients.Add(p);
            Until(() => State(pcId) == "free");
            return p;
        }

        /// <summary>Ends the clients a test started, so none of them reads the next test's print jobs.</summary>
        public void EndClients()
        {
            foreach (var p in clients) try { p.Kill(); p.WaitForExit(); } catch { }
            clients.Clear();
            foreach (var f in Directory.GetFiles(PrintDir)) File.Delete(f);
        }

        public void Dispose() { EndClients(); Stop(); }

        // ---- the counter ----
        public Dictionary<string, object> Doc(string path) { return Counter.Get(path) as Dictionary<string, object>; }
        public string State(string pcId) { return Cloud.Str(Doc("shops/" + Uid + "/pcs/" + pcId), "state"); }

        /// <summary>
        /// Waits for pcId's first heartbeat. Its settings save is queued on the UI thread before it,
        /// so an in-process client saves in its own test's next wait and not in a later test's.
        /// </summary>
        public void Beat(string pcId) { Until(() => Cloud.Str(Doc("registry/" + Uid + "/pcs/" + pcId), "n") == pcId); }

        public void Cmd(string pcId, string key, string c, params object[] kv)
        {
            var d = new Dictionary<string, object> { {"c",c}, {"at",Cloud.ServerTime} };
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            Counter.Put("shops/" + Uid + "/cmd/" + pcId + "/" + key, d);
        }

        /// <summary>Records of a collection (sessions, prints) from pcId, oldest first.</summary>
        public List<Dictionary<string, object>> Records(string coll, string pcId)
        {
            var all = Doc("shops/" + Uid + "/" + coll) ?? new Dictionary<string, object>();
            return all.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (Dictionary<string, object>)kv.Value).Where(r => Cloud.Str(r, "pcId") == pcId).ToList();
        }

        // ---- waiting and the UI ----
        public static void Until(Func<bool> done, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                Application.DoEvents();
                try { if (done()) return; } catch (CloudException) { }
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        public static void Call(object o, string name, params object[] a) { o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a); }

        public static void Click(Control parent, string text)
        {
            var all = new List<Control> { parent };
            for (int i = 0; i < all.Count; i++) all.AddRange(all[i].Controls.Cast<Control>());
            all.OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        public static int Boxes;
        public static string Secret;
        /// <summary>
        /// On the calling thread, answers each message box with its first button (OK or Yes) and
        /// counts it, and types Secret into an owner dialog.
        /// </summary>
        public static System.Windows.Forms.Timer Answer()
        {
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm") { Boxes++; Click(f, f.Controls.OfType<Button>().OrderBy(b => b.Left).First().Text); }
                    else if (f is OwnerForm && f.Visible) { ((TextBox)Field(f, "box")).Text = Secret; Click(f, "Unlock"); }
            };
            t.Start();
            return t;
        }
    }
}
