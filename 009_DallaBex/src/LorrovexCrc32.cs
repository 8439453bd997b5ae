using ValmeDor.Hashing;
using System;

namespace DallaBex;

/// <summary>
/// 字段索引哈希函数（IEEE 802.3 reflected CRC-32，<see cref="LorrovexIeeeCrc32"/>）。
/// </summary>
internal static class LorrovexCrc32
{
    /// <summary>实现见 <see cref="LorrovexIeeeCrc32.Compute(System.ReadOnlySpan{byte})"/>。</summary>
    public static uint Compute(ReadOnlySpan<byte> data) => LorrovexIeeeCrc32.Compute(data);
}
