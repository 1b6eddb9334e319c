using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Syderio.Mail.Tests
{
    // The LAN stand-ins of stubs/lan: these tests run only inside `stubs/lan run`.
    internal static class Lan
    {
        public const string Classic = "192.168.77.46", ClassicChanged = "192.168.77.47", ClassicChangedPw = "Office-4747";
        public const string Canon = "192.168.77.100", CanonChanged = "192.168.77.101", CanonChangedId = "manager", CanonChangedPin = "2580";
        public const string Dns = "192.168.77.53";
        public const string User1 = "test1@tree-mail.example", Pw1 = "Tree-test1!", User2 = "test2@tree-mail.example", Pw2 = "Tree-test2!";

        static string Base(string ip) { return ip == Canon || ip == CanonChanged ? "http://" + ip + ":8000" : "http://" + ip; }

        // The stand-in's settings, as it shows them on /_state.
        public static Dictionary<string, object> State(string ip)
        {
            using (var c = new WebClient { Encoding = Encoding.UTF8 })
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(c.DownloadString(Base(ip) + "/_state"));
        }
        public static Dictionary<string, object> Part(string ip, string part) { return (Dictionary<string, object>)State(ip)[part]; }

        // Puts the stand-in back to its first settings.
        public static void Reset(string ip)
        {
            using (var c = new WebClient()) c.UploadString(Base(ip) + "/_reset", "");
        }
    }
}
