/*
 * Exposes at most a set number of bytes of another stream as a forward-only, read-only stream, so
 * a reader sees the end after those bytes even when the inner stream holds more. Disposing it does
 * not dispose the inner stream.
 */
namespace Installer.Bootstrapper.Services;

internal sealed class BoundedReadStream(Stream inner, long length) : Stream
{
    private readonly Stream _inner = inner;
    private long _remaining = length;

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Once the count reaches zero, this reports end of stream without reading the inner stream
        // again.
        if (_remaining <= 0)
        {
            return 0;
        }

        // The cast cannot overflow, because the minimum is at most count, an int. With count 4096
        // and 100 bytes left, only 100 are requested. The count drops by the bytes actually read.
        var read = _inner.Read(buffer, offset, (int)Math.Min(count, _remaining));
        _remaining -= read;
        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
