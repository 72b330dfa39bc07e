// Stand-in for the privileged GarroRo service (GarroRo.Service.exe), for development and tests
// only. Off Windows the app's build puts it in <app>/service/ under that file name
// (003_GarroRo/src/GarroRo.csproj), where ServiceInstaller runs it:
//   install        starts `run` in the background, detached from the caller, unless the service
//                  already answers; exits 0 once it answers on its pipe, 1 if it never does
//   run (or none)  serves the pipe until killed (Service.cs)
using System.Diagnostics;
using System.IO.Pipes;
using GarroRo.StandIns.Service;

const string PipeName = "GarroRo.Service.v1";

switch (args)
{
    case ["install"]:
        if (await AnswersAsync())
            return 0;
        // Its own session (off Windows) and no console shared with the installer's caller, so the
        // service outlives both and holds none of their output open.
        var self = Environment.ProcessPath!;
        var start = new ProcessStartInfo(File.Exists("/usr/bin/setsid") ? "/usr/bin/setsid" : self)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (start.FileName != self)
            start.ArgumentList.Add(self);
        if (Path.GetFileNameWithoutExtension(self) == "dotnet")
            start.ArgumentList.Add(typeof(Service).Assembly.Location);
        start.ArgumentList.Add("run");
        Process.Start(start)?.Dispose();
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if (await AnswersAsync())
                return 0;
            await Task.Delay(100);
        }
        return 1;
    case [] or ["run"]:
        await new Service(Path.Combine(Path.GetTempPath(), "GarroRo.Service")).RunAsync(PipeName);
        return 0;
    default:
        Console.Error.WriteLine("usage: GarroRo.Service.exe install|run");
        return 2;
}

static async Task<bool> AnswersAsync()
{
    await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    try
    {
        await pipe.ConnectAsync(500);
        return true;
    }
    catch (Exception ex) when (ex is TimeoutException or IOException)
    {
        return false;
    }
}
