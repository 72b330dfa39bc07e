using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarroRo.Core.Localization;

namespace GarroRo.Core.Privileged;

/// <summary>
/// Speaks to the service over its named pipe (a Unix domain socket off Windows). One request per
/// connection: a 4-byte little-endian length, then that many bytes of UTF-8 JSON
/// <c>{"op": …, args…}</c>; the reply is framed the same way as
/// <c>{"ok": bool, "error": string?, "status": {tunRunning, killSwitchActive, applicationVersion}?}</c>.
/// </summary>
public sealed class PrivilegedServiceClient(string pipeName = "GarroRo.Service.v1") : IPrivilegedService
{
    /// <summary>A local service answers at once; an absent one must not hold up the caller long.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Null when the service is absent or does not answer; never throws for that.</summary>
    public async Task<PrivilegedStatus?> GetStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (await SendAsync(new JsonObject { ["op"] = "GetStatus" }, cancellationToken)).Status;
        }
        catch (PrivilegedServiceException)
        {
            return null;
        }
    }

    public Task StartTunAsync(string coreConfig, CancellationToken cancellationToken)
        => SendAsync(new JsonObject { ["op"] = "StartTun", ["coreConfig"] = coreConfig }, cancellationToken);

    public Task StopTunAsync(CancellationToken cancellationToken)
        => SendAsync(new JsonObject { ["op"] = "StopTun" }, cancellationToken);

    public Task SetKillSwitchAsync(bool enabled, string appPath, CancellationToken cancellationToken)
        => SendAsync(new JsonObject { ["op"] = "SetKillSwitch", ["enabled"] = enabled, ["appPath"] = appPath }, cancellationToken);

    private async Task<Reply> SendAsync(JsonObject request, CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            throw new PrivilegedServiceException(Strings.ServiceUnavailable, ex);
        }

        Reply? reply;
        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(request);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(header, body.Length);
            await pipe.WriteAsync(header, cancellationToken);
            await pipe.WriteAsync(body, cancellationToken);
            await pipe.FlushAsync(cancellationToken);

            await pipe.ReadExactlyAsync(header, cancellationToken);
            var answer = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            await pipe.ReadExactlyAsync(answer, cancellationToken);
            reply = JsonSerializer.Deserialize<Reply>(answer, Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            throw new PrivilegedServiceException(Strings.ServiceNoReply, ex);
        }

        // The service's own words when it refuses; a reply without them counts as no reply.
        return reply is { Ok: true } ? reply : throw new PrivilegedServiceException(reply?.Error ?? Strings.ServiceNoReply);
    }

    private sealed record Reply(bool Ok, string? Error, PrivilegedStatus? Status);
}
