/*
 * Checks the agent's reads of the game client and live game against LeagueClientStandIn, which
 * answers each path from the JSON file a test serves for it. The LocalServices collection keeps
 * these tests from running alongside others that start or expect no client. The tests cover the
 * match context from summoner and session, the gameflow phase, match history and final stats, the
 * live game snapshot, and the null answers when no client runs.
 */
using System.Text.Json;
using Xunit;

namespace BelneLio.Tests;

[Collection(LocalServices.Name)]
public class LeagueClientTests
{
    private const string Summoner = "lcu/lol-summoner/v1/current-summoner";
    private const string Session = "lcu/lol-gameflow/v1/session";
    private const string Phase = "lcu/lol-gameflow/v1/gameflow-phase";

    [Fact]
    public async Task ResolvesTheMatchFromTheClient()
    {
        using var client = LeagueClientStandIn.Start();
        client.Serve(Summoner, """{"puuid":"p-1","gameName":"Hide","tagLine":"KR1"}""");
        // The match id joins the region given to the call and the gameId, KR and 1234 giving
        // KR_1234, and the queue's mode wins over the map's ARAM.
        client.Serve(Session, """{"gameData":{"gameId":1234,"queue":{"gameMode":"CLASSIC"}},"map":{"gameMode":"ARAM"}}""");

        var context = await LcuClient.TryGetGameContextAsync("KR");

        Assert.NotNull(context);
        Assert.Equal(new SummonerInfo("p-1", "Hide", "KR1"), context.Summoner);
        Assert.Equal("KR_1234", context.RiotMatchId);
        Assert.Equal("CLASSIC", context.GameMode);
    }

    [Fact]
    public async Task MatchRulesForModeMissingGameAndMissingPuuid()
    {
        using var client = LeagueClientStandIn.Start();
        // With no gameName, the displayName fills it.
        client.Serve(Summoner, """{"puuid":"p-1","displayName":"Old name"}""");
        // A queue without a mode falls back to the map's.
        client.Serve(Session, """{"gameData":{"gameId":77,"queue":{"gameMode":""}},"map":{"gameMode":"TFT"}}""");
        var context = await LcuClient.TryGetGameContextAsync("EUW1");
        // Region EUW1 and gameId 77 give EUW1_77.
        Assert.Equal("EUW1_77", context!.RiotMatchId);
        Assert.Equal("TFT", context.GameMode);
        Assert.True(context.IsTeamfightTactics);
        Assert.Equal("Old name", context.Summoner.GameName);

        // No game data: the summoner still, but no match.
        client.Serve(Session, """{"map":{"gameMode":"CLASSIC"}}""");
        context = await LcuClient.TryGetGameContextAsync("KR");
        Assert.Equal("p-1", context!.Summoner.Puuid);
        Assert.Null(context.RiotMatchId);

        // Everything is keyed on the puuid, so a summoner without one is no answer.
        client.Serve(Summoner, """{"gameName":"Hide","tagLine":"KR1"}""");
        Assert.Null(await LcuClient.TryGetGameContextAsync("KR"));
    }

    [Fact]
    public async Task WithNoClientNothingAnswers()
    {
        Assert.Null(LcuClient.TryGetConnection());
        Assert.Null(await LcuClient.TryGetGameContextAsync("KR"));
        Assert.Null(LcuGameflow.TryOpen());
        Assert.Equal((null, null), await LcuClient.TryGetMatchAsync("KR_1234", CancellationToken.None));
        Assert.Null(await LcuClient.TryGetFinalStatsAsync("KR_1234", CancellationToken.None));
        Assert.Null(await LiveClientData.TryGetSnapshotAsync());
    }

    [Fact]
    public async Task ReadsTheClientPhase()
    {
        using var client = LeagueClientStandIn.Start();
        // The phase is served as a JSON string and read afresh on each call, so a changed or
        // removed file shows on the next call.
        client.Serve(Phase, "\"InProgress\"");
        using var gameflow = LcuGameflow.TryOpen();

        Assert.NotNull(gameflow);
        Assert.Equal("InProgress", await gameflow.TryGetPhaseAsync());
        client.Serve(Phase, "\"EndOfGame\"");
        Assert.Equal("EndOfGame", await gameflow.TryGetPhaseAsync());
        client.Remove(Phase);
        Assert.Null(await gameflow.TryGetPhaseAsync());
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("None", null)]
    [InlineData("EndOfGame", false)]
    [InlineData("Lobby", false)]
    [InlineData("Reconnect", true)]
    public void HeldRecordingReadsThePhase(string? phase, bool? matchOn)
    {
        // The ! only quiets the nullable warning for the null case; null and None give no answer,
        // EndOfGame and Lobby false, Reconnect true.
        Assert.Equal(matchOn, HeldRecording.MatchOn(phase!));
    }

