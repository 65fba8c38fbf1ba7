/*
 * One test a job of the client, as Program and ClientApp join them: the client runs as its own
 * process (or, where a person works its forms, in this process), and the test plays the counter
 * against the cloud stand-in and reads what lands there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CafeManager.Client.Tests
{
    /// <summary>
    /// xUnit builds a new JobTests for each fact and disposes it afterwards, so EndClients runs
    /// after every test, while the one Shop fixture is shared by all of them.
    /// </summary>
    public class JobTests : IClassFixture<Shop>, IDisposable
    {
        readonly Shop shop;
        public JobTests(Shop s) { shop = s; }
        public void Dispose() { shop.EndClients(); }

        [Fact]
        public void Setup_refuses_an_empty_field_and_a_wrong_password_then_stores_the_account()
        {
            // Boxes is reset so that the counts asserted below belong to this test alone.
            var t = Shop.Answer(); Shop.Boxes = 0;
            // With a null Config, the email and PC boxes start empty, and Finish later fills a new
            // Config for Result.
            var f = new SetupForm(null); f.Show();
            ((TextBox)Shop.Field(f, "boxEmail")).Text = Shop.Email;
            ((TextBox)Shop.Field(f, "boxPc")).Text = "Front PC";
            // The password box is still empty, so Finish stops at its field check before
            // Cloud.SignIn and shows the first message.
            Shop.Click(f, "Save");
            Assert.Equal(1, Shop.Boxes);
            ((TextBox)Shop.Field(f, "boxPwd")).Text = "wrong";
            // A wrong password makes Cloud.SignIn throw, so Finish's catch shows the second
            // message, and Result is never set because its assignment comes after the sign-in.
            Shop.Click(f, "Save");
            Assert.Equal(2, Shop.Boxes);
            Assert.Null(f.Result);
            ((TextBox)Shop.Field(f, "boxPwd")).Text = Shop.Password;
            // The right password runs the whole of Finish: sign-in, the shop info read, the filled
            // Config and DialogResult OK, with no third message.
            Shop.Click(f, "Save");
            t.Stop(); f.Dispose();
            Assert.Equal(2, Shop.Boxes);
            Assert.Equal(Shop.Uid, f.Result.Uid);
            // SafeKey turns the space in "Front PC" into an underscore.
            Assert.Equal("Front_PC", f.Result.PcId);
            // The shop name comes from ApplyInfo on the info read from shops/<uid>/info.
            Assert.Equal("Sai Net Cafe", f.Result.Shop);
            Assert.True(f.Result.CheckPassword(Shop.Password));
        }

        [Fact]
        public void Lock_screen_sends_a_time_request_and_unlocks_for_the_owner_pin_only()
        {
            // The client runs in this process so that its forms and fields can be reached by name
            // and driven here.
            var app = new ClientApp(shop.Settings("lock"));
            var t = Shop.Answer(); Shop.Boxes = 0;
            try
            {
                var lockF = (LockForm)Shop.Field(app, "lockF");
                shop.Beat("lock");
                ((TextBox)Shop.Field(lockF, "boxName")).Text = "Asha";
                ((TextBox)Shop.Field(lockF, "boxMobile")).Text = "99";
                // The RequestTime handler gets "Asha" and "99", and the test waits until the pc's
                // req node in the cloud shows that name.
                Shop.Click(lockF, "Request time");
                Shop.Until(() => Cloud.Str(shop.Doc("shops/shop1/pcs/lock/req"), "n") == "Asha");
                // A wrong secret makes OwnerUnlock answer false, so LockForm shows its wrong PIN
                // message and the app stays "free".
                Shop.Secret = "000000";
                Shop.Click(lockF, "🔒 Owner");
                Assert.Equal(1, Shop.Boxes);
                Assert.Equal("free", Shop.Field(app, "state"));
                // With the right PIN, the state turns "own" and no second message appears, so
                // Boxes stays at 1.
                Shop.Secret = Shop.Pin;
                Shop.Click(lockF, "🔒 Owner");
                Shop.Until(() => shop.State("lock") == "own");
                Assert.Equal(1, Shop.Boxes);
            }
            finally { t.Stop(); Shop.Call(app, "ExitApp"); }
        }

        [Fact]
        public void Notice_shows_a_card_and_the_customer_End_button_bills_the_session()
        {
            var app = new ClientApp(shop.Settings("end"));
            var t = Shop.Answer();
            try
            {
                shop.Beat("end");
                // Each command gets the pc id, its own key and a name, then key and value pairs;
                // the keys a1, a2 and so on give the order.
                shop.Cmd("end", "a1", "NOTICE", "text", "Tea is ready");
                Shop.Until(() => Application.OpenForms.OfType<NoticeForm>().Any());
                shop.Cmd("end", "a2", "START", "min", 30, "cust", "Ravi");
                Shop.Until(() => shop.State("end") == "use");
                // The customer's End button on the timer form ends the session, so its record says
                // "Customer" and the pc goes back to "free".
                Shop.Click((Form)Shop.Field(app, "timerF"), "End");
                Shop.Until(() => shop.Records("sessions", "end").Any());
                Assert.Equal("Customer", shop.Records("sessions", "end")[0]["by"]);
                Assert.Equal("free", shop.State("end"));
            }
            finally { t.Stop(); Shop.Call(app, "ExitApp"); foreach (var f in Application.OpenForms.OfType<NoticeForm>().ToList()) f.Close(); }
        }

        [Fact]
        public void Start_pushes_the_pc_state_and_registry_heartbeat_and_the_autostart_entry()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // The Run value is removed first, and the false argument means no exception if it is
            // absent, so the assertion below shows that this client run wrote it.
            using (var rk = Registry.CurrentUser.CreateSubKey(run)) rk.DeleteValue("EVVIRIOCafeManagerClient", false);
            shop.Client("hb");
            var pc = shop.Doc("shops/shop1/pcs/hb");
            Assert.Equal("hb", pc["name"]);
            // A positive seen means the client wrote a server timestamp into its pc node.
            Assert.True(Cloud.ToLong(pc["seen"]) > 0);
            shop.Beat("hb");
            // The entry ends with the exe path and a closing quote, so the path is written quoted.
            using (var rk = Registry.CurrentUser.OpenSubKey(run))
                Assert.EndsWith("CafeManager.Client.exe\"", (string)rk.GetValue("EVVIRIOCafeManagerClient"));
        }

        [Fact]
        public void Session_commands_start_add_and_stop_bill_the_minimum_minutes()
        {
            shop.Client("cs");
            // START gives 5 minutes and ADD gives 10 more, for 15 minutes or 900000 ms between
            // start and end; the check against 890000 leaves 10 s of slack.
            shop.Cmd("cs", "a1", "START", "min", 5, "cust", "Ravi", "mob", "98", "sid", "s-1");
            shop.Cmd("cs", "a2", "ADD", "min", 10);
            Shop.Until(() => { var d = shop.Doc("shops/shop1/pcs/cs"); return Cloud.ToLong(d["end"]) - Cloud.ToLong(d["start"]) > 890000; });
            Assert.Equal("Ravi", shop.Doc("shops/shop1/pcs/cs")["cust"]);
            shop.Cmd("cs", "a3", "STOP");
            Shop.Until(() => shop.Records("sessions", "cs").Any());
            var s = shop.Records("sessions", "cs")[0];
            // Stopped seconds after START, the session still records min 1 and timeAmt 5; by is
            // Admin because the STOP came from the counter.
            Assert.Equal(new object[] { "Admin", "s-1", 1, 5, true }, new[] { s["by"], s["sid"], s["min"], s["timeAmt"], s["pre"] });
            Assert.Equal("free", shop.State("cs"));
            // Handled commands are removed, so the pc's cmd node ends up empty.
            Assert.Null(shop.Doc("shops/shop1/cmd/cs"));
        }

        [Fact]
        public void Host_commands_run_shutdown_and_old_commands_are_dropped()
        {
            // The log is emptied so that its line count covers only this run.
            File.WriteAllText(shop.ShutdownLog, "");
            var p = shop.Client("host");
            // This SHUTDOWN is dated 240000 ms, four minutes, before server time, and it must be
            // dropped: only RESTART and LOGOFF reach the log, and the client keeps running.
            shop.Counter.Put("shops/shop1/cmd/host/a0", new Dictionary<string, object> { {"c","SHUTDOWN"}, {"at",shop.Counter.ServerNow - 240000} });
            shop.Cmd("host", "a1", "RESTART");
            shop.Cmd("host", "a2", "LOGOFF");
            Shop.Until(() => File.ReadAllLines(shop.ShutdownLog).Length == 2);
            // These are shutdown.exe switches: /r restarts after /t 15 seconds with the /c
            // comment, and /l logs off.
            Assert.Equal(new[] { "/r /t 15 /c Restarting from the counter", "/l" }, File.ReadAllLines(shop.ShutdownLog));
            Assert.Null(shop.Doc("shops/shop1/cmd/host"));
            Assert.False(p.HasExited);
        }

        [Fact]
        public void App_commands_rename_owner_and_exit()
        {
            var p = shop.Client("app");
            shop.Cmd("app", "a1", "RENAME", "name", "Corner PC");
            Shop.Until(() => Cloud.Str(shop.Doc("shops/shop1/pcs/app"), "name") == "Corner PC");
            shop.Cmd("app", "a2", "OWNER");
            Shop.Until(() => shop.State("app") == "own");
            shop.Cmd("app", "a3", "EXIT");
            // EXIT must end the client process within 15 s and leave its state "off".
            Assert.True(p.WaitForExit(15000));
            Assert.Equal("off", shop.State("app"));
        }

        [Fact]
        public void Timed_session_ends_itself_billed_as_time_over()
        {
            shop.Client("tm");
            shop.Cmd("tm", "a1", "START", "min", 1);
            // The wait limit is raised to 80 because the one-minute session has to run out by
            // itself.
            Shop.Until(() => shop.Records("sessions", "tm").Any(), 80);
            var s = shop.Records("sessions", "tm")[0];
            Assert.Equal("Time over", s["by"]);
            // A one-minute session spans 60000 ms, plus up to 5 s for the client to notice the
            // end.
            Assert.InRange(Cloud.ToLong(s["end"]) - Cloud.ToLong(s["start"]), 60000, 65000);
            Assert.Equal("free", shop.State("tm"));
        }

        [Fact]
        public void Finished_print_job_is_posted_and_billed_in_the_session()
        {
            shop.Client("pr");
            // START with min 0 opens a session that pre later shows as false, and sid s-9 links
            // its prints to it.
            shop.Cmd("pr", "a1", "START", "min", 0, "sid", "s-9");
            Shop.Until(() => shop.State("pr") == "use");
            Print("job1", "report.pdf", 3);
            Shop.Until(() => shop.Records("prints", "pr").Any());
            var r = shop.Records("prints", "pr")[0];
            Assert.Equal(new object[] { "report.pdf", 3, "s-9" }, new[] { r["doc"], r["pages"], r["sid"] });
            shop.Cmd("pr", "a2", "STOP");
            Shop.Until(() => shop.Records("sessions", "pr").Any());
            var s = shop.Records("sessions", "pr")[0];
            // The session bills the 3 printed pages as printAmt 15.
            Assert.Equal(new object[] { 3, 15, false }, new[] { s["prints"], s["printAmt"], s["pre"] });
        }

        [Fact]
        public void Outbox_keeps_records_offline_and_posts_them_in_order_when_back()
        {
            shop.Client("ob");
            // While the cloud is down, both print records go to the outbox file at
            // Config.QueuePath, and the test waits until the later one is there.
            shop.Stop();
            try
            {
                Print("o1", "first", 1);
                Print("o2", "second", 2);
                Shop.Until(() => File.ReadAllText(Config.QueuePath).Contains("second"));
            }
            finally { shop.Start(); }
            // Once the cloud is back, both records are posted in the order they were printed, and
            // the queue file empties to the JSON array "[]".
            Shop.Until(() => shop.Records("prints", "ob").Count == 2, 40);
            Assert.Equal(new[] { "first", "second" }, shop.Records("prints", "ob").Select(r => r["doc"]));
            Shop.Until(() => File.ReadAllText(Config.QueuePath) == "[]");
        }

        [Fact]
        public void Outbox_takes_a_record_while_a_post_hangs()
        {
            var app = new ClientApp(shop.Settings("slow"));
            shop.Beat("slow");
            shop.Stop();
            // This listener holds the cloud port but never answers, so a post to it hangs until
            // Send's 15 s timeout. ReuseAddress lets it bind right after the server frees the
            // port.
            var silent = new TcpListener(IPAddress.Loopback, Shop.Port);
            silent.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            silent.Start();
            try
            {
                Shop.Call(app, "OnPrint", "first", 1);
                // The pause lets the first post start and block on the silent port.
                Thread.Sleep(1000);
                var watch = Stopwatch.StartNew();
                Shop.Call(app, "OnPrint", "second", 1);
                // The second print must be queued within 2 s, without waiting behind the hung
                // post.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            }
            finally { silent.Stop(); shop.Start(); }
            Shop.Call(app, "FlushPending");
            Shop.Call(app, "ExitApp");
            Shop.Until(() => shop.Records("prints", "slow").Count == 2);   // also runs the app's queued UI work, which saves its settings
            Assert.Equal(new[] { "first", "second" }, shop.Records("prints", "slow").Select(r => r["doc"]));
        }

        /// <summary>A print job that the spooler stand-in lists for a few polls and then finishes.</summary>
        void Print(string name, string doc, int pages)
        {
            // The lines use the Property=value form that ManagementObject reads. The file stays 5
            // s so the watcher sees the job, its deletion finishes the job, and the last pause
            // gives the watcher time to notice.
            File.WriteAllText(Path.Combine(shop.PrintDir, name), "Document=" + doc + "\nTotalPages=" + pages + "\nOwner=guest\n");
            Thread.Sleep(5000);
            File.Delete(Path.Combine(shop.PrintDir, name));
            Thread.Sleep(2500);
        }
    }
}
