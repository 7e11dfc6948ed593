// STAND-IN for the Mint licensing client and its licence and update servers, which no package
// registry serves. It keeps the 14-day trial for real, counted from a first-start record in the
// user's own local application data; its licence server refuses every key and every check, and
// its update server cannot be reached. It makes no key and lets nothing pass the trial.
using System.Globalization;

namespace Mint.Client;

public enum LicenceState { Trial, Licensed, Expired, Offline }

public enum CheckOutcome { Confirmed, Unreachable, NoHardware }

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException() : Exception("The server could not be reached.");

public sealed class LicenceInfo
{
    public DateTime UpdatesUntil { get; init; }
    public DateTimeOffset? OfflineUntil { get; init; }
}

public sealed class LicenceStatus
{
    public LicenceState State { get; init; }
    public bool CanRun { get; init; }
    public string Message { get; init; } = "";
    public LicenceInfo? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
}

public sealed class ActivationResult
{
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public required LicenceStatus Status { get; init; }
}

public sealed class RefreshResult
{
    public CheckOutcome Outcome { get; init; }
    public required LicenceStatus Status { get; init; }
}

public sealed class UpdateInfo
{
    public string Version { get; init; } = "";
    public long Size { get; init; }
    public string Notes { get; init; } = "";
}

public sealed class UpdateCheck
{
    public UpdateInfo? Update { get; init; }
    public bool Entitled { get; init; }
    public string LatestVersion { get; init; } = "";
    public string RenewUrl { get; init; } = "";
}

/// <summary>The client: the trial on this PC, and calls to servers that never say yes.</summary>
public sealed class MintClient(string product)
{
    public const int TrialDays = 14;

    string FirstStartFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint", product, "first-start");

    /// <summary>
    /// The status kept on this PC. The first call writes the first-start record; a record that
    /// cannot be read, or a clock set back before it, ends the trial.
    /// </summary>
    public LicenceStatus Load()
    {
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset first;
        if (File.Exists(FirstStartFile))
        {
            if (!DateTimeOffset.TryParse(File.ReadAllText(FirstStartFile).Trim(), CultureInfo.InvariantCulture,
                                         DateTimeStyles.RoundtripKind, out first))
                return Ended();
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FirstStartFile)!);
            File.WriteAllText(FirstStartFile, now.ToString("O", CultureInfo.InvariantCulture));
            first = now;
        }
        var used = now - first;
        if (used < TimeSpan.Zero || used >= TimeSpan.FromDays(TrialDays)) return Ended();
        var left = (int)Math.Ceiling(TrialDays - used.TotalDays);
        return new() { State = LicenceState.Trial, CanRun = true, Message = left == 1 ? "1 day of the trial is left." : $"{left} days of the trial are left." };

        static LicenceStatus Ended() => new() { State = LicenceState.Expired, Message = "The trial has ended." };
    }

    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult
    {
        Error = "refused", Message = "The licence server did not accept this key.", Status = Load(),
    });

    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult { Outcome = CheckOutcome.Unreachable, Status = Load() });

    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromException<UpdateCheck>(new MintUnreachableException());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException());

    /// <summary>Nothing is ever downloaded, so there is no installer to start.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool elevate) =>
        throw new System.ComponentModel.Win32Exception(2);
}
