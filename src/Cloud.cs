/*
 * Talks to the shop's cloud: a realtime JSON-tree database over REST and an email/password sign-in
 * service, both at addresses from App.config. Every call goes to <db>/<path>.json?auth=<id token>;
 * the id token is taken from the refresh token and renewed once when the server answers 401. Any
 * other error status throws CloudException, and a server that cannot be reached throws the network
 * error. Stream follows a path as an event stream of put and patch events and reconnects after a
 * drop until it is asked to stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CafeManager.Client
{
    class Cloud
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static string Db { get { return ConfigurationManager.AppSettings["db"].TrimEnd('/'); } }
        static string Auth { get { return ConfigurationManager.AppSettings["auth"].TrimEnd('/'); } }
        /// <summary>Placeholder the server replaces with its clock in ms.</summary>
        public static Dictionary<string, object> ServerTime { get { return new Dictionary<string, object> { { ".sv", "timestamp" } }; } }

        string idToken;
        public string RefreshToken { get; private set; }
        /// <summary>Server clock minus local UTC clock, in ms.</summary>
        public long ServerOffset;
        public long ServerNow { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + ServerOffset; } }

        public Cloud(string uid, string refresh) { RefreshToken = refresh; }

        /// <summary>Signs in; the reply holds localId (the uid), idToken and refreshToken.</summary>
        public static IDictionary SignIn(string email, string password)
        {
            return (IDictionary)Send("POST", Auth + "/signIn", Json.Serialize(new Dictionary<string, object> { {"email",email}, {"password",password}, {"returnSecureToken",true} }));
        }

        void Renew()
        {
            var r = (IDictionary)Send("POST", Auth + "/token", "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(RefreshToken ?? ""), "application/x-www-form-urlencoded");
            idToken = Str(r, "id_token"); RefreshToken = Str(r, "refresh_token");
        }

        string Url(string path) { return Db + "/" + path.Trim('/') + ".json?auth=" + Uri.EscapeDataString(idToken); }

        object Call(string method, string path, object value)
        {
            for (int i = 0; ; i++)
            {
                if (idToken == null) Renew();
                try { return Send(method, Url(path), value == null ? null : Json.Serialize(value)); }
                catch (CloudException e) when (i == 0 && e.Message.StartsWith("401")) { idToken = null; }
            }
        }

        public object Get(string path) { return Call("GET", path, null); }
        public object Put(string path, object value) { return Call("PUT", path, value); }
        public object Patch(string path, object value) { return Call("PATCH", path, value); }
        public object Post(string path, object value) { return Call("POST", path, value); }
        public object Delete(string path) { return Call("DELETE", path, null); }

        static object Send(string method, string url, string body, string type = "application/json")
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 15000;
            try
            {
                if (body != null)
                {
                    var b = Encoding.UTF8.GetBytes(body);
                    req.ContentType = type;
                    using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (var res = req.GetResponse())
                using (var r = new StreamReader(res.GetResponseStream()))
                {
                    var text = r.ReadToEnd();
                    return text == "" || text == "null" ? null : Json.DeserializeObject(text);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                // The server answered with an error status: "<status> <body>".
                using (var r = new StreamReader(e.Response.GetResponseStream()))
                    throw new CloudException((int)((HttpWebResponse)e.Response).StatusCode + " " + r.ReadToEnd());
            }
        }

        /// <summary>
        /// Follows path until stopRequested() is true: each "put" event goes to onEvent as (path,
        /// data), each "patch" as ("patch:" + path, data); onLive tells whether the stream is up.
        /// </summary>
        public void Stream(string path, Action<string, object> onEvent, Action<bool> onLive, Func<bool> stopRequested)
        {
            while (!stopRequested())
            {
                try
                {
                    if (idToken == null) Renew();
                    var req = (HttpWebRequest)WebRequest.Create(Url(path));
                    req.Accept = "text/event-stream"; req.Timeout = 15000; req.ReadWriteTimeout = 90000;
                    using (var res = req.GetResponse())
                    using (var r = new StreamReader(res.GetResponseStream()))
                    {
                        onLive(true);
                        string ev = "", line;
                        while (!stopRequested() && (line = r.ReadLine()) != null)
                        {
                            if (line.StartsWith("event:")) ev = line.Substring(6).Trim();
                            else if (line.StartsWith("data:") && (ev == "put" || ev == "patch"))
                            {
                                var d = (IDictionary)Json.DeserializeObject(line.Substring(5));
                                onEvent((ev == "patch" ? "patch:" : "") + Str(d, "path"), d["data"]);
                            }
                        }
                    }
                }
                // The token may have expired; the next try takes a fresh one.
                catch { idToken = null; }
                onLive(false);
                for (int s = 0; s < 3 && !stopRequested(); s++) Thread.Sleep(1000);
            }
        }

        /// <summary>The value's text, or "" for a missing key or null.</summary>
        public static string Str(IDictionary d, string key) { return d != null && d.Contains(key) && d[key] != null ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : ""; }
        public static double ToDouble(object o) { try { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); } catch { return 0; } }
        public static long ToLong(object o) { try { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); } catch { return 0; } }
    }
}