    [Fact]
    public async Task ReadsTheFinishedMatch()
    {
        using var client = LeagueClientStandIn.Start();
        // Of the two history entries, the one whose gameId matches the id's 1234 is read.
        client.Serve("lcu/lol-match-history/v1/products/lol/current-summoner/matches",
            """{"games":{"games":[{"gameId":99,"gameDuration":900},{"gameId":1234,"gameDuration":1800,"participants":[{"stats":{"win":false}}]}]}}""");
        client.Serve("lcu/lol-match-history/v1/games/1234", """
            {"participants":[
              {"teamId":100,"championId":157,"stats":{"win":true,"totalDamageDealtToChampions":21000,"goldEarned":12500,
               "visionScore":31,"item0":3031,"item2":3006,"item6":3340,"playerAugment3":9,"playerAugment1":4,"playerAugment2":0}},
              {"teamId":200,"championId":64,"stats":{"win":false}}]}
            """);

        // The loss comes from that entry's win false, though the first participant of the game
        // detail won.
        Assert.Equal(("loss", 1800), await LcuClient.TryGetMatchAsync("KR_1234", CancellationToken.None));
        var stats = await LcuClient.TryGetFinalStatsAsync("KR_1234", CancellationToken.None);

        Assert.NotNull(stats);
        Assert.Equal(2, stats.Count);
        var mine = stats[0];
        Assert.Equal((100, 157, true, 21000, 12500, 31), (mine.TeamId, mine.ChampionId, mine.Win, mine.DamageDealt, mine.GoldEarned, mine.VisionScore));
        // Items has seven slots, item0 to item6, with 0 for those not given.
        Assert.Equal([3031, 0, 3006, 0, 0, 0, 3340], mine.Items);
        // Augments drop the 0 of playerAugment2 and do not follow the JSON order, where 9 came
        // first.
        Assert.Equal([4, 9], mine.Augments);
    }

    [Fact]
    public void FinalStatsKeepUnreportedValuesApart()
    {
        using var doc = JsonDocument.Parse("""
            {"participants":[{"teamId":200,"championId":1,"stats":{"win":"maybe","goldEarned":1.5}},
                             {"teamId":100,"championId":2},
                             {"teamId":100,"championId":3,"stats":{"playerAugmentX":5,"playerAugment2":"7"}}]}
            """);

        // Values of the wrong JSON type read as null: win "maybe" is not a boolean and goldEarned
        // 1.5 is not whole.
        var stats = LcuClient.ParseFinalStats(doc.RootElement);

        // A participant without stats is left out.
        Assert.Equal(2, stats.Count);
        Assert.Null(stats[0].Win);
        Assert.Null(stats[0].GoldEarned);
        Assert.Null(stats[0].DamageDealt);
        // No item at all is "not reported", not seven empty slots.
        Assert.Null(stats[0].Items);
        // playerAugmentX has no number and playerAugment2 holds a string, so no augment is taken.
        Assert.Empty(stats[1].Augments);
        // A document without participants gives an empty list.
        Assert.Empty(LcuClient.ParseFinalStats(JsonDocument.Parse("{}").RootElement));
    }

    [Fact]
    public async Task SamplesTheLiveGame()
    {
        using var client = LeagueClientStandIn.Start();
        // The slot 7 item does not reach ItemsBySlot, which holds only slots 0 and 6 here; the bot
        // entry lacks most fields.
        client.Serve("liveclientdata/allgamedata", """
            {"activePlayer":{"level":11},
             "allPlayers":[
               {"summonerName":"Hide#KR1","championName":"Yasuo","rawChampionName":"game_character_displayname_Yasuo","team":"ORDER",
                "isBot":false,"level":11,"position":"MIDDLE",
                "scores":{"kills":3,"deaths":1,"assists":4,"creepScore":120,"wardScore":7.5},
                "items":[{"slot":0,"itemID":3031},{"slot":6,"itemID":3340},{"slot":7,"itemID":1}],
                "summonerSpells":{"summonerSpellOne":{"displayName":"Flash"},"summonerSpellTwo":{"displayName":"Ignite"}},
                "runes":{"keystone":{"displayName":"Conqueror"}}},
               {"summonerName":"Bot","championName":"Annie","team":"CHAOS","isBot":true}],
             "events":{"Events":[
               {"EventName":"GameStart","EventTime":0.02},
               {"EventName":"ChampionKill","EventTime":300.5,"KillerName":"Hide","VictimName":"Bot","Assisters":["Ally1","Ally2"]}]},
             "gameData":{"gameMode":"CLASSIC","gameTime":612.25}}
            """);

        var snapshot = await LiveClientData.TryGetSnapshotAsync();

        Assert.NotNull(snapshot);
        Assert.Equal(("CLASSIC", 612.25, 11), (snapshot.GameMode, snapshot.GameTime, snapshot.ActiveLevel));
        var me = snapshot.Players[0];
        // SummonerName keeps the tag as the game reports it.
        Assert.Equal(("Hide#KR1", "Yasuo", "ORDER", false, 11, "MIDDLE"), (me.SummonerName, me.ChampionName, me.Team, me.IsBot, me.Level, me.Position));
        Assert.Equal((3, 1, 4, 120, 7.5), (me.Kills, me.Deaths, me.Assists, me.CreepScore, me.WardScore));
        Assert.Equal(new Dictionary<int, int> { [0] = 3031, [6] = 3340 }, me.ItemsBySlot);
        Assert.Equal(("Flash", "Ignite", "Conqueror"), (me.SummonerSpellOne, me.SummonerSpellTwo, me.Keystone));
        Assert.True(snapshot.Players[1].IsBot);
        // Events keeps the GameStart entry at index 0, so the kill is second.
        var kill = snapshot.Events[1];
        Assert.Equal(("ChampionKill", 300.5, "Hide", "Bot"), (kill.EventName, kill.EventTime, kill.KillerName, kill.VictimName));
        Assert.Equal(["Ally1", "Ally2"], kill.Assisters);
    }
}
