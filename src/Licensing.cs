using Mint.Client;

namespace Moniker;

/// <summary>The program's hold on the licensing client: the status now, and where to buy.</summary>
public static class Licensing
{
    public static MintClient Client { get; } = new("Moniker");

    public static LicenceStatus Status { get; private set; } = Client.Load();

    public static event Action? Changed;

    public static UpdateInfo? PendingUpdate { get; set; }

    public const string StoreUrl = "https://moniker.example/buy";
    public const string ManageUrl = "https://moniker.example/account";

    public static string Version { get; } = typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static void Set(LicenceStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>Reads the stored licence again.</summary>
    public static void Reload() => Status = Client.Load();

    public static string ShortLabel(LicenceStatus status) => status.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => "Free trial",
        LicenceState.Offline => "Licence not confirmed",
        _ => "Trial ended",
    };
}
