/*
 * Holds the per-PC settings and stores them as JSON encrypted with DPAPI at machine scope under
 * the common application data folder, which also holds the outbox file path. The owner PIN is
 * checked against a salted SHA-256 hex hash and the owner password against a salted PBKDF2 hash.
 * ApplyInfo merges shop settings fetched from the cloud into the fields. A null result from Load
 * is what tells Program to run setup.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CafeManager.Client
{
    /// <summary>Per-PC settings. Machine-protected with DPAPI (works for admin and non-admin).</summary>
    class Config
    {
        public string Login = "", Uid = "", Refresh = "", PcId = "", PcName = "PC 1", Shop = "";
        public string PinHash = "", PinSalt = "", PwdHash = "", PwdSalt = "";
        public double RateHour = 30, RatePage = 5;
        public int MinMinutes = 0;              // minimum billed minutes per session
        public string Board = "";

        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EVVIRIOCafeManager"); } }
        static string FilePath { get { return Path.Combine(Dir, "client.dat"); } }
        public static string QueuePath { get { return Path.Combine(Dir, "pending.json"); } }

        public static Config Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Unprotect must get the same entropy bytes Save passes to Protect; a mismatch or
                // a file protected on another machine throws, and Load then returns null.
                var plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Encoding.UTF8.GetBytes("evvirio-cafe"), DataProtectionScope.LocalMachine));
                var c = Cloud.Json.Deserialize<Config>(plain);
                // A config without a Uid counts as absent, so setup runs again.
                return string.IsNullOrEmpty(c?.Uid) ? null : c;
            }
            catch { return null; }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var b = Encoding.UTF8.GetBytes(Cloud.Json.Serialize(this));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(b, Encoding.UTF8.GetBytes("evvirio-cafe"), DataProtectionScope.LocalMachine));
            }
            catch { /* non-fatal */ }
        }

        // ---------------- password (PBKDF2) / pin (SHA-256) ----------------
        public static string Sha(string s)
        {
            // Lowercase hex with the dashes removed, so the result is 64 characters.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }
        public static string Pbkdf(string pwd, string salt)
        {
            // 20000 iterations and 32 derived bytes give a 44-character Base64 string; a null
            // password is hashed as the empty string.
            using (var kdf = new Rfc2898DeriveBytes(pwd ?? "", Encoding.UTF8.GetBytes(salt), 20000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }
        public bool CheckPin(string pin)
        {
            // An empty PinHash means no PIN is set, so every PIN is rejected. The input is trimmed
            // and prefixed with the salt, so "1234 " matches the same hash as "1234".
            return PinHash != "" && Sha(PinSalt + (pin ?? "").Trim()) == PinHash;
        }
        public bool CheckPassword(string pwd)
        {
            // Unlike the PIN, the password is not trimmed before hashing.
            return PwdHash != "" && Pbkdf(pwd, PwdSalt) == PwdHash;
        }
        public void SetPassword(string pwd)
        {
            // A fresh 32-hex-character salt on every call means setting the same password twice
            // stores different hashes.
            PwdSalt = Guid.NewGuid().ToString("N");
            PwdHash = Pbkdf(pwd, PwdSalt);
        }

        public static string SafeKey(string s)
        {
            var sb = new StringBuilder();
            // Every character other than a letter, digit, '-' or '_' becomes '_'. For example " PC
            // 1 " trims to "PC 1" and becomes "PC_1"; null or blank input yields "PC".
            foreach (var ch in (s ?? "").Trim())
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            return sb.Length == 0 ? "PC" : sb.ToString();
        }

        public void ApplyInfo(IDictionary info)
        {
            if (info == null) return;
            if (info.Contains("name")) Shop = Cloud.Str(info, "name");
            if (info.Contains("pinHash")) { PinHash = Cloud.Str(info, "pinHash"); PinSalt = Cloud.Str(info, "pinSalt"); }
            // The rate and minimum fields change only when their key is present, so a partial info
            // object keeps earlier values.
            if (info.Contains("rateHour")) RateHour = Cloud.ToDouble(info["rateHour"]);
            if (info.Contains("ratePage")) RatePage = Cloud.ToDouble(info["ratePage"]);
            if (info.Contains("minMinutes")) MinMinutes = (int)Cloud.ToLong(info["minMinutes"]);
            // Board is assigned without a Contains check, so it takes whatever Cloud.Str returns
            // for a missing key.
            Board = Cloud.Str(info, "board");
        }
    }
}
