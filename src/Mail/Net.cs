using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Syderio.Mail
{
    // 찾은 복사기 한 대 — Maker는 "sindoh"(예전 화면) 또는 "canon".
    internal class CopierInfo
    {
        public string Ip, Maker, Model;
        public string Name
        {
            get
            {
                string maker = Maker == "canon" ? "캐논" : Maker == "sindoh" ? "신도리코" : Maker;
                return string.IsNullOrEmpty(Model) ? maker : maker + " " + Model;
            }
        }
    }

    // 복사기 찾기 — 이 PC의 랜(/24)마다 80·8000 포트를 짧게 두드려 보고, 답한 곳만 화면을 확인한다.
    internal static class Net
    {
        // 켜져 있는 랜 카드(루프백 빼고).
        internal static IEnumerable<NetworkInterface> UpNics()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        // pcIps가 null이면 이 PC의 IPv4 주소들에서 찾는다.
        public static List<CopierInfo> FindCopiers(IEnumerable<string> pcIps)
        {
            List<string> mine = (pcIps ?? UpNics().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => a.ToString())).Distinct().ToList();
            var hosts = new List<string>();
            foreach (string me in mine)
            {
                string net = me.Substring(0, me.LastIndexOf('.') + 1);
                for (int i = 1; i < 255; i++) if (net + i != me && !hosts.Contains(net + i)) hosts.Add(net + i);
            }
            Log.W("복사기 찾기: " + string.Join(", ", mine.ToArray()) + " 랜 " + hosts.Count + "곳");
            // 모두 한꺼번에 연결을 걸고 1.5초 안에 붙은 것만 본다.
            var probes = new List<Tuple<string, int, TcpClient, IAsyncResult>>();
            foreach (string h in hosts)
                foreach (int port in new[] { 80, 8000 })
                {
                    var c = new TcpClient();
                    try { probes.Add(Tuple.Create(h, port, c, c.BeginConnect(h, port, null, null))); } catch { c.Close(); }
                }
            DateTime end = DateTime.Now.AddMilliseconds(1500);
            foreach (var p in probes) p.Item4.AsyncWaitHandle.WaitOne(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds));
            var open = new HashSet<string>();
            foreach (var p in probes)
            {
                if (p.Item4.IsCompleted && p.Item3.Connected) open.Add(p.Item1 + ":" + p.Item2);
                try { p.Item3.Close(); } catch { }
            }
            var found = new List<CopierInfo>();
            var checks = hosts.Where(h => open.Contains(h + ":80") || open.Contains(h + ":8000")).Select(h => new Thread(() =>
            {
                CopierInfo c = null;
                if (open.Contains(h + ":8000") && new CanonMail(h).IsCanon()) c = new CopierInfo { Ip = h, Maker = "canon" };
                else if (open.Contains(h + ":80") && new ClassicWeb(h).IsClassic()) c = new CopierInfo { Ip = h, Maker = "sindoh" };
                if (c != null) lock (found) found.Add(c);
            }) { IsBackground = true }).ToList();
            checks.ForEach(t => t.Start());
            checks.ForEach(t => t.Join());
            Log.W("복사기 찾기 끝: " + found.Count + "대");
            return found.OrderBy(c => IPAddress.Parse(c.Ip).GetAddressBytes().Aggregate(0L, (a, b) => a * 256 + b)).ToList();
        }
    }

    internal static class NetInfo
    {
        // 이 PC의 IPv4 DNS 서버 — 복사기와 같은 서브넷의 랜 카드 것을 먼저, 겹치지 않게. 못 읽으면 빈 목록.
        public static List<string> PcDns(string copierIp)
        {
            var res = new List<string>();
            try
            {
                IPAddress cip;
                IPAddress.TryParse(copierIp ?? "", out cip);
                var nics = Net.UpNics()
                    .OrderBy(n => cip != null && n.GetIPProperties().UnicastAddresses.Any(u => SameNet(u, cip)) ? 0 : 1);
                foreach (var n in nics)
                    foreach (IPAddress d in n.GetIPProperties().DnsAddresses)
                        if (d.AddressFamily == AddressFamily.InterNetwork && !res.Contains(d.ToString())) res.Add(d.ToString());
            }
            catch (Exception e) { Log.W("PC DNS 읽기 안 됨: " + e.Message); }
            return res;
        }

        static bool SameNet(UnicastIPAddressInformation u, IPAddress ip)
        {
            if (u.Address.AddressFamily != AddressFamily.InterNetwork || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] a = u.Address.GetAddressBytes(), b = ip.GetAddressBytes(), m;
            try { m = u.IPv4Mask.GetAddressBytes(); } catch { m = new byte[] { 255, 255, 255, 0 }; }
            for (int i = 0; i < 4; i++) if ((a[i] & m[i]) != (b[i] & m[i])) return false;
            return true;
        }
    }
}
