using System.Net.Http;
using System.Text.Json;

namespace BelneLio;

/// <summary>
/// One "this player got an assist/kill" notification from the Live Client
/// Data API.
/// </summary>
public sealed record LiveEvent(
    string EventName,
    double EventTime,
    string KillerName,
    string VictimName,
    IReadOnlyList<string> Assisters);
