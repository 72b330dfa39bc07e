/*
 * Exercises the updater's transaction through a scripted execution that records each step and
 * returns preset installer exit codes and start confirmations. RunAsync walks verify, stop and
 * install for the next release, then starts it or rolls back by stopping, installing the previous
 * release, cleaning the new files and starting the previous one; the reported phases and the
 * returned outcome string are asserted. ShownAtNextStart writes that outcome to a result file,
 * reads it back and feeds it to the view model to get the banner text. A separate test runs the
 * Windows execution against real directories to show the previous installer still runs when the
 * new inventory is invalid.
 */
using System.Text.Json;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.Updates;
using GarroRo.Core.ViewModels;
using GarroRo.Tests.Connection;
using Xunit;

namespace GarroRo.Tests.Updates;

/// <summary>
/// The updater's transaction over a scripted execution (installer exit codes and whether the
/// started app confirms), and its result as the app shows it at the next start.
/// </summary>
public class UpdateTransactionTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task UpdaterInstallsTheNextReleaseAndConfirmsItsStart()
    {
        var execution = new ScriptedExecution(nextExit: 0, nextStarts: true, previousExit: 0, previousStarts: true);
        var phases = new List<string>();

        var outcome = await new UpdateTransaction(execution, phases.Add).RunAsync(Ct);

        Assert.Equal("succeeded", outcome);
        // Phases arrive through the callback passed to the constructor; a clean success never
        // reports rolling-back.
        Assert.Equal(["installing", "restarting"], phases);
        Assert.Equal("verify stop install-next start-next", string.Join(' ', execution.Steps));
        // Only a success appends " · v1.1.0" from the recorded result to the banner text.
        Assert.Equal(Strings.UpdaterComplete + " · v1.1.0", ShownAtNextStart(outcome));
    }

    /// <summary>
    /// Traced by row: next exit 3010 stops before any start; next exit 1 or an unconfirmed start
    /// rolls back. During rollback, previous exit 3010 cleans but starts nothing, previous exit
    /// 1603 skips cleaning, and a previous start that is not confirmed ends as failed.
    /// </summary>
    [Theory]
    [InlineData(3010, true, 0, true, "restart-required", "verify stop install-next", nameof(Strings.UpdaterReboot))]
    [InlineData(1, true, 0, true, "rolled-back",
        "verify stop install-next stop install-previous clean start-previous", nameof(Strings.UpdaterRestored))]
    [InlineData(0, false, 0, true, "rolled-back", // the new build started but never confirmed
        "verify stop install-next start-next stop install-previous clean start-previous", nameof(Strings.UpdaterRestored))]
    [InlineData(1, true, 3010, true, "rollback-restart-required",
        "verify stop install-next stop install-previous clean", nameof(Strings.UpdaterReboot))]
    [InlineData(1, true, 1603, true, "failed",
        "verify stop install-next stop install-previous", nameof(Strings.UpdaterFailed))]
    [InlineData(0, false, 0, false, "failed",
        "verify stop install-next start-next stop install-previous clean start-previous", nameof(Strings.UpdaterFailed))]
    public async Task TransactionOutcomeFollowsTheInstallerAndTheStart(int nextExit, bool nextStarts,
        int previousExit, bool previousStarts, string expected, string steps, string shown)
    {
        var execution = new ScriptedExecution(nextExit, nextStarts, previousExit, previousStarts);
        var phases = new List<string>();

        var outcome = await new UpdateTransaction(execution, phases.Add).RunAsync(Ct);

        Assert.Equal(expected, outcome);
        Assert.Equal(steps, string.Join(' ', execution.Steps));
        // In these rows rolling-back is reported exactly when the next installer did not return
        // 3010.
        Assert.Equal(nextExit != 3010, phases.Contains("rolling-back"));
        // The resource name is resolved in the current Strings.Culture, so the comparison holds
        // whatever culture the tests run in.
        Assert.Equal(Strings.ResourceManager.GetString(shown, Strings.Culture), ShownAtNextStart(outcome));
    }

    [Fact]
    public async Task RollbackRunsThePreviousInstallerWhenTheNewInventoryIsInvalid()
    {
        // The session lives under the shared UpdatePaths.Root, which is why failed-version.txt
        // there is saved first and restored afterwards.
        var session = Directory.CreateDirectory(Path.Combine(UpdatePaths.Root, "sessions", Guid.NewGuid().ToString("N"))).FullName;
        var install = Directory.CreateTempSubdirectory("garroro-install-").FullName;
        var previous = Directory.CreateTempSubdirectory("garroro-previous-").FullName;
        var failed = Path.Combine(UpdatePaths.Root, "failed-version.txt");
        var failedBefore = File.Exists(failed) ? File.ReadAllText(failed) : null;
        try
        {
            // The new version left an inventory with an entry outside the install directory.
            File.WriteAllText(Path.Combine(install, "payload-files.json"), "[\"../outside.dll\"]");
            File.WriteAllText(Path.Combine(previous, "setup.exe"), "#!/bin/sh\nexit 0\n");
            // The previous installer is a shell script exiting 0 marked executable;
            // File.SetUnixFileMode is not supported on Windows, so this test needs a Unix host.
            File.SetUnixFileMode(Path.Combine(previous, "setup.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var request = Path.Combine(session, "request.json");
            UpdateJson.WriteAtomic(request, new UpdateRequest(install, previous, previous, "1.0.0", "1.1.0", "nonce", false));
            using var execution = new GarroRo.Updater.WindowsUpdateExecution(request);

            // A zero exit shows the previous installer ran despite the inventory entry that leads
            // outside the install directory.
            Assert.Equal(0, await execution.InstallAsync(previous: true, Ct));
        }
        finally
        {
            // Deletes the file when it did not exist beforehand, otherwise puts back its earlier
            // content.
            if (failedBefore is null) File.Delete(failed);
            else File.WriteAllText(failed, failedBefore);
            foreach (var directory in new[] { session, install, previous })
                Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// The result as the updater records it in last-result.json and the app reads it back into the
    /// Settings banner.
    /// </summary>
    private static string? ShownAtNextStart(string outcome)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("garroro-result-").FullName, "last-result.json");
        UpdateJson.WriteAtomic(file, new UpdateResult("1.1.0", outcome, DateTimeOffset.UtcNow));
        // Deserialising with UpdateJson.Options round-trips the record exactly as the app would
        // read it back.
        var result = JsonSerializer.Deserialize<UpdateResult>(File.ReadAllText(file), UpdateJson.Options)!;
        Directory.Delete(Path.GetDirectoryName(file)!, true);
        var trust = UpdateTrust.LoadEmbedded();
        // The service gets a temporary root and the system clock; only ShowResult and the banner
        // properties are used.
        var updates = new UpdatesViewModel(new AppUpdateService(trust, new UpdateTransport(new HttpClient(), trust),
                new ReleaseStandIn.RecordingInstaller(), "1.0.0", Path.GetTempPath(), TimeProvider.System),
            new NoDesktop(), new RecordingLauncher(), new InMemorySettingsStore());
        updates.ShowResult(result);
        // Every outcome must make the banner visible, not just produce text.
        Assert.True(updates.BannerVisible);
        return updates.ResultText;
    }

    /// <summary>
    /// The previous flag selects which exit code and start result to return; each call appends its
    /// step name in call order to Steps.
    /// </summary>
    private sealed class ScriptedExecution(int nextExit, bool nextStarts, int previousExit, bool previousStarts)
        : IUpdateExecution
    {
        public List<string> Steps { get; } = [];

        public Task VerifyAsync(CancellationToken ct) => Step("verify");

        public Task StopApplicationAsync(CancellationToken ct) => Step("stop");

        public async Task<int> InstallAsync(bool previous, CancellationToken ct)
        {
            await Step(previous ? "install-previous" : "install-next");
            return previous ? previousExit : nextExit;
        }

        public async Task<bool> StartAndConfirmAsync(bool previous, CancellationToken ct)
        {
            await Step(previous ? "start-previous" : "start-next");
            return previous ? previousStarts : nextStarts;
        }

        public Task CleanNewFilesAsync(CancellationToken ct) => Step("clean");

        /// <summary>
        /// Completes synchronously, so the recorded order matches exactly the order of the
        /// transaction's calls.
        /// </summary>
        private Task Step(string name)
        {
            Steps.Add(name);
            return Task.CompletedTask;
        }
    }
}
