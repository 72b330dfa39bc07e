// The stand-in service itself (see Program.cs): serves the pipe GarroRo.Service.v1 (off Windows the
// Unix socket $TMPDIR/CoreFxPipe_GarroRo.Service.v1) with the protocol PrivilegedServiceClient
// speaks, one request per connection, each way a 4-byte little-endian length and then UTF-8 JSON:
//   {"op":"GetStatus"} | {"op":"StartTun","coreConfig":"…"} | {"op":"StopTun"}
//   | {"op":"SetKillSwitch","enabled":bool,"appPath":"…"}
//   → {"ok":bool,"error":string|null,"status":{"tunRunning","killSwitchActive","applicationVersion"}}
// StartTun runs the core (GARRORO_CORE_PATH, else <app>/core/xray) with the config it is given and
// answers once the core says it started, or with the core's failure line; the stand-in core makes no
// tun adapter but serves the config's mixed inbound as in proxy mode. tunRunning is whether that
// core still runs. The kill switch is state only: there is no firewall here. applicationVersion is
// GARRORO_SERVICE_APP_VERSION, else the three-part version of the GarroRo.dll beside service/, read
// at every request, so an updated app is reported. Its log, pid and the TUN config are kept in
// $TMPDIR/GarroRo.Service/.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarroRo.StandIns.Service;

internal sealed class Service(string stateDirectory)
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(10);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Lock _logSync = new();
    private Process? _core;
    private bool _killSwitch;

    private static string CorePath => Path.GetFullPath(Environment.GetEnvironmentVariable("GARRORO_CORE_PATH") is { Length: > 0 } path
        ? path
        : Path.Combine(AppContext.BaseDirectory, "..", "core", OperatingSystem.IsWindows() ? "xray.exe" : "xray"));

    public async Task RunAsync(string pipeName)
    {
        Directory.CreateDirectory(stateDirectory);
        var pidFile = Path.Combine(stateDirectory, "service.pid");
        File.WriteAllText(pidFile, Environment.ProcessId.ToString());
        // Stopped (down, or by hand): the TUN core goes with it.
        using var stopped = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ =>
        {
            StopCore();
            File.Delete(pidFile);
        });
        Log($"serving {pipeName}");

        var pipe = Listen(pipeName);
        while (true)
        {
            await pipe.WaitForConnectionAsync();
            var connected = pipe;
            // The next instance is listening before this one can end: off Windows the last instance
            // to close takes the socket with it, and a client just connecting would be cut off.
            pipe = Listen(pipeName);
            _ = ServeAsync(connected);
        }
    }

    private static NamedPipeServerStream Listen(string pipeName)
        => new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var owned = pipe;
        try
        {
            var header = new byte[4];
            await pipe.ReadExactlyAsync(header);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) is >= 0 and <= 16 << 20 and var length
                ? length
                : throw new InvalidDataException("bad frame length")];
            await pipe.ReadExactlyAsync(body);
            var reply = Encoding.UTF8.GetBytes((await HandleAsync(JsonNode.Parse(body) as JsonObject)).ToJsonString());
            BinaryPrimitives.WriteInt32LittleEndian(header, reply.Length);
            await pipe.WriteAsync(header);
            await pipe.WriteAsync(reply);
            await pipe.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            // A caller that only checked the pipe is there, went away, or sent no JSON object.
        }
    }

    private async Task<JsonObject> HandleAsync(JsonObject? request)
    {
        await _gate.WaitAsync();
        try
        {
            string? error = null;
            switch ((string?)request?["op"])
            {
                case "GetStatus":
                    break;
                case "StartTun":
                    error = await StartTunAsync((string?)request!["coreConfig"]);
                    break;
                case "StopTun":
                    StopCore();
                    Log("tun stopped");
                    break;
                case "SetKillSwitch":
                    _killSwitch = (bool?)request!["enabled"] ?? false;
                    Log($"kill switch {(_killSwitch ? "on" : "off")} for {(string?)request["appPath"]}");
                    break;
                default:
                    error = $"unknown operation {(string?)request?["op"]}";
                    break;
            }

            return new JsonObject
            {
                ["ok"] = error is null,
                ["error"] = error,
                ["status"] = new JsonObject
                {
                    ["tunRunning"] = _core is { HasExited: false },
                    ["killSwitchActive"] = _killSwitch,
                    ["applicationVersion"] = ApplicationVersion(),
                },
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Null once the core runs; else why it did not.</summary>
    private async Task<string?> StartTunAsync(string? config)
    {
        if (string.IsNullOrEmpty(config))
            return "coreConfig is required";
        StopCore();
        var file = Path.Combine(stateDirectory, "tun-core.json");
        File.WriteAllText(file, config);

        var core = new Process
        {
            StartInfo = new ProcessStartInfo(CorePath, ["run", "-c", file])
            {
                WorkingDirectory = Path.GetDirectoryName(CorePath),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? failure = null;
        DataReceivedEventHandler read = (_, e) =>
        {
            if (e.Data is not { } line)
                return;
            Log("core: " + line);
            if (line.EndsWith(" started", StringComparison.Ordinal))
                started.TrySetResult();
            else if (line.Contains("failed", StringComparison.OrdinalIgnoreCase))
                failure = line;
        };
        core.OutputDataReceived += read;
        core.ErrorDataReceived += read;
        core.Exited += (_, _) => started.TrySetResult();
        try
        {
            core.Start();
        }
        catch (Win32Exception ex)
        {
            core.Dispose();
            return $"the core did not start: {ex.Message}";
        }
        core.BeginOutputReadLine();
        core.BeginErrorReadLine();

        await Task.WhenAny(started.Task, Task.Delay(StartTimeout));
        if (!core.HasExited)
        {
            _core = core;
            Log("tun started");
            return null;
        }
        core.WaitForExit();
        var exitCode = core.ExitCode;
        core.Dispose();
        return failure ?? $"the core exited with code {exitCode}";
    }

    private void StopCore()
    {
        if (_core is not { } core)
            return;
        _core = null;
        try
        {
            core.Kill(entireProcessTree: true);
            core.WaitForExit();
        }
        catch (InvalidOperationException)
        {
            // It had exited already.
        }
        core.Dispose();
    }

    private static string? ApplicationVersion()
    {
        if (Environment.GetEnvironmentVariable("GARRORO_SERVICE_APP_VERSION") is { Length: > 0 } version)
            return version;
        try
        {
            return AssemblyName.GetAssemblyName(Path.Combine(AppContext.BaseDirectory, "..", "GarroRo.dll")).Version?.ToString(3);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException)
        {
            return null;
        }
    }

    private void Log(string text)
    {
        lock (_logSync)
            File.AppendAllText(Path.Combine(stateDirectory, "service.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
    }
}
