using DiscordRPC;
using SolnoMex.Models;

namespace SolnoMex.Services;

/// <summary>
/// Discord Rich Presence: shows the server being played and hands a friend's join (the server's
/// address, the join secret) back to the launcher. Discord being absent or failing never throws.
/// </summary>
public sealed class DiscordService : IDisposable
{
    /// <summary>Placeholder: the launcher's own Discord application id is not part of this tree.</summary>
    private const string ApplicationId = "0";

    private readonly DiscordRpcClient _client = new(ApplicationId);

    /// <summary>Raised, off the UI thread, with the join secret: the server's address.</summary>
    public event Action<string?>? JoinRequested;

    public DiscordService()
    {
        _client.OnJoin += (_, message) => JoinRequested?.Invoke(message.Secret);
        // Initialize connects on the client's own thread, so the constructor does not wait for it.
        Try(() => _client.Initialize());
        Try(() =>
        {
            // Join events need the launcher registered as Discord's URI scheme.
            _client.RegisterUriScheme();
            _client.Subscribe(EventType.Join);
        });
    }

    public void SetInGame(MasterServer server) => Try(() => _client.SetPresence(new RichPresence
    {
        Details = server.Name,
        State = server.MapLabel,
        Party = new Party { ID = server.Addr, Size = server.Players, Max = server.MaxPlayers },
        Secrets = new Secrets { JoinSecret = server.Addr },
        Timestamps = Timestamps.Now,
    }));

    public void SetIdle() => Try(_client.ClearPresence);

    public void Dispose() => Try(_client.Dispose);

    private static void Try(Action action)
    {
        try { action(); }
        catch { /* Discord is optional. */ }
    }
}
