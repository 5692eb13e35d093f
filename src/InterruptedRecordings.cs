namespace BelneLio;

public static class InterruptedRecordings
{
    /// <summary>
    /// Returns the one unfinished recording for this player and match. Returns null when there are
    /// none, several, or the folder scan throws.
    /// </summary>
    public static InterruptedRecording? Find(
        string workDir,
        GameContext current,
        string? fingerprint)
    {
        if (!Directory.Exists(workDir)) return null;

        var candidates = new List<InterruptedRecording>();

        try
        {
            foreach (string path in Directory.GetDirectories(workDir))
            {
                // Completed uploads are durable replay history. This folder is only
                // the source of the repair path for uploads that have no receipt.
                if (File.Exists(Path.Combine(path, "upload.json"))) continue;

                RecordingProgress? progress = RecordingProgressFile.Read(path);
                if (progress is null) continue;

                // A foreign, corrupt, empty, or unparsable file can never become an
                // automatic match choice. Matching the player is necessary but not
                // sufficient: the same account reuses these names every session.
                if (!string.Equals(
                        progress.Summoner.Puuid,
                        current.Summoner.Puuid,
                        StringComparison.Ordinal))
                    continue;

                bool matchKnown =
                    !string.IsNullOrEmpty(progress.RiotMatchId) &&
                    !string.IsNullOrEmpty(current.RiotMatchId);
                bool sameMatch = matchKnown &&
                    string.Equals(
                        progress.RiotMatchId,
                        current.RiotMatchId,
                        StringComparison.OrdinalIgnoreCase);
                // Both systems already prove this is a different match. Player
                // names are never compared in that case: the same display names
                // can join a later game.
                bool different = matchKnown && !sameMatch;
                bool sameFingerprint =
                    !string.IsNullOrEmpty(progress.MatchFingerprint) &&
                    !string.IsNullOrEmpty(fingerprint) &&
                    string.Equals(
                        progress.MatchFingerprint,
                        fingerprint,
                        StringComparison.Ordinal);

                // A folder is kept when the match ids agree. If either id is missing, matching
                // fingerprints are enough. Conflicting ids always exclude it, even when the
                // fingerprints match.
                if (different || (!sameMatch && !sameFingerprint)) continue;

                IReadOnlyList<string> parts = RecordingProgressFile.PartsOnDisk(path);
                // A folder with no part files on disk has nothing to resume.
                if (parts.Count == 0) continue;

                candidates.Add(new InterruptedRecording(path, progress, parts));
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"[record] could not search interrupted recordings: {ex.Message}");
            // One unreadable folder aborts the whole search, so a partial candidate list never
            // picks a recording.
            return null;
        }

        if (candidates.Count == 1) return candidates[0];
        // Folder timestamps are not authority on a clock rollback. Two independent
        // intervals are possible in one folder; do not merge or prefer either one.
        if (candidates.Count > 1)
            Logger.Log(
                "[record] multiple interrupted recordings match the current game; refusing to merge them");

        return null;
    }

    // Stable ended-game fingerprint: one normalized team and name label per player
    // plus game mode. No champion, gold, minute, or death value participates in it.
    public static string? Fingerprint(string? gameMode, LiveGameSnapshot? snapshot)
    {
        if (string.IsNullOrWhiteSpace(gameMode) ||
            snapshot is null ||
            snapshot.Players.Count < 2)
            return null;

        // A player whose name normalizes to empty gives a label like "ORDER:", which is dropped.
        // Ordinal sorting makes the result independent of player order.
        var labels = snapshot.Players
            .Select(p => Normalize(p.Team) + ":" + Normalize(p.SummonerName))
            .Where(p => !p.EndsWith(':'))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        if (labels.Count < 2) return null;
        // Example: mode "Classic" with players (" order ", "A b") and ("CHAOS", "Cd") gives
        // "CLASSIC|CHAOS:CD|ORDER:AB".
        return Normalize(gameMode) + "|" + string.Join('|', labels);
    }

    /// <summary>
    /// Removes every whitespace character, not only the ends, so "A b" and "Ab" produce the same
    /// label.
    /// </summary>
    private static string Normalize(string value)
        => new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .ToUpperInvariant();
}
