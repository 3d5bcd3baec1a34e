/*
 * Tests that build DNS queries and replies, a DHCP inform packet, date bytes and HTTP requests,
 * and check them byte for byte, and tests that check how the driver's pending-command list matches
 * replies to commands. Each test builds its input in place; the cache test empties the static DNS
 * cache before filling it, so entries left by other code cannot skew the counts.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SPOT.Hardware;
using Networking;
using Xunit;
using Message = Networking.CC3100Driver.PendingCommand;

/// <summary>
/// The packet code and message matching the jobs rest on.
/// </summary>
public class RulesTests
{
    [Fact]
    public void DnsQueryIsReadBackWithItsIdAndTypeAndOtherTypesBecomeAny()
    {
        var bytes = new DNS.DnsQuery("dev.local") { Type = DNS.RecordTypes.SRV }.ToBytes();
        var query = DNS.ParseDnsQuery(bytes);
        Assert.Equal("dev.local", query.Name);
        Assert.Equal(DNS.RecordTypes.SRV, query.Type);
        // The transaction ID is read from the packet's first two bytes.
        Assert.Equal(bytes.Take(2), query.TransactionID);

        // A type the parser does not keep, such as AAAA, comes back as ANY.
        Assert.Equal(DNS.RecordTypes.ANY, DNS.ParseDnsQuery(new DNS.DnsQuery("dev.local") { Type = DNS.RecordTypes.AAAA }.ToBytes()).Type);
        // For "dev.local" the query is 27 bytes (12 header, 11 encoded name, 4 type and class), so
        // 20 bytes cut the name and parsing yields null; a bare 12-byte header also yields null.
        Assert.Null(DNS.ParseDnsQuery(bytes.Take(20).ToArray()));
        Assert.Null(DNS.ParseDnsQuery(new byte[12]));
    }

    [Fact]
    public void NameResponseEchoesAnAQueryWithOneAnswer()
    {
        var query = new DNS.DnsQuery("dev.local") { TransactionID = new byte[] { 1, 2 } };
        var response = DNS.ConstructNameResponse(query, new byte[] { 10, 0, 0, 7 }, 900);
        // Header: ID 1,2, flags 0x80 (response), one question, one answer, no authority or
        // additional records.
        Assert.Equal(new byte[] { 1, 2, 0x80, 0, 0, 1, 0, 1, 0, 0, 0, 0 }, response.Take(12));
        // The question is echoed as 15 bytes: 11 for the encoded name plus 4 for type and class.
        Assert.Equal(query.ToBytes(false), response.Skip(12).Take(15));
        // The answer ends with type A, class IN, TTL 0x0384 = 900 seconds, a 4-byte length and the
        // address.
        Assert.Equal(new byte[] { 0, 1, 0, 1, 0, 0, 3, 0x84, 0, 4, 10, 0, 0, 7 }, response.Skip(response.Length - 14));
    }

    [Fact]
    public void NameResponseToAServiceQueryHoldsPtrSrvAAndTxtRecords()
    {
        var query = new DNS.DnsQuery("dev.local") { Type = DNS.RecordTypes.ANY };
        var response = DNS.ConstructNameResponse(query, new byte[] { 10, 0, 0, 7 }, 900, new[] { "a=1" });
        // No question is echoed; one answer and three additional records follow the header.
        Assert.Equal(new byte[] { 0, 0, 0x80, 0, 0, 0, 0, 1, 0, 0, 0, 3 }, response.Take(12));
        // The PTR record's name starts at offset 12, straight after the header, and the SRV record
        // follows it.
        var ptr = response.Locate(DNS.EncodeDnsName(DNS.ServiceSuffix));
        var srv = response.Locate(DNS.EncodeDnsName("dev." + DNS.ServiceSuffix), (ushort)(ptr + 1));
        Assert.True(ptr == 12 && srv > ptr);
        // SRV data: priority 0, weight 0, port 0x50 = 80, then a target starting with the label
        // "dev".
        Assert.True(response.Locate(new byte[] { 0, 0, 0, 0, 0, 0x50, 3, (byte)'d', (byte)'e', (byte)'v', 5 }) > srv);
        // The TXT record closes the packet: length 4, then the one-byte string length 3 and "a=1".
        Assert.Equal(new byte[] { 0, 4, 3, (byte)'a', (byte)'=', (byte)'1' }, response.Skip(response.Length - 6));
    }

    /// <summary>
    /// Builds a reply with one A answer whose name is a 0xC0 0x0C pointer back to the question name
    /// at offset 12.
    /// </summary>
    static byte[] Answer(string name, uint ttl, params byte[] ip)
    {
        var packet = new ListOfByte { 0xAB, 0xCD, 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 };
        packet.AddRange(DNS.EncodeDnsName(name));
        packet.AddRange(new byte[] { 0, 1, 0, 1, 0xC0, 0x0C, 0, 1, 0, 1 });
        packet.AddRange(ttl.ToBytes(false));
        packet.AddRange(new byte[] { 0, 4 });
        packet.AddRange(ip);
        return packet;
    }

    [Fact]
    public void DnsAnswerIsCachedUntilItExpiresAndPrunedOnlyFromFiveEntries()
    {
        // The TTL of 60 becomes an expiration 60 seconds past the uptime at parse time; the range
        // allows a second of test delay.
        var answer = DNS.ParseDnsAnswer(Answer("host.example", 60, 10, 0, 0, 9));
        Assert.Equal("host.example", answer.Name);
        Assert.InRange(answer.Expiration, PowerState.Uptime.Add(TimeSpan.FromSeconds(59)), PowerState.Uptime.Add(TimeSpan.FromSeconds(60)));
        // "host.example" encodes to 14 bytes, so the full packet is 46 bytes; 40 bytes end just
        // after the TTL and parse to null.
        Assert.Null(DNS.ParseDnsAnswer(Answer("host.example", 60, 10, 0, 0, 9).Take(40).ToArray()));

        DNS.dnsCache.Clear();
        for (var i = 0; i < 4; i++)
            DNS.AddAnswerToCache(new DnsAnswer { Name = "old" + i, Type = 1, Expiration = TimeSpan.Zero, Value = new byte[4] });
        Assert.True(DNS.DnsCacheContains("old3"));
        // Adding the fifth entry drops old3 while old0 stays.
        DNS.AddAnswerToCache(answer);
        // Lookup ignores case in the name.
        Assert.Equal(new byte[] { 10, 0, 0, 9 }, DNS.DnsIpFromCache("HOST.example"));
        Assert.False(DNS.DnsCacheContains("old3"));
        Assert.True(DNS.DnsCacheContains("old0"));

        var hour = PowerState.Uptime.Add(TimeSpan.FromHours(1));
        Assert.InRange(DNS.ParseDnsAnswer(Answer("host.example", 3600, 10, 0, 0, 9)).Expiration, hour.Subtract(TimeSpan.FromSeconds(1)), hour.Add(TimeSpan.FromSeconds(1)));
        DNS.dnsCache.Clear();
        // 31 is the offset just past the question: 12 header bytes, 15 for the encoded
        // "other.example", 4 for type and class.
        DNS.AddAnswersToCache(Answer("other.example", 3600, 10, 0, 0, 8), 31, 1);
        Assert.Equal(new byte[] { 10, 0, 0, 8 }, DNS.DnsIpFromCache("other.example"));
        Assert.InRange(((DnsAnswer)DNS.dnsCache[0]).Expiration, hour.Subtract(TimeSpan.FromSeconds(1)), hour.Add(TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void DhcpInformCarriesTheAddressMacAndHostName()
    {
        var mac = new byte[] { 8, 0, 0x28, 1, 2, 3 };
        var inform = DHCP.ConstructInformMessage(new byte[] { 10, 0, 0, 7 }, mac, "dev");
        // 236 fixed bytes, the 4-byte magic cookie, option 53 (3 bytes), option 61 (9), option 12
        // (5) and the end mark make 258.
        Assert.Equal(258, inform.Length);
        Assert.Equal(new byte[] { 1, 1, 6, 0 }, inform.Take(4));
        Assert.Equal(new byte[] { 10, 0, 0, 7 }, inform.Skip(12).Take(4));
        Assert.Equal(mac, inform.Skip(28).Take(6));
        // Message type 8 is DHCPINFORM; the client ID is hardware type 1 followed by the MAC.
        Assert.Equal(new byte[] { 0x63, 0x82, 0x53, 0x63, 53, 1, 8, 61, 7, 1 }, inform.Skip(236).Take(10));
        Assert.Equal(mac, inform.Skip(246).Take(6));
        Assert.Equal(new byte[] { 12, 3, (byte)'d', (byte)'e', (byte)'v', 0xFF }, inform.Skip(252));
        // The host name is UTF-8, so é takes two bytes and the length is 4, not 3.
        Assert.Equal(new byte[] { 12, 4, (byte)'d', 0xC3, 0xA9, (byte)'v', 0xFF }, DHCP.ConstructInformMessage(new byte[4], mac, "d\u00e9v").Skip(252));
    }

    [Fact]
    public void DateBytesReadBackWithTheirMilliseconds()
    {
        var time = new DateTime(2026, 12, 18, 16, 30, 45, 500);
        Assert.Equal(time, time.ToBytes().ToDateTime());
    }

    [Fact]
    public void MessagesMatchByOpcodeSocketAndAgeWithWildcardsOnEitherSide()
    {
        var list = new SafeMessageList();
        var bind = new Message { Opcode = Opcodes.SL_OPCODE_SOCKET_BIND, WaitOpcode = Opcodes.SL_OPCODE_SOCKET_BINDASYNCRESPONSE, WaitSocket = 3 };
        list.Add(bind);
        // UNKOWN and socket 255 act as wildcards in the query.
        Assert.True(list.Any(Opcodes.SL_OPCODE_SOCKET_BINDASYNCRESPONSE, 3));
        Assert.True(list.Any(Opcodes.SL_OPCODE_UNKOWN, 255));
        Assert.False(list.Any(Opcodes.SL_OPCODE_SOCKET_BINDASYNCRESPONSE, 4));
        Assert.False(list.Any(Opcodes.SL_OPCODE_SOCKET_LISTENASYNCRESPONSE, 3));
        // A command created before the given tick count does not match.
        Assert.False(list.Any(Opcodes.SL_OPCODE_SOCKET_BINDASYNCRESPONSE, 3, bind.CreateTime.Ticks + 1));

        var anyReply = new Message { Opcode = Opcodes.SL_OPCODE_SOCKET_RECV, WaitOpcode = Opcodes.SL_OPCODE_UNKOWN, WaitSocket = 255 };
        list.Add(anyReply);
        // The stored command's own UNKOWN and 255 also match any reply, while bind's opcode does
        // not.
        Assert.Same(anyReply, list.NextWhere(Opcodes.SL_OPCODE_SOCKET_RECVASYNCRESPONSE, 7));

        var received = new CC3100Driver.ReceivedResponse { Opcode = Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE, WaitOpcode = Opcodes.SL_OPCODE_SOCKET_RECVFROMASYNCRESPONSE, Content = new byte[] { 5, 0, 6, 0 } };
        // For this reply the socket comes from the content's third byte, 6, not its first.
        Assert.Equal(6, received.WaitSocket);

        // The flag picks the first command whose ResponseReturned equals it.
        Assert.Same(bind, list.Next(false));
        bind.ResponseReturned = true;
        Assert.Same(bind, list.Next(true));
        Assert.Same(anyReply, list.Next(false));
        // Afterwards one entry remains, and it is anyReply.
        list.RemoveLast(1);
        Assert.Equal(1, list.Count);
        Assert.Same(anyReply, list.Next(false));
    }

    [Fact]
    public void HttpRequestWithoutAValidRequestLineIsMalformed()
    {
        // Inputs lack a line end, use another protocol or omit the method.
        foreach (var text in new[] { "hello", "GET /index.html", "GET / FTP/1.0\r\n\r\n", " / HTTP/1.1\r\n" })
        {
            var request = new HttpRequest(Encoding.ASCII.GetBytes(text), null);
            Assert.True(request.IsMalformed);
            Assert.Null(request.RequestType);
        }
        Assert.Equal("POST", new HttpRequest(Encoding.ASCII.GetBytes("POST /led HTTP/1.1\r\nHost: x\r\n\r\n"), null).RequestType);
    }
}
