/*
 * Checks PrivilegedServiceClient's wire format over a named pipe, with the test playing the
 * service. Each request travels on its own connection as a 4-byte little-endian length followed by
 * that many bytes of UTF-8 JSON. The reply uses the same framing. With no pipe present, status is
 * null. A reply with ok false becomes a PrivilegedServiceException carrying the error text.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using GarroRo.Core.Privileged;
using Xunit;

namespace GarroRo.Tests.Connection;

public class PrivilegedServiceClientTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>Serves one request per connection in the client's frame format.</summary>
    private static async Task<List<JsonObject>> ServeAsync(string pipeName, params string[] replies)
    {
        var requests = new List<JsonObject>();
        foreach (var reply in replies)
        {
            // One server instance per reply, disposed at the end of the iteration, so the client
            // must connect afresh for each request.
            await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(Ct);
            var header = new byte[4];
            await pipe.ReadExactlyAsync(header, Ct);
            // A header holding 18 gives an 18-byte body, which is the size of {"op":"GetStatus"}.
            // The same header array is then reused for the reply length.
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            await pipe.ReadExactlyAsync(body, Ct);
            requests.Add(JsonNode.Parse(body)!.AsObject());

            var answer = Encoding.UTF8.GetBytes(reply);
            BinaryPrimitives.WriteInt32LittleEndian(header, answer.Length);
            await pipe.WriteAsync(header, Ct);
            await pipe.WriteAsync(answer, Ct);
            await pipe.FlushAsync(Ct);
        }
        return requests;
    }

    [Fact]
    public async Task ClientSpeaksTheServiceFrameFormat()
    {
        var pipeName = "GarroRo.Tests." + Guid.NewGuid().ToString("N");
        var client = new PrivilegedServiceClient(pipeName);

        // No server exists yet, so the status call finds no pipe and returns null instead of
        // throwing.
        Assert.Null(await client.GetStatusAsync(Ct));

        // Started without awaiting. The task completes with the parsed requests once both replies
        // are sent.
        var service = ServeAsync(pipeName,
            """{"ok": true, "status": {"tunRunning": true, "killSwitchActive": false, "applicationVersion": "1.2.3"}}""",
            """{"ok": false, "error": "Firewall refused the rule."}""");
        var status = await client.GetStatusAsync(Ct);
        var refused = await Assert.ThrowsAsync<PrivilegedServiceException>(
            () => client.SetKillSwitchAsync(true, "/opt/garroro/GarroRo", Ct));

        Assert.Equal(new PrivilegedStatus(true, false, "1.2.3"), status);
        Assert.Equal("Firewall refused the rule.", refused.Message);
        // Requests are compared as compact JSON, so op names, property names and their order all
        // matter.
        Assert.Equal(
            ["""{"op":"GetStatus"}""", """{"op":"SetKillSwitch","enabled":true,"appPath":"/opt/garroro/GarroRo"}"""],
            (await service).Select(r => r.ToJsonString()));
    }
}
