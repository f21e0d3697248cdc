using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Pelbera.Launcher.Bridge;
using Pelbera.Launcher.GameData;

namespace Pelbera.Launcher.Assistant;

/// <summary>
/// Receives the game's game-state integration (GSI) POSTs on 127.0.0.1 and keeps one
/// <see cref="MatchUpdate"/> from them. Everything it tells the UI leaves through one ordered
/// output under one lock, each event numbered (<c>seq</c>): <c>assistant.connected</c> on the
/// game's first payload, <c>assistant.snapshot</c> when a match opens, <c>assistant.status</c>
/// when the match status changes and <c>assistant.update</c> after every payload.
/// <see cref="CurrentState"/> answers the last state published there.
/// </summary>
public sealed class AssistantService(IBridgeEvents events, int port) : IDisposable
{
    /// <summary>The private state before the game sent one; it belongs to no account.</summary>
    private static readonly PrivatePlayerState NoPrivateState = new();

    private static readonly MatchUpdate Empty = new(
        new MatchInfo("", "", 0, "", false), [], NoPrivateState, null, new CurrentRound(0, ""), [], false);

    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _output = new();
    private long _seq;
    private bool _connected;
    private string _status = "waiting";
    private volatile MatchUpdate _published = Empty;

    /// <summary>Where the game posts; GameBoot writes it into the game's GSI config.</summary>
    public string ListenerUri => $"http://127.0.0.1:{port}/";

    /// <summary>The signed-in persona, read for every update.</summary>
    public Func<string?>? LocalPersona { get; set; }

