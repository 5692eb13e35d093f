using System.Diagnostics;

namespace BelneLio;

/// <summary>
/// A read-only stream that, while <c>kbps()</c> is above 0, holds reads to that many kilobits per
/// second (decimal: 1 kbps = 1000 bits/s); at 0 it reads at full speed. The rate is asked for
/// again at every read, so a game starting or ending mid-file changes the pace at once.
/// </summary>
public sealed class ThrottledReadStream(Stream inner, Func<int> kbps) : Stream
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    // When the bytes read so far are due at the current rate, in seconds on _clock.
    private double _dueSeconds;

    // The pace of the read in progress; 0 while unthrottled.
    private int _bytesPerSecond;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;

    public override long Position
    {
        get => inner.Position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int allowed = Allow(count, out TimeSpan wait);
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        return Account(inner.Read(buffer, offset, allowed));
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        int allowed = Allow(buffer.Length, out TimeSpan wait);
        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
        return Account(await inner.ReadAsync(buffer[..allowed], cancellationToken));
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// How much the next read may take and how long it must wait first: at most a tenth of a
    /// second's worth, so the pace stays even instead of sending bursts.
    /// </summary>
    private int Allow(int count, out TimeSpan wait)
    {
        int rate = kbps();
        wait = TimeSpan.Zero;
        if (rate <= 0)
        {
            _bytesPerSecond = 0;
            return count;
        }

        _bytesPerSecond = (int)Math.Min(int.MaxValue, rate * 1000L / 8);
        double now = _clock.Elapsed.TotalSeconds;
        // Time spent idle is not saved up for a burst later.
        if (_dueSeconds < now) _dueSeconds = now;
        else wait = TimeSpan.FromSeconds(_dueSeconds - now);
        return Math.Min(count, Math.Max(1, _bytesPerSecond / 10));
    }

    private int Account(int read)
    {
        if (_bytesPerSecond > 0) _dueSeconds += read / (double)_bytesPerSecond;
        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
