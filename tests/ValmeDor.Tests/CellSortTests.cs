/*
 * Tests LorrovexCellSort.TryCompareNonNullKey, which orders two non-null cells of one wire type
 * and returns a Result carrying a signed int. Each theory row gives a strictly lower cell and a
 * strictly higher cell. The theory compares each pair in both directions and compares the lower
 * cell with itself. A separate fact expects the sort error code when one cell is null or when a
 * cell's wire type differs from the wire passed in.
 */
using System.Numerics;
using ValmeDor;

namespace ValmeDor.Tests;

public class CellSortTests
{
    /// <summary>
    /// The pairs are chosen where raw bits or a signed reading would put them in the wrong order.
    /// 3_000_000_000 and 1UL &lt;&lt; 63 would turn negative if read as signed. -2.5 must sort
    /// below -1.0 although its magnitude is larger. "Z" (0x5A) sorts before "a" (0x61) by ordinal
    /// byte value. A binary that is a prefix of another sorts first. Complex compares the real part
    /// first, so 1+9i sorts below 2+0i.
    /// </summary>
    public static TheoryData<string, LorrovexCellValue, LorrovexCellValue> Ascending() => new()
    {
        { "int32 sign", LorrovexCellValue.Int32(-5), LorrovexCellValue.Int32(3) },
        { "uint32 above int.MaxValue", LorrovexCellValue.UInt32(1), LorrovexCellValue.UInt32(3_000_000_000) },
        { "uint64 high bit", LorrovexCellValue.UInt64(1), LorrovexCellValue.UInt64(1UL << 63) },
        { "double negative", LorrovexCellValue.Double(-2.5), LorrovexCellValue.Double(-1.0) },
        { "single sign", LorrovexCellValue.Single(-0.5f), LorrovexCellValue.Single(0.25f) },
        { "half negative", LorrovexCellValue.Half((Half)(-3)), LorrovexCellValue.Half((Half)(-1)) },
        { "decimal", LorrovexCellValue.Decimal(-0.01m), LorrovexCellValue.Decimal(0.001m) },
        { "utf8 ordinal", LorrovexCellValue.Utf8String("Z"), LorrovexCellValue.Utf8String("a") },
        { "binary prefix", LorrovexCellValue.Binary([1, 2]), LorrovexCellValue.Binary([1, 2, 0]) },
        { "big integer", LorrovexCellValue.BigInteger(BigInteger.MinusOne << 80), LorrovexCellValue.BigInteger(BigInteger.One) },
        { "int128", LorrovexCellValue.Int128(Int128.MinValue), LorrovexCellValue.Int128(Int128.MaxValue) },
        { "intptr sign", LorrovexCellValue.IntPtr(-1), LorrovexCellValue.IntPtr(1) },
        { "date only", LorrovexCellValue.DateOnly(new DateOnly(1999, 12, 31)), LorrovexCellValue.DateOnly(new DateOnly(2000, 1, 1)) },
        {
            // 10:00+02:00 is 08:00Z, earlier than 09:00Z: instants order, not wall-clock times.
            "date time offset by instant",
            LorrovexCellValue.DateTimeOffset(new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.FromHours(2))),
            LorrovexCellValue.DateTimeOffset(new DateTimeOffset(2024, 1, 1, 9, 0, 0, TimeSpan.Zero))
        },
        { "complex real first", LorrovexCellValue.Complex(new Complex(1, 9)), LorrovexCellValue.Complex(new Complex(2, 0)) },
    };

    [Theory]
    [MemberData(nameof(Ascending))]
    public void CompareNonNullKey_OrdersByValue(string name, LorrovexCellValue lower, LorrovexCellValue higher)
    {
        // The wire is taken from the lower cell; both cells in every row come from the same
        // factory, so they share it.
        ValmeDorType wire = lower.WireType;
        Assert.True(LorrovexCellSort.TryCompareNonNullKey(wire, lower, higher).IsSuccess(out int lt, out _), name);
        Assert.True(LorrovexCellSort.TryCompareNonNullKey(wire, higher, lower).IsSuccess(out int gt, out _), name);
        // Comparing a cell with itself must give exactly zero, not just a non-negative result.
        Assert.True(LorrovexCellSort.TryCompareNonNullKey(wire, lower, lower).IsSuccess(out int eq, out _), name);
        Assert.True(lt < 0, name);
        Assert.True(gt > 0, name);
        Assert.Equal(0, eq);
    }

    [Fact]
    public void CompareNonNullKey_RefusesNullAndMixedWires()
    {
        var one = LorrovexCellValue.Int32(1);
        // Passing a null cell as either operand is refused with the sort error code, not ordered.
        Assert.True(LorrovexCellSort.TryCompareNonNullKey(ValmeDorType.Int32, one, LorrovexCellValue.NullOf(ValmeDorType.Int32)).IsError(out var e1));
        Assert.Equal("MDB_INDEX_SORT", e1.Code);
        // An Int64 cell compared under the Int32 wire is refused with the same code, even though
        // its value equals the other cell.
        Assert.True(LorrovexCellSort.TryCompareNonNullKey(ValmeDorType.Int32, one, LorrovexCellValue.Int64(1)).IsError(out var e2));
        Assert.Equal("MDB_INDEX_SORT", e2.Code);
    }
}