    /// <summary>
    /// Listens with a plain TcpListener rather than HttpListener: on Windows HttpListener needs a
    /// URL reservation (admin) even for 127.0.0.1, and the game only ever sends small POSTs.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public MatchUpdate CurrentState() => _published;

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return; // stopped
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One connection: HTTP/1.1 requests in turn (the game may keep it alive), each with a
    /// Content-Length or chunked body, answered 200 or, when the body is no game-state payload, 400.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var net = client.GetStream();
            // Reads go through a buffer (headers are read a byte at a time); replies go straight out.
            var input = new BufferedStream(net);
            try
            {
                while (await ReadLineAsync(input) is { Length: > 0 })
                {
                    var length = 0;
                    var chunked = false;
                    while (await ReadLineAsync(input) is { Length: > 0 } header)
                    {
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(header.AsSpan(15), CultureInfo.InvariantCulture);
                        chunked |= header.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)
                            && header.Contains("chunked", StringComparison.OrdinalIgnoreCase);
                    }
                    var body = chunked ? await ReadChunksAsync(input) : new byte[length];
                    if (!chunked)
                        await input.ReadExactlyAsync(body, _stop.Token);
                    var status = Receive(body) ? "200 OK" : "400 Bad Request";
                    await net.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: 0\r\n\r\n"), _stop.Token);
                }
            }
            catch (Exception)
            {
                // The game hung up, sent something that is not HTTP, or the service stopped.
            }
        }
    }

    /// <summary>A chunked body (what HTTP clients send when they stream JSON): hex-sized chunks up
    /// to a zero-sized one, then trailers up to a blank line.</summary>
    private async Task<byte[]> ReadChunksAsync(Stream input)
    {
        var body = new MemoryStream();
        int size;
        while ((size = Convert.ToInt32((await ReadLineAsync(input))!.Split(';')[0], 16)) > 0)
        {
            var chunk = new byte[size];
            await input.ReadExactlyAsync(chunk, _stop.Token);
            body.Write(chunk);
            await ReadLineAsync(input); // the CRLF after the chunk
        }
        while (await ReadLineAsync(input) is { Length: > 0 })
        {
        }
        return body.ToArray();
    }

    /// <summary>A header line without its CRLF; null at the end of the stream.</summary>
    private async Task<string?> ReadLineAsync(Stream input)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await input.ReadAsync(one, _stop.Token) == 1)
        {
            if (one[0] == '\n')
                return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            line.Add(one[0]);
        }
        return null;
    }

    /// <summary>Applies one payload and publishes the result. False, with nothing changed or
    /// published, when the body is not a payload.</summary>
    private bool Receive(byte[] body)
    {
        Payload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<Payload>(body, GsiJson.Options);
        }
        catch (JsonException)
        {
            return false;
        }
        if (payload?.Match is not { } match)
            return false;

        lock (_output)
        {
            if (!_connected)
            {
                _connected = true;
                Post("assistant.connected", seq => new { seq });
            }

            var state = _published;
            // A round number going back means the game started another match.
            if (state.Match.MatchId.Length == 0 || match.RoundNumber < state.CurrentRound.RoundNumber)
            {
                var info = new MatchInfo(Guid.NewGuid().ToString("N"), Now(), match.PlayerCount,
                    DefSet.Name(DefSet.ForLobby(match.PlayerCount)), JoinedLate: match.RoundNumber > 1);
                state = Empty with { Match = info, LocalPersona = LocalPersona?.Invoke() };
                PostState("assistant.snapshot", state);
            }

            // One state per account; an older sequence number than the one held is stale.
            var players = new List<PublicPlayerState>(state.PublicPlayerStates);
            var accepted = new List<PublicPlayerState>();
            foreach (var player in payload.PublicPlayerStates ?? [])
            {
                var i = players.FindIndex(p => p.AccountId == player.AccountId);
                if (i >= 0 && player.SequenceNumber < players[i].SequenceNumber)
                    continue;
                if (i < 0)
                    players.Add(player);
                else
                    players[i] = player;
                accepted.Add(player);
            }
            var own = payload.PrivatePlayerState is { } fresh && fresh.SequenceNumber >= state.PrivatePlayerState.SequenceNumber
                ? fresh
                : state.PrivatePlayerState;
            // The private state names no account, only the player slot it plays.
            long? owner = ReferenceEquals(own, NoPrivateState) ? null : players.Find(p => p.PlayerSlot == own.PlayerSlot)?.AccountId;

            // Only states this payload brought count: a held one may still carry an earlier round's result.
            var results = new Dictionary<string, List<CombatRecord>>(state.CombatResults);
            foreach (var player in accepted)
            {
                var key = player.AccountId.ToString(CultureInfo.InvariantCulture);
                var records = results.GetValueOrDefault(key) ?? [];
                if (Outcome(player.CombatResult) is not { } outcome || records.Exists(r => r.RoundNumber == match.RoundNumber))
                    continue;
                var opponent = players.Find(p => p.PlayerSlot == player.OpponentPlayerSlot)?.AccountId ?? 0;
                results[key] = [.. records, new CombatRecord(match.RoundNumber, player.AccountId, opponent,
                    player.OpponentPlayerSlot, player.CombatType, player.CombatDuration, outcome, Now())];
            }

            var status = players.Find(p => p.AccountId == owner)?.FinalPlace > 0 ? "finished" : "in_match";
            if (status != _status)
            {
                _status = status;
                Post("assistant.status", seq => new { seq, status });
            }

            PostState("assistant.update", state with
            {
                PublicPlayerStates = players,
                PrivatePlayerState = own,
                PrivatePlayerAccountId = owner,
                CurrentRound = new CurrentRound(match.RoundNumber, match.RoundPhase ?? ""),
                CombatResults = results,
                LocalPersona = LocalPersona?.Invoke(),
            });
        }
        return true;
    }

    /// <summary>The payload's combat_result: 0 while the round's combat has no result.</summary>
    private static CombatOutcome? Outcome(int combatResult) => combatResult switch
    {
        1 => CombatOutcome.Win,
        2 => CombatOutcome.Loss,
        3 => CombatOutcome.Draw,
        _ => null,
    };

    private static string Now() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Pushes one event with the next sequence number; callers hold the output lock.</summary>
    private void Post(string @event, Func<long, object> payload) => events.PostEvent(@event, payload(++_seq));

    /// <summary>Pushes a state, then makes it the one <see cref="CurrentState"/> answers.</summary>
    private void PostState(string @event, MatchUpdate state)
    {
        Post(@event, seq => new { seq, state = GsiJson.Raw(state) });
        _published = state;
    }

    /// <summary>One POST body: <c>{"match": {...}, "public_player_states": [...],
    /// "private_player_state": {...}}</c>; only <c>match</c> is required.</summary>
    private sealed record Payload(GameMatch? Match, List<PublicPlayerState>? PublicPlayerStates,
        PrivatePlayerState? PrivatePlayerState);

    private sealed record GameMatch(int PlayerCount, int RoundNumber, string? RoundPhase);
}
