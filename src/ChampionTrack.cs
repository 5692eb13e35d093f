namespace BelneLio;

/// <summary>
/// X is nullable, so a sample may carry a time with no known position.
/// </summary>
public sealed record ChampionTrackPoint(double At, double? X, double? Y = null, EnemyCluster? Enemies = null);

public sealed record EnemyCluster(double X, double Y, double XMin, double XMax);

/// <summary>The champion's movement over a session: their position sampled over time.</summary>
public sealed record ChampionTrack(IReadOnlyList<ChampionTrackPoint> Points);
