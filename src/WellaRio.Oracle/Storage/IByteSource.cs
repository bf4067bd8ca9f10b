/*
 * Read takes a long position, so offsets past int range can be addressed, and returns an int.
 */
namespace WellaRio.Oracle.Storage;

/// <summary>Random-access byte provider.</summary>
public interface IByteSource : IDisposable
{
    string Name { get; }
    long Length { get; }
    int Read(long position, Span<byte> buffer);
}
