namespace BelneLio.Tests;

/// <summary>A fresh folder for one test, removed with everything in it afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("belnelio-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
