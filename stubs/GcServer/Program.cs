// A stand-in for the game's server, to run the launcher against: it answers the routes the
// launcher's AuthApi (api/auth/*) and GcContentApi (api/account/*) call, in the shapes their
// records read, with errors as {error, message}. Players live in memory for the life of the
// process; the account figures are computed from matches.json, where a player's matches are the
// ones that name their username.
using System.Security.Cryptography;
using System.Text.Json;

const ulong SteamIdBase = 76561197960265728; // the steamid64 of account id 0

var builder = WebApplication.CreateBuilder(args);
// Without --urls it listens where the launcher's examples point.
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://127.0.0.1:7777");
var app = builder.Build();

var matches = JsonSerializer.Deserialize<MatchFile>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "matches.json")), JsonSerializerOptions.Web)!.Matches;
var players = new List<Player>();

app.MapPost("/api/auth/register", (Credentials c) =>
{
    lock (players)
    {
        if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrEmpty(c.Password) || c.Email?.Contains('@') != true)
            return Error(400, "invalid", "username, email and password are required");
        if (players.Any(p => p.Username.Equals(c.Username, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "taken", "that username is taken");
        var player = new Player(c.Username, c.Email, c.Password, SteamIdBase + 1000 + (ulong)players.Count);
        players.Add(player);
        return Session(player);
    }
});

app.MapPost("/api/auth/login", (Credentials c) =>
{
    lock (players)
    {
        var player = players.Find(p => p.Username == c.Username && p.Password == c.Password);
        return player is null ? Error(401, "bad-credentials", "wrong username or password") : Session(player);
    }
});

// Each refresh rotates both tokens; the old refresh token is no longer known.
app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
{
    lock (players)
    {
        var player = players.Find(p => p.RefreshToken is not null && p.RefreshToken == r.RefreshToken);
        if (player is null)
            return Error(401, "unauthorized", "unknown refresh token");
        Issue(player);
        return Results.Json(new { accessToken = player.AccessToken, refreshToken = player.RefreshToken });
    }
});

app.MapPost("/api/auth/logout", (HttpRequest req) => Authed(req, p =>
{
    p.AccessToken = p.RefreshToken = null;
    return Results.Json(new { });
}));

app.MapGet("/api/account", (HttpRequest req) => Authed(req, p =>
{
    var played = Played(p);
    int Placed(int place) => played.Count(x => x.Seat.Placement == place);
    // A rating moves 25 points per place above or below fourth.
    int Rating(string mode) => 1500 + played.Where(x => x.Match.Mode == mode).Sum(x => 25 * (4 - x.Seat.Placement));
    object Standing(string mode)
    {
        var count = played.Count(x => x.Match.Mode == mode);
        return new { rating = Rating(mode), rd = Math.Max(50, 350 - 40 * count), matches = count };
    }
    return Results.Json(new
    {
        steamid = p.SteamId.ToString(),
        accountId = (long)(p.SteamId - SteamIdBase),
        persona = p.Persona,
        username = p.Username,
        email = p.Email,
        mmrLevel = Rating("standard") / 100,
        mmrLevelScore = Rating("standard") % 100,
        credits = 100L * played.Count + 250L * Placed(1),
        wins = new { first = Placed(1), second = Placed(2), third = Placed(3) },
        ratings = new { standard = Standing("standard"), knockout = Standing("knockout"), duos = Standing("duos") },
        battlePassLevel = 1 + played.Count / 2,
        matchCount = played.Count,
    });
}));

app.MapGet("/api/account/matches", (HttpRequest req) => Authed(req, p => Results.Json(new
{
    matches = Played(p).Select(x => new
    {
        x.Match.Id, x.Match.Mode, x.Match.StartedAt, x.Match.DurationSec, x.Seat.Hero, x.Seat.Placement, x.Seat.Kills,
    }),
})));

app.MapGet("/api/account/stats", (HttpRequest req) => Authed(req, p =>
{
    var played = Played(p);
    return Results.Json(new
    {
        matches = played.Count,
        wins = played.Count(x => x.Seat.Placement == 1),
        top3 = played.Count(x => x.Seat.Placement <= 3),
        kills = played.Sum(x => x.Seat.Kills),
        avgPlacement = played.Count == 0 ? 0 : Math.Round(played.Average(x => x.Seat.Placement), 2),
        modes = played.GroupBy(x => x.Match.Mode).Select(g => new
        {
            mode = g.Key,
            matches = g.Count(),
            wins = g.Count(x => x.Seat.Placement == 1),
            avgPlacement = Math.Round(g.Average(x => x.Seat.Placement), 2),
        }),
    });
}));

// The player's heroes, most played first.
app.MapGet("/api/account/tops", (HttpRequest req) => Authed(req, p => Results.Json(new
{
    heroes = Played(p).GroupBy(x => x.Seat.Hero)
        .Select(g => new { hero = g.Key, matches = g.Count(), wins = g.Count(x => x.Seat.Placement == 1), kills = g.Sum(x => x.Seat.Kills) })
        .OrderByDescending(h => h.matches).ThenByDescending(h => h.wins),
})));

// Only a match the player took part in is shown; any other is as unknown as a missing one.
app.MapGet("/api/account/matches/{id:long}", (long id, HttpRequest req) => Authed(req, p =>
    Played(p).Find(x => x.Match.Id == id).Match is { } match ? Results.Json(match) : Error(404, "not_found", "no such match")));

app.MapPut("/api/account/persona", (PersonaRequest body, HttpRequest req) => Authed(req, p =>
{
    // The stored form: trimmed, inner runs of spaces collapsed.
    var name = string.Join(' ', (body.PersonaName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    if (name.EnumerateRunes().Count() is < 3 or > 20 || name.Any(char.IsControl))
        return Error(400, "invalid", "display name must be 3 to 20 characters");
    p.Persona = name;
    return Results.Json(new { persona = name });
}));

app.Run();

IResult Error(int status, string error, string message) => Results.Json(new { error, message }, statusCode: status);

IResult Session(Player p)
{
    Issue(p);
    return Results.Json(new { steamid = p.SteamId.ToString(), accessToken = p.AccessToken, refreshToken = p.RefreshToken, persona = p.Persona });
}

// A new login or refresh replaces both tokens, so only the latest pair is accepted.
void Issue(Player p)
{
    p.AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    p.RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}

// Answers for the player whose access token is the request's bearer, else 401.
IResult Authed(HttpRequest req, Func<Player, IResult> answer)
{
    var bearer = req.Headers.Authorization.ToString();
    lock (players)
    {
        var player = players.Find(p => p.AccessToken is not null && bearer == "Bearer " + p.AccessToken);
        return player is null ? Error(401, "unauthorized", "sign in again") : answer(player);
    }
}

// The player's matches, newest first.
List<(Match Match, Seat Seat)> Played(Player p) =>
    (from m in matches
     from s in m.Players
     where s.Username.Equals(p.Username, StringComparison.OrdinalIgnoreCase)
     orderby m.StartedAt descending
     select (m, s)).ToList();

record Credentials(string? Username, string? Email, string? Password);
record RefreshRequest(string? RefreshToken);
record PersonaRequest(string? PersonaName);
record MatchFile(List<Match> Matches);
record Match(long Id, string Mode, DateTime StartedAt, int DurationSec, List<Seat> Players);
record Seat(string Username, string Hero, int Placement, int Kills);

sealed record Player(string Username, string Email, string Password, ulong SteamId)
{
    public string Persona { get; set; } = Username;
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}
