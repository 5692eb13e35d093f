/*
 * Checks how a stopped recording is found again. Fingerprint turns a mode and roster into a
 * normalised key, and Find picks, among session folders under a work folder, the one that belongs
 * to the same player and match. Session builds such a folder with a progress marker and a one-byte
 * capture.mp4 part.
 */
using Xunit;

namespace BelneLio.Tests;

public class InterruptedRecordingsTests
{
    private static readonly SummonerInfo Me = new("p-1", "Hide", "KR1");

    private static LiveGameSnapshot Snapshot(params (string Team, string Name)[] players) => new("CLASSIC", 0,
        players.Select(p => new LivePlayer(p.Name, "", "", p.Team, false, 0, 0, 0, 0, new Dictionary<int, int>())).ToList(), []);

    /// <summary>A session folder as a stopped recording leaves it: its marker and one part.</summary>
    private static string Session(string workDir, string name, string? matchId, string? fingerprint, string puuid = "p-1")
    {
        string dir = Path.Combine(workDir, name);
        var now = DateTime.UtcNow;
        RecordingProgressFile.Write(dir, new RecordingProgress(Me with { Puuid = puuid }, matchId!, now, now, true,
            ResumeKey: name, MatchFingerprint: fingerprint));
        File.WriteAllBytes(Path.Combine(dir, "capture.mp4"), [1]);
        return dir;
    }

    [Fact]
    public void FingerprintIsTheNormalisedRoster()
    {
        // Mode and team names are upper-cased and trimmed, player names upper-cased with inner
        // spaces removed, and teams sorted, so CHAOS comes before ORDER.
        Assert.Equal("CLASSIC|CHAOS:CD|ORDER:AB",
            InterruptedRecordings.Fingerprint("Classic", Snapshot((" order ", "A b"), ("CHAOS", "Cd"))));
        // A roster that can't tell two games apart gives none.
        Assert.Null(InterruptedRecordings.Fingerprint("CLASSIC", Snapshot(("ORDER", "A"), ("CHAOS", " "))));
        // A blank mode gives no fingerprint either.
        Assert.Null(InterruptedRecordings.Fingerprint(" ", Snapshot(("ORDER", "A"), ("CHAOS", "B"))));
        Assert.Null(InterruptedRecordings.Fingerprint("CLASSIC", null));
    }

    [Fact]
    public void FindsTheSameMatchAgain()
    {
        using var work = new TempDir();
        string same = Session(work.Path, "a", "KR_1", "F1");
        Session(work.Path, "other-player", "KR_1", "F1", puuid: "p-2");
        Session(work.Path, "other-match", "KR_2", "F1");

        // The folder is found though its fingerprint F1 differs from F9: with both match ids
        // present and equal, the fingerprint is not needed. The folders of another puuid or
        // another id are passed over.
        var found = InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), "F9");

        Assert.Equal(same, found?.SessionDir);
        // Parts lists the folder's one capture file.
        Assert.Equal([Path.Combine(same, "capture.mp4")], found!.Parts);
    }

    [Fact]
    public void MatchRulesWhenIdsAreMissingConflictOrRepeat()
    {
        using var work = new TempDir();
        string noId = Session(work.Path, "no-id", null, "F1");
        // With an id missing, the fingerprint decides.
        Assert.Equal(noId, InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), "F1")?.SessionDir);
        // The same folder is not taken when the fingerprints differ.
        Assert.Null(InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), "F2"));

        // Conflicting ids exclude a folder even with the same fingerprint.
        File.Delete(Path.Combine(noId, RecordingProgressFile.Name));
        // Deleting its marker takes the no-id folder out of the search, leaving only this folder
        // with the conflicting KR_2.
        Session(work.Path, "conflict", "KR_2", "F1");
        Assert.Null(InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), "F1"));

        // Two candidates are never merged or chosen between.
        Session(work.Path, "first", "KR_1", null);
        string second = Session(work.Path, "second", "KR_1", null);
        // Both folders carry KR_1 and no fingerprint, so either alone would match.
        Assert.Null(InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), null));

        // A folder whose recording already has an upload manifest is not resumed.
        File.WriteAllText(Path.Combine(second, "upload.json"), "{}");
        // The upload.json in the second folder leaves the first as the only candidate.
        Assert.Equal(Path.Combine(work.Path, "first"),
            InterruptedRecordings.Find(work.Path, new GameContext(Me, "KR_1", "CLASSIC"), null)?.SessionDir);
    }
}
