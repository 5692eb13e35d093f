namespace BelneLio;

/// <summary>Minimap position and size as fractions of the frame.</summary>
public sealed record MinimapRect(double X, double Y, double W, double H);
