/*
 * The rules the jobs rest on: the owner's PIN and password checks, PC ids, merging shop info and
 * loading stored settings in Config, and in Cloud the token renewal, refusals and stream events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace CafeManager.Client.Tests
{
    /// <summary>
    /// RuleTests uses the same Shop fixture, which supplies the account and the counter's Cloud.
    /// </summary>
    public class RuleTests : IClassFixture<Shop>
    {
        readonly Shop shop;
        public RuleTests(Shop s) { shop = s; }

        [Fact]
        public void Pin_is_trimmed_and_salted_password_is_exact_and_nothing_passes_unset()
        {
            var c = new Config();
            // A new Config has neither a PIN nor a password set, so both checks fail even for
            // empty input.
            Assert.False(c.CheckPin("")); Assert.False(c.CheckPassword(""));
            // The PIN hash is Sha over the salt followed by the PIN, "s1" + "1234". CheckPin trims
            // " 1234 " before matching.
            c.ApplyInfo(new Dictionary<string, object> { {"pinHash",Config.Sha("s1" + "1234")}, {"pinSalt","s1"} });
            Assert.True(c.CheckPin(" 1234 ")); Assert.False(c.CheckPin("1235"));
            c.SetPassword("Pw 1");
            // Passwords are not trimmed, so a trailing space fails.
            Assert.True(c.CheckPassword("Pw 1")); Assert.False(c.CheckPassword("Pw 1 "));
        }

        [Fact]
        public void SafeKey_keeps_letters_digits_dash_and_underscore()
        {
            // Outer spaces are trimmed and an inner space or "/" becomes "_"; a blank name falls
            // back to "PC".
            Assert.Equal("PC_1", Config.SafeKey(" PC 1 "));
            Assert.Equal("a-b_c_", Config.SafeKey("a-b_c/"));
            Assert.Equal("PC", Config.SafeKey("  "));
        }

        [Fact]
        public void ApplyInfo_keeps_rates_missing_from_a_partial_info_but_clears_the_board()
        {
            var c = new Config { RateHour = 40, MinMinutes = 15, Board = "old" };
            c.ApplyInfo(new Dictionary<string, object> { {"name","X"}, {"ratePage","2.5"} });
            // The partial info sets the name and parses "2.5" as the page rate, keeps the hourly
            // rate and minimum minutes, and clears Board because the info has none.
            Assert.Equal(new object[] { "X", 40.0, 2.5, 15, "" }, new object[] { c.Shop, c.RateHour, c.RatePage, c.MinMinutes, c.Board });
        }

        [Fact]
        public void Load_gives_null_for_a_missing_or_foreign_file_and_the_saved_settings_otherwise()
        {
            var file = Path.Combine(Directory.CreateDirectory(Config.Dir).FullName, "client.dat");
            File.Delete(file);
            Assert.Null(Config.Load());
            File.WriteAllText(file, "not protected here");
            // Plain text that Load cannot read as saved settings gives null, the same as a missing
            // file.
            Assert.Null(Config.Load());
            new Config { Uid = "u1", PcName = "PC 9" }.Save();
            Assert.Equal("PC 9", Config.Load().PcName);
        }

        [Fact]
        public void Expired_id_token_is_renewed_from_the_refresh_token()
        {
            // The new Cloud has no id token yet, so the first Put calls Renew. If the server
            // answers the Get after the pause with 401, Call drops the token, renews it and
            // retries once.
            var c = new Cloud(Shop.Uid, shop.Counter.RefreshToken);
            c.Put("shops/shop1/t", 1);
            Thread.Sleep(4000);
            Assert.Equal(1, c.Get("shops/shop1/t"));
        }

        [Fact]
        public void Refusals_throw_CloudException_and_patch_answers_the_server_time()
        {
            // The server refuses both calls with an error status, which Send turns into
            // CloudException.
            Assert.Throws<CloudException>(() => Cloud.SignIn(Shop.Email, "wrong"));
            Assert.Throws<CloudException>(() => shop.Counter.Put("shops/shop2/x", 1));
            // The server replaces ServerTime with its clock, so seen must lie within 5 s of
            // ServerNow, which is local UTC plus ServerOffset.
            var r = (IDictionary)shop.Counter.Patch("shops/shop1/p", new Dictionary<string, object> { {"seen",Cloud.ServerTime} });
            Assert.InRange(Cloud.ToLong(r["seen"]) - shop.Counter.ServerNow, -5000, 5000);
        }

        [Fact]
        public void Stream_passes_put_and_patch_events_with_relative_paths()
        {
            var c = new Cloud(Shop.Uid, shop.Counter.RefreshToken);
            var seen = new List<string>();
            bool stop = false;
            c.Put("shops/shop1/s", new Dictionary<string, object> { {"a",1} });
            // Stream runs on a background thread. Setting stop ends it at its next check, and the
            // lock keeps the list safe while the test reads it.
            new Thread(() => c.Stream("shops/shop1/s", (p, d) => { lock (seen) seen.Add(p + "=" + Cloud.Json.Serialize(d)); }, live => { }, () => stop)) { IsBackground = true }.Start();
            // Waiting for the first put event, with path "/" and the whole node, ensures that the
            // later writes arrive as separate events.
            Shop.Until(() => { lock (seen) return seen.Count == 1; });
            shop.Counter.Put("shops/shop1/s/b", 2);
            shop.Counter.Patch("shops/shop1/s", new Dictionary<string, object> { {"a",3} });
            Shop.Until(() => { lock (seen) return seen.Count == 3; });
            stop = true;
            // Paths are relative to the followed node, and a patch is marked by the "patch:"
            // prefix.
            Assert.Equal(new[] { "/={\"a\":1}", "/b=2", "patch:/={\"a\":3}" }, seen);
        }
    }
}
