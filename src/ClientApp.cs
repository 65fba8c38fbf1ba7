/*
 * Runs the client as an ApplicationContext with no main form. A state machine with the states
 * free, use and own drives the lock screen, the timer window and the keyboard hook on the UI
 * thread. A heartbeat thread pushes a PC state document about every 20 seconds, refreshes shop
 * info and flushes a disk-backed outbox of session and print records. A second thread streams
 * remote commands, and a print watcher reports finished print jobs. Worker threads reach session
 * state only through Invoke or BeginInvoke on a hidden control.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CafeManager.Client
{
    /// <summary>The client app: lock screen -> session -> report -> cloud. Thread-safe enough for a shop PC.</summary>
    class ClientApp : ApplicationContext
    {
        readonly Config cfg;
        Cloud cloud;
        readonly Control ui;                    // hidden window for BeginInvoke from worker threads
        readonly LockForm lockF;
        readonly TimerForm timerF;
        readonly KeyboardHook hook;
        readonly System.Windows.Forms.Timer tick;   // WinForms timer = UI thread
        PrintWatcher printer;
        /// <summary>
        /// Written by worker threads in SetOnline and read by CheckOwner and the heartbeat loop.
        /// </summary>
        volatile bool online;
        volatile bool stopping;
        /// <summary>
        /// Keys of commands already handled, so a key the stream delivers again runs only once;
        /// entries are never removed while the process lives.
        /// </summary>
        readonly HashSet<string> doneCmds = new HashSet<string>();
        /// <summary>
        /// Outbox records, each carrying a "_path" entry naming the collection it is posted to.
        /// Access is guarded by locking the list itself, and the list is mirrored to the queue file
        /// after each change.
        /// </summary>
        readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();

        // ---- session state (UI thread only) ----
        string state = "free";                  // free | use | own
        string customer = "", mobile = "", sid = "";
        /// <summary>
        /// endLocal is DateTime.MinValue for an open-ended session, which has no countdown.
        /// </summary>
        DateTime startLocal, endLocal;
        int prints;
        Dictionary<string, object> request;     // customer's "visiting" request
        /// <summary>
        /// warned5 is set once the five-minute notice has been shown and is reset when time is
        /// added, so the notice can appear again.
        /// </summary>
        int tickCount; bool warned5;

        public ClientApp(Config c)
        {
            cfg = c;
            cloud = new Cloud(cfg.Uid, cfg.Refresh);
            ui = new Control();
            ui.CreateControl();
            // Reading Handle forces the window handle to exist on this thread, which the later
            // BeginInvoke and Invoke calls from worker threads need.
            var _h = ui.Handle;

            hook = new KeyboardHook();
            lockF = new LockForm(cfg);
            // The stored request is pushed to the cloud, but StateDoc includes it only while the
            // state is free.
            lockF.RequestTime += (n, m) => { request = new Dictionary<string, object>{ {"n",n}, {"m",m}, {"at",Cloud.ServerTime} }; PushState(); };
            // The handler's return value tells the lock form whether the secret was accepted.
            lockF.OwnerUnlock += secret => { if (CheckOwner(secret)) { OwnerMode(); return true; } return false; };
            timerF = new TimerForm();
            timerF.EndClicked += () => EndSession("Customer", true);
            timerF.LockClicked += () => EndSession("Owner", true);
            timerF.ExitClicked += ExitApp;

            // Saved records are loaded before the watcher and threads start, so older records stay
            // ahead of new ones in the outbox.
            LoadPending();
            printer = new PrintWatcher((doc, pages) =>
            {
                // The watcher calls back on a timer thread, so the print is handled on the UI
                // thread, where the session state lives.
                ui.BeginInvoke(new Action(() => OnPrint(doc, pages)));
            });

            new Thread(HeartbeatLoop) { IsBackground = true, Name = "heartbeat" }.Start();
            // The last delegate passed to Stream reports the stopping flag set by ExitApp.
            new Thread(() => cloud.Stream("shops/" + cfg.Uid + "/cmd/" + cfg.PcId,
                (p, d) => OnCmdEvent(p, d), live => { }, () => stopping)) { IsBackground = true, Name = "commands" }.Start();

            tick = new System.Windows.Forms.Timer { Interval = 1000 };
            tick.Tick += (s, e) => OnTick();
            tick.Start();

            ShowLock();
        }

        bool CheckOwner(string secret)
        {
            if (cfg.CheckPin(secret)) return true;
            if (cfg.CheckPassword(secret)) return true;
            // fall back to the desktop email+password (works even if the pin was reset)
            if (online) { try { Cloud.SignIn(cfg.Login, secret); cfg.SetPassword(secret); cfg.Save(); return true; } catch { } }
            return false;
        }

        // ---------------- session transitions ----------------
        void ShowLock()
        {
            // Clears the customer fields so StateDoc and later print records carry no data from
            // the previous session.
            state = "free"; customer = mobile = sid = ""; prints = 0; request = null; warned5 = false;
            timerF.Hide();
            hook.Blocking = true;
            lockF.ShowLocked();
            PushState();
        }

        void StartSession(int minutes, string cust, string mob, string newSid)
        {
            // A START during a running session bills the old one as "New session" without showing
            // the lock screen in between.
            if (state == "use") EndSession("New session", false);
            state = "use";
            customer = cust ?? ""; mobile = mob ?? "";
            // Without a session id from the counter, the first 12 hex characters of a new GUID are
            // used.
            sid = string.IsNullOrEmpty(newSid) ? Guid.NewGuid().ToString("N").Substring(0, 12) : newSid;
            startLocal = DateTime.Now;
            // Zero or negative minutes give an open session, marked by DateTime.MinValue.
            endLocal = minutes > 0 ? startLocal.AddMinutes(minutes) : DateTime.MinValue;
            prints = 0; request = null; warned5 = false;
            hook.Blocking = false;
            lockF.Hide();
            timerF.ShowSession(cfg.PcName, customer);
            UpdateTimer();
            PushState();
        }

        void AddTime(int minutes)
        {
            // ADD on a free or owner-mode PC starts a new anonymous session of that length.
            if (state != "use") { StartSession(minutes, "", "", null); return; }
            if (endLocal == DateTime.MinValue) return;   // open-ended; counter can't add
            // Time is added to the later of the current end and now. For example, with 3 minutes
            // left, ADD 30 leaves 33; if the end has already passed, the 30 minutes count from
            // now.
            endLocal = (endLocal < DateTime.Now ? DateTime.Now : endLocal).AddMinutes(minutes);
            warned5 = false;
            UpdateTimer(); PushState();
        }

        void OwnerMode()
        {
            // A running session is billed with lockAfter false, so the lock screen does not show
            // before owner mode.
            if (state == "use") EndSession("Owner", false);
            state = "own";
            hook.Blocking = false;
            lockF.Hide();
            timerF.ShowOwner(cfg.PcName);
            PushState();
        }

        void EndSession(string by, bool lockAfter = true)
        {
            if (state == "use")
            {
                var now = DateTime.Now;
                // Elapsed minutes round up, with a minimum of 1. For example, 61 seconds bills 2
                // minutes and 10 seconds bills 1.
                int mins = Math.Max(1, (int)Math.Ceiling((now - startLocal).TotalMinutes));
                // The record uses server-clock times. "pre" is true for fixed-length sessions. It
                // goes to the outbox under "sessions", so it survives being offline.
                Queue(new Dictionary<string, object> {
                    {"_path","sessions"}, {"pc",cfg.PcName}, {"pcId",cfg.PcId}, {"cust",customer}, {"mob",mobile}, {"sid",sid},
                    {"start",ToServer(startLocal)}, {"end",ToServer(now)}, {"min",mins},
                    {"prints",prints}, {"timeAmt",TimeAmount(mins)}, {"printAmt",Math.Round(prints*cfg.RatePage,2)},
                    {"by",by}, {"pre",endLocal!=DateTime.MinValue} });
            }
            if (lockAfter) ShowLock();
        }

        /// <summary>Time charge on elapsed minutes, floored at the shop's minimum minutes.</summary>
        double TimeAmount(int mins)
        {
            int billed = Math.Max(mins, cfg.MinMinutes);
            // The result is rounded to a whole unit, with halves away from zero. For example, 25
            // minutes at 30 per hour is 12.5, which rounds to 13. With MinMinutes 60, a 45-minute
            // session bills 60 minutes, which is 30.
            return Math.Round(billed * cfg.RateHour / 60.0, MidpointRounding.AwayFromZero);
        }

        void ExitApp()
        {
            stopping = true;
            // The "off" state is sent synchronously before the hook is removed and the message
            // loop ends.
            PushState("off");
            hook.Blocking = false; hook.Dispose();
            tick.Stop();
            Application.Exit();
        }

        // ---------------- timers ----------------
        void OnTick()
        {
            tickCount++;
            if (state == "use")
            {
                UpdateTimer();
                // Only fixed-length sessions count down and end by themselves.
                if (endLocal != DateTime.MinValue)
                {
                    double left = (endLocal - DateTime.Now).TotalSeconds;
                    if (left <= 300 && !warned5) { warned5 = true; NoticeForm.Show(cfg.PcName, "5 నిమిషాలు మాత్రమే మిగిలాయి.\n5 minutes left. Need more time? Ask the counter."); }
                    // Returning skips the rest of this tick once the session has been billed and
                    // the screen locked.
                    if (left <= 0) { EndSession("Time over", true); return; }
                }
            }
            else if (state == "free")
            {
                // While the PC is free, the lock form is raised above other windows every second.
                lockF.KeepOnTop();
                lockF.Tick();
            }
        }

        void UpdateTimer()
        {
            // Uses the same rounded-up minutes and TimeAmount as EndSession, so the displayed
            // total matches the time charge that will be billed. The print charge is added
            // unrounded.
            int elapsed = (int)(DateTime.Now - startLocal).TotalSeconds;
            int mins = Math.Max(1, (int)Math.Ceiling(elapsed / 60.0));
            double total = TimeAmount(mins) + prints * cfg.RatePage;
            if (endLocal == DateTime.MinValue) timerF.SetOpen(elapsed, total);
            else timerF.SetLeft((int)Math.Max(0, (endLocal - DateTime.Now).TotalSeconds), total);
        }

        void OnPrint(string doc, int pages)
        {
            // Pages add to the bill only during a session, but every print is queued; outside a
            // session cust and sid are empty.
            if (state == "use") { prints += pages; UpdateTimer(); }
            Queue(new Dictionary<string, object> { {"_path","prints"}, {"pc",cfg.PcName}, {"pcId",cfg.PcId}, {"cust",customer}, {"sid",sid},
                {"pages",pages}, {"doc",doc ?? ""}, {"at",Cloud.ServerTime} });
            PushState();
        }

        // ---------------- cloud plumbing ----------------
        /// <summary>Convert a local DateTime to server-clock ms so billing survives a wrong PC clock.</summary>
        long ToServer(DateTime local)
        {
            // Milliseconds since the Unix epoch in UTC, shifted by the server offset that
            // SendState derives.
            long localMs = (long)(local.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
            return localMs + cloud.ServerOffset;
        }

        Dictionary<string, object> StateDoc(string forceState = null)
        {
            // A forced state such as "off" replaces the real one, which blanks all the session
            // fields.
            string s = forceState ?? state;
            return new Dictionary<string, object> {
                {"name",cfg.PcName}, {"machine",Environment.MachineName}, {"state",s}, {"ver",Program.Version},
                {"cust", s == "use" ? customer : ""}, {"mob", s == "use" ? mobile : ""}, {"sid", s == "use" ? sid : ""},
                {"start", s == "use" ? (object)ToServer(startLocal) : 0},
                {"end", s == "use" && endLocal != DateTime.MinValue ? (object)ToServer(endLocal) : 0},
                {"prints", s == "use" ? prints : 0},
                {"req", s == "free" ? request : null},
                {"seen", forceState == "off" ? 0 : Cloud.ServerTime} };
        }

        void PushState(string force = null)
        {
            var doc = StateDoc(force);
            if (force == "off")
            {
                // the app is about to die; try once without blocking the shutdown
                try { cloud.Patch("shops/" + cfg.Uid + "/pcs/" + cfg.PcId, doc); } catch { }
                return;
            }
            // Other pushes run on the thread pool, and sendLock makes them wait their turn.
            ThreadPool.QueueUserWorkItem(_ => SendState(doc));   // if a send hangs the next one still goes
        }

        readonly object sendLock = new object();
        void SendState(Dictionary<string, object> doc)
        {
            // Serializes sends from PushState and the heartbeat, so only one Patch is in flight at
            // a time.
            lock (sendLock)
            {
                try
                {
                    var res = cloud.Patch("shops/" + cfg.Uid + "/pcs/" + cfg.PcId, doc) as Dictionary<string, object>;
                    // If the response carries a seen value, ServerOffset becomes server
                    // milliseconds minus local UTC milliseconds. For example, a server value of
                    // 1,000,500 against a local 1,000,000 gives an offset of 500, which ToServer
                    // then adds.
                    if (res != null && res.ContainsKey("seen"))
                        cloud.ServerOffset = Cloud.ToLong(res["seen"]) - ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
                    SetOnline(true);
                }
                catch (CloudException) { SetOnline(true); }   // we reached the cloud; server refused this write
                catch { SetOnline(false); }
            }
        }

        void SetOnline(bool on)
        {
            // Only a change of status is forwarded to the lock form.
            if (online == on) return;
            online = on;
            ui.BeginInvoke(new Action(() => lockF.SetOnline(on)));
        }

        void HeartbeatLoop()
        {
            int i = 0;
            while (!stopping)
            {
                try
                {
                    // Invoke blocks until the UI thread builds the document, so the snapshot is
                    // consistent.
                    var doc = (Dictionary<string, object>)ui.Invoke(new Func<Dictionary<string, object>>(() => StateDoc(null)));   // state lives on UI thread
                    SendState(doc);
                    if (online)
                    {
                        // This branch runs on the first pass and every third pass after it.
                        if (i % 3 == 0)    // every ~60s refresh shop info + pc record
                        {
                            var info = cloud.Get("shops/" + cfg.Uid + "/info") as IDictionary;
                            // The refresh token is saved along with the info, so the Cloud's
                            // current token is persisted.
                            if (info != null) ui.BeginInvoke(new Action(() => { cfg.ApplyInfo(info); cfg.Refresh = cloud.RefreshToken; cfg.Save(); lockF.Refresh(cfg); }));
                            // heartbeat must reach the Admin (registry/<uid>/pcs) or this PC shows Offline there
                            cloud.Put("registry/" + cfg.Uid + "/pcs/" + cfg.PcId, new Dictionary<string, object> { {"n",cfg.PcName}, {"s",Cloud.ServerTime}, {"v",Program.Version} });
                        }
                        // The outbox is flushed only when the preceding state send left the PC
                        // online.
                        FlushPending();
                    }
                }
                catch { /* cloud down; keep looping */ }
                i++;
                // Sleeping in one-second steps lets the stopping flag end the loop within about a
                // second.
                for (int s = 0; s < 20 && !stopping; s++) Thread.Sleep(1000);
            }
        }

        // ---------------- outbox ----------------
        void Queue(Dictionary<string, object> rec)
        {
            // Written to disk before any send is tried, so the record survives a crash or a failed
            // post.
            lock (pending) { pending.Add(rec); SavePending(); }
            ThreadPool.QueueUserWorkItem(_ => FlushPending());
        }

        readonly object flushLock = new object();
        void FlushPending()
        {
            // One flush at a time; pending is locked only around its reads and changes, never
            // over a Post, so Queue on the UI thread does not wait for the network.
            lock (flushLock)
            {
                while (true)
                {
                    // Works on a copy, so removing "_path" leaves the stored record intact if Post
                    // fails.
                    Dictionary<string, object> rec;
                    lock (pending) { if (pending.Count == 0) return; rec = new Dictionary<string, object>(pending[0]); }
                    string path = rec["_path"].ToString();
                    rec.Remove("_path");
                    // The first failure stops the flush with the record still at the head, keeping
                    // order; the rest waits for the next Queue or heartbeat.
                    try { cloud.Post("shops/" + cfg.Uid + "/" + path, rec); }
                    catch { return; }
                    lock (pending) { pending.RemoveAt(0); SavePending(); }
                }
            }
        }

        void SavePending()
        {
            // Called inside lock(pending), so the file matches the list at that moment.
            try { File.WriteAllText(Config.QueuePath, Cloud.Json.Serialize(pending)); } catch { }
        }

        void LoadPending()
        {
            try
            {
                if (!File.Exists(Config.QueuePath)) return;
                var list = Cloud.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Config.QueuePath));
                // Saved records are appended to whatever is already in the list.
                if (list != null) pending.AddRange(list);
            }
            catch { /* corrupt queue -> start fresh */ }
        }

        // ---------------- remote commands ----------------
        void OnCmdEvent(string path, object data)
        {
            // A "patch:" prefix is stripped, and the path is then handled like any other.
            if (path.StartsWith("patch:")) path = path.Substring(6);
            var items = new List<KeyValuePair<string, Dictionary<string, object>>>();
            var d = data as Dictionary<string, object>;
            // At the root, the data maps command keys to commands. Otherwise the first path
            // segment is the key and the data is the command, so "/abc" yields key "abc".
            if (path == "/")
            {
                if (d != null) foreach (var kv in d)
                {
                    var one = kv.Value as Dictionary<string, object>;
                    if (one != null) items.Add(new KeyValuePair<string, Dictionary<string, object>>(kv.Key, one));
                }
            }
            else if (d != null)
            {
                string key = path.Trim('/').Split('/')[0];
                items.Add(new KeyValuePair<string, Dictionary<string, object>>(key, d));
            }

            foreach (var it in items.OrderBy(x => x.Key))    // keys are timestamps -> chronological
            {
                lock (doneCmds)
                {
                    if (doneCmds.Contains(it.Key)) continue;
                    doneCmds.Add(it.Key);
                }
                // The command is deleted from the cloud before it runs; a failed delete is
                // ignored, because doneCmds already blocks a rerun in this process.
                try { cloud.Delete("shops/" + cfg.Uid + "/cmd/" + cfg.PcId + "/" + it.Key); } catch { }
                long at = Cloud.ToLong(it.Value.ContainsKey("at") ? it.Value["at"] : null);
                // Commands whose "at" is more than 180000 ms (3 minutes) behind server time are
                // dropped after deletion. A zero or missing "at" never expires.
                if (at > 0 && cloud.ServerNow - at > 180000) continue;    // old packets never fire
                var cmd = it.Value;
                ui.BeginInvoke(new Action(() => Run(cmd)));
            }
        }

        void Run(Dictionary<string, object> c)
        {
            string op = Cloud.Str(c, "c").ToUpperInvariant();
            int mins = (int)Cloud.ToLong(c.ContainsKey("min") ? c["min"] : null);
            switch (op)
            {
                case "START": StartSession(mins, Cloud.Str(c, "cust"), Cloud.Str(c, "mob"), Cloud.Str(c, "sid")); break;
                case "ADD": AddTime(mins); break;
                case "STOP": case "LOCK": EndSession("Admin", true); break;
                case "OWNER": OwnerMode(); break;
                case "NOTICE": NoticeForm.Show(cfg.Shop, Cloud.Str(c, "text")); break;
                // The session is billed and queued first; Windows then shuts down after 15
                // seconds, with the given comment.
                case "SHUTDOWN": EndSession("Shutdown", true); System.Diagnostics.Process.Start("shutdown", "/s /t 15 /c \"Shutting down from the counter\""); break;
                case "RESTART": EndSession("Restart", true); System.Diagnostics.Process.Start("shutdown", "/r /t 15 /c \"Restarting from the counter\""); break;
                case "LOGOFF": EndSession("Admin", true); System.Diagnostics.Process.Start("shutdown", "/l"); break;
                // No lock screen is shown, because the app exits right after billing.
                case "EXIT": EndSession("Admin", false); ExitApp(); break;
                case "RENAME":
                    var name = Cloud.Str(c, "name");
                    // An empty name is ignored; otherwise the new name is saved, shown and pushed.
                    if (name != "") { cfg.PcName = name; cfg.Save(); lockF.Refresh(cfg); PushState(); }
                    break;
            }
        }
    }

    /// <summary>Catch the Windows key / Alt+Tab / Alt+F4 while the PC is locked (a locked kiosk cannot be broken out of).</summary>
    class KeyboardHook : IDisposable
    {
        /// <summary>
        /// Set on the UI thread and read in the hook callback.
        /// </summary>
        public volatile bool Blocking;
        delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
        /// <summary>
        /// The delegate is kept in a field so it stays alive while native code holds a pointer to
        /// it.
        /// </summary>
        HookProc proc;
        IntPtr hook;

        /// <summary>
        /// Field order matches the native low-level keyboard structure that the hook receives.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct KBD { public int vk, scan, flags, time; public IntPtr extra; }

        public KeyboardHook()
        {
            proc = Hook;
            // If installation fails, hook stays zero and no keys are blocked.
            try { hook = SetWindowsHookEx(13 /*WH_KEYBOARD_LL*/, proc, GetModuleHandle(null), 0); } catch { }
        }

        IntPtr Hook(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0 && Blocking)
            {
                var k = (KBD)Marshal.PtrToStructure(l, typeof(KBD));
                var key = (Keys)k.vk;
                bool alt = (k.flags & 0x20) != 0;      // LLKHF_ALTDOWN
                // The low-level structure has no Ctrl flag, so the current modifier state is read
                // instead.
                bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
                // A nonzero return swallows the key. Blocked are the Windows and Apps keys, Alt
                // with Tab, Escape, F4 or Space, and Ctrl+Escape.
                if (key == Keys.LWin || key == Keys.RWin || key == Keys.Apps) return (IntPtr)1;
                if (alt && (key == Keys.Tab || key == Keys.Escape || key == Keys.F4 || key == Keys.Space)) return (IntPtr)1;
                if (ctrl && key == Keys.Escape) return (IntPtr)1;
            }
            // Keys not blocked, and every key when Blocking is off, pass on to the next hook.
            return CallNextHookEx(hook, code, w, l);
        }

        public void Dispose() { try { if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); } catch { } }

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc p, IntPtr mod, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
    }

    /// <summary>Polls the print spooler and reports each document once it leaves the queue.</summary>
    class PrintWatcher
    {
        readonly Action<string, int> onDone;
        readonly System.Threading.Timer timer;
        readonly Dictionary<string, Tuple<string, int>> jobs = new Dictionary<string, Tuple<string, int>>();

        public PrintWatcher(Action<string, int> done)
        {
            onDone = done;
            // The first poll runs after 3 seconds and then every 2 seconds on a thread-pool
            // thread.
            timer = new System.Threading.Timer(Poll, null, 3000, 2000);
        }

        /// <summary>
        /// Null or non-convertible values count as 0.
        /// </summary>
        static int ToInt(object o) { try { return o == null ? 0 : Convert.ToInt32(o); } catch { return 0; } }

        void Poll(object _)
        {
            // A poll that outlasts the period leaves the next one out, so one poll at a time
            // changes jobs.
            if (!Monitor.TryEnter(jobs)) return;
            try
            {
                var seen = new HashSet<string>();
                using (var srch = new System.Management.ManagementObjectSearcher(
                    "SELECT Name, Document, TotalPages, PagesPrinted, Owner FROM Win32_PrintJob"))
                {
                    foreach (System.Management.ManagementObject j in srch.Get())
                    {
                        string name = (j["Name"] ?? "").ToString();
                        seen.Add(name);
                        // The page count is the larger of TotalPages and PagesPrinted, and it
                        // never drops below the value from an earlier poll.
                        int pages = Math.Max(ToInt(j["TotalPages"]), ToInt(j["PagesPrinted"]));
                        Tuple<string, int> prev;
                        if (jobs.TryGetValue(name, out prev)) pages = Math.Max(pages, prev.Item2);
                        jobs[name] = Tuple.Create((j["Document"] ?? "").ToString(), pages);
                    }
                }
                // Jobs missing from this poll are reported once and forgotten; a job that appears
                // and vanishes between polls is never seen.
                foreach (var gone in jobs.Keys.Where(k => !seen.Contains(k)).ToList())
                {
                    var v = jobs[gone]; jobs.Remove(gone);
                    onDone(v.Item1, Math.Max(1, v.Item2));     // a job that finished was printed at least once
                }
            }
            catch { }
            finally { Monitor.Exit(jobs); }
        }
    }

    /// <summary>
    /// SendState treats this exception as the cloud having answered, so the PC stays marked online.
    /// </summary>
    class CloudException : Exception
    {
        public CloudException(string m) : base(m) { }
    }
}
