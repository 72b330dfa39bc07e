/*
 * The parser decodes a base64 body of newline-joined share links in four schemes and returns
 * entries in feed order with host and port. The vmess link's own body is base64 JSON whose "ps"
 * field becomes the entry's Remarks.
 */
using System.Text;
using GarroRo.Core.Subscriptions;
using GarroRo.Engine;
using Xunit;

namespace GarroRo.Tests.Engine;

public class SubscriptionParserTests
{
    [Fact]
    public void Base64ShareLinksBecomeEntries()
    {
        var vmess = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"v":"2","ps":"🇩🇪 Frankfurt","add":"de.example.net","port":"443","id":"5f7c0bb4-93b5-4d41-9cde-1b0c7c1e2f11","aid":"0","net":"ws","path":"/v","tls":"tls"}"""));
        var links = string.Join('\n',
            "vless://0b1c1b5e-5d4f-4a55-9e3c-2b8a1f0e6d21@nl.example.net:8443?security=reality&type=tcp&sni=nl.example.net#%F0%9F%87%B3%F0%9F%87%B1%20Amsterdam",
            "vmess://" + vmess,
            "trojan://secret@fi.example.net:443#Helsinki",
            "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pass")) + "@se.example.net:8388#Stockholm");

        // The joined list is encoded again as a whole, which is how a feed delivers it.
        var result = new ServiceLibSubscriptionParser().Parse(Convert.ToBase64String(Encoding.UTF8.GetBytes(links)));

        Assert.Equal(SubscriptionFormat.Links, result.Format);
        Assert.Equal(
            ["nl.example.net:8443", "de.example.net:443", "fi.example.net:443", "se.example.net:8388"],
            result.Entries.Select(e => $"{e.Address}:{e.Port}"));
        // Index 1 is the vmess entry, whose remark comes from the JSON "ps" field.
        Assert.Equal("🇩🇪 Frankfurt", result.Entries[1].Remarks);
    }
}
