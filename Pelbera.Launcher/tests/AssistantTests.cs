using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Pelbera.Launcher.Tests;

/// <summary>The game-state integration: payloads POSTed to a started AssistantService, read back
/// from the events it pushed and from assistant.getState.</summary>
public sealed class AssistantTests : IDisposable
{
    private readonly Harness _h = new();
    private readonly HttpClient _game = new();

    public AssistantTests() => _h.Assistant.Start();

    public void Dispose()
    {
        _game.Dispose();
        _h.Dispose();
    }

    private async Task<HttpStatusCode> Send(object payload) =>
        (await _game.PostAsJsonAsync(_h.Assistant.ListenerUri, payload)).StatusCode;

    private static object Payload(int round, object[]? players = null, object? own = null, int count = 8) => new
    {
        match = new { player_count = count, round_number = round, round_phase = "prep" },
        public_player_states = players ?? [],
        private_player_state = own,
    };

    private static object Player(long account, int seq, int slot, int health = 100, int result = 0, int opponent = 0) =>
        new { account_id = account, sequence_number = seq, player_slot = slot, health, combat_result = result, opponent_player_slot = opponent };

    private Task<JsonNode?> State() => _h.Bridge.Call("assistant.getState");

    private List<(string Event, object Payload)> Pushed() => _h.Bridge.Events.Where(e => e.Event.StartsWith("assistant.")).ToList();

    private JsonNode LastUpdate() => _h.Bridge.Posted("assistant.update")[^1]!["state"]!;

    [Fact]
    public async Task A_payload_is_pushed_in_order_and_answered_by_getState()
    {
        _h.Assistant.LocalPersona = () => "Ann";
        Assert.Equal("", (string?)(await State())!["match"]!["match_id"]);

        Assert.Equal(HttpStatusCode.OK, await Send(Payload(1, [Player(11, 1, 1)], new { sequence_number = 1, player_slot = 1, gold_earned_this_round = 5 })));

        // connected, snapshot (the opened match), status, update: one counter, in that order.
        var pushed = Pushed();
        Assert.Equal(["assistant.connected", "assistant.snapshot", "assistant.status", "assistant.update"],
            pushed.Select(e => e.Event));
        Assert.Equal([1L, 2L, 3L, 4L], pushed.Select(e => (long)TestBridge.Json(e.Payload)!["seq"]!));
        Assert.Equal("in_match", (string?)_h.Bridge.Posted("assistant.status")[0]!["status"]);

        var state = await State();
        Assert.Equal(LastUpdate().ToJsonString(), state!.ToJsonString());
        var match = state["match"]!;
        Assert.Equal(32, ((string?)match["match_id"])!.Length);
        Assert.Equal(8, (int)match["player_count"]!);
        Assert.Equal("set_balance", (string?)match["definition_set"]);
        Assert.False((bool)match["joined_late"]!);
        Assert.Equal(1, (int)state["current_round"]!["round_number"]!);
        Assert.Equal(5, (int)state["private_player_state"]!["gold_earned_this_round"]!);
        Assert.Equal(11, (long)state["private_player_account_id"]!);
        Assert.Equal("Ann", (string?)state["local_persona"]);
    }

    [Fact]
    public async Task A_round_going_back_opens_a_new_match_and_a_first_payload_past_round_one_joined_late()
    {
        await Send(Payload(3, [Player(11, 1, 1)], count: 4));
        var first = (await State())!["match"]!;
        Assert.True((bool)first["joined_late"]!);
        Assert.Equal("set_base", (string?)first["definition_set"]);

        await Send(Payload(4, [Player(11, 2, 1)], count: 4));
        Assert.Equal((string?)first["match_id"], (string?)(await State())!["match"]!["match_id"]);

        await Send(Payload(1, [Player(22, 1, 2)]));
        var state = await State();
        Assert.NotEqual((string?)first["match_id"], (string?)state!["match"]!["match_id"]);
        Assert.False((bool)state["match"]!["joined_late"]!);
        Assert.Equal([22L], state["public_player_states"]!.AsArray().Select(p => (long)p!["account_id"]!));
        Assert.Equal(2, _h.Bridge.Posted("assistant.snapshot").Count);
        Assert.Single(_h.Bridge.Posted("assistant.connected"));
    }

    [Fact]
    public async Task A_stale_sequence_number_is_ignored()
    {
        await Send(Payload(1, [Player(11, 5, 1, health: 90), Player(22, 1, 2)], new { sequence_number = 5, player_slot = 2, reroll_cost = 2 }));
        await Send(Payload(1, [Player(11, 4, 1, health: 50)], new { sequence_number = 4, player_slot = 2, reroll_cost = 9 }));

        var state = await State();
        var players = state!["public_player_states"]!.AsArray();
        Assert.Equal(2, players.Count);
        Assert.Equal(90, (int)players.Single(p => (long)p!["account_id"]! == 11)!["health"]!);
        Assert.Equal(2, (int)state["private_player_state"]!["reroll_cost"]!);
        Assert.Equal(22, (long)state["private_player_account_id"]!);

        await Send(Payload(1, [Player(11, 6, 1, health: 70)]));
        Assert.Equal(70, (int)(await State())!["public_player_states"]![0]!["health"]!);
    }

    [Fact]
    public async Task A_combat_result_is_recorded_once_for_its_round()
    {
        await Send(Payload(2, [Player(11, 1, 1), Player(22, 1, 2)]));
        Assert.Empty((await State())!["combat_results"]!.AsObject());

        await Send(Payload(2, [Player(11, 2, 1, result: 1, opponent: 2), Player(22, 2, 2, result: 2, opponent: 1)]));
        await Send(Payload(2, [Player(11, 3, 1, result: 1, opponent: 2)]));
        await Send(Payload(3, [Player(11, 4, 1, result: 3, opponent: 2)]));

        var results = (await State())!["combat_results"]!;
        var mine = results["11"]!.AsArray();
        Assert.Equal([2, 3], mine.Select(r => (int)r!["round_number"]!));
        Assert.Equal(["win", "draw"], mine.Select(r => (string?)r!["result"]));
        Assert.Equal(22, (long)mine[0]!["opponent_account_id"]!);
        Assert.Equal("loss", (string?)results["22"]![0]!["result"]);
        // The held state of 22 still says loss in round 3, but only a state the game sends counts.
        Assert.Single(results["22"]!.AsArray());
    }

    [Fact]
    public async Task A_body_that_is_no_payload_is_refused_and_changes_nothing()
    {
        await Send(Payload(1, [Player(11, 1, 1)]));
        var before = (await State())!.ToJsonString();
        var events = Pushed().Count;

        var notJson = await _game.PostAsync(_h.Assistant.ListenerUri, new StringContent("{not json"));
        Assert.Equal(HttpStatusCode.BadRequest, notJson.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, await Send(new { public_player_states = new[] { Player(11, 2, 1) } }));

        Assert.Equal(before, (await State())!.ToJsonString());
        Assert.Equal(events, Pushed().Count);
    }
}
