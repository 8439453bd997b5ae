namespace DallaBex.IO;

/// <summary>
/// DallaBex's name for the whole-file access port; the members are those of
/// <see cref="ValmeDor.IO.IFileAccessPort"/>.
/// </summary>
public interface IFileAccessPort : ValmeDor.IO.IFileAccessPort
{
}
