namespace DallaBex.IO;

/// <summary>
/// DallaBex's name for the asynchronous whole-file access port; the members are those of
/// <see cref="ValmeDor.IO.IAsyncFileAccessPort"/>.
/// </summary>
public interface IAsyncFileAccessPort : ValmeDor.IO.IAsyncFileAccessPort
{
}
