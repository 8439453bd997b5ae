/*
 * Positions on one row of a SlabV1 or SlabV2 table at a time and exposes it as raw bytes and
 * decoded cells. TryMoveTo finds the row body: for SlabV1 by fixed-width arithmetic, for SlabV2 by
 * a 4-byte little-endian length prefix at a precomputed offset. With a mapped source the body is
 * read as a span over the mapping; otherwise it is copied into the caller's scratch buffer. Cells
 * are decoded eagerly on each move into one reused builder. Every current-row accessor needs a
 * prior successful TryMoveTo, and a failed move clears the current row.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Robotico.Result;
using Robotico.Result.Errors;
using ValmeDor;
using TalreVio.Binary;

namespace TalreVio;

/// <summary>
/// Forward-only cursor over a <c>SlabV1</c> logical table. Holds a reusable scratch buffer until <see cref="Dispose"/>.
/// </summary>
public sealed class LorrovexSlabRowCursor : ILorrovexSlabRowCursor
{
    private readonly LorrovexMappedDatabase _database;
    private readonly LorrovexSlabTableLayout _layout;
    private readonly byte[] _scratch;
    private readonly LorrovexMmapSlabByteSource? _mmapSource;
    /// <summary>
    /// This builder is reused for every row, with capacity set to the field count. SlabV1 clears it
    /// itself, and SlabV2 hands it to the decode pipeline.
    /// </summary>
    private ImmutableArray<LorrovexCellValue>.Builder _rowCellBuilder;
    private bool _hasCurrent;
    private int _payloadLength;

    /// <summary>Valid only when <see cref="_mmapSource"/> is non-null; offset of row body after any per-row length prefix (absolute mmap offset).</summary>
    private long _currentBodyOffset;

    /// <summary>When true, <see cref="CurrentRowBytes"/> / <see cref="CurrentCells"/> use <see cref="_mmapSource"/> at <see cref="_currentBodyOffset"/> with length <see cref="_payloadLength"/>; scratch is unused for the body.</summary>
    private bool _currentRowUsesMmap;

    private ImmutableArray<LorrovexCellValue> _currentCells;
    private bool _disposed;
    /// <summary>
    /// Holds the SlabV2 length prefix in copy mode, so reading the 4 bytes on each move allocates
    /// nothing.
    /// </summary>
    private readonly byte[] _lenPrefixScratch = new byte[4];

    /// <summary>
    /// In copy mode the scratch array receives row bodies. For SlabV2 its length is the largest
    /// body a move will accept.
    /// </summary>
    internal LorrovexSlabRowCursor(
        LorrovexMappedDatabase database,
        LorrovexSlabTableLayout layout,
        byte[] scratch,
        LorrovexMmapSlabByteSource? mmapSource)
    {
        _database = database;
        _layout = layout;
        _scratch = scratch;
        _mmapSource = mmapSource;
        _rowCellBuilder = ImmutableArray.CreateBuilder<LorrovexCellValue>(layout.Type.Fields.Length);
    }

    public LorrovexTypeDescriptor RowType => _layout.Type;

    public ulong RowCount => _layout.RowCount;

    /// <summary>Fixed row width in bytes (<c>SlabV1</c> only; 0 for <c>SlabV2</c>).</summary>
    public int RowByteLength => _layout.RowByteLength;

    public int CurrentRowPayloadLength
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_hasCurrent)
            {
                throw new InvalidOperationException("Call TryMoveTo successfully before reading the current row.");
            }

            return _payloadLength;
        }
    }

    public bool TryMoveTo(ulong rowIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _database.ThrowIfDisposedForCursor();

        // With RowCount 10, index 10 or above returns false and clears the current row instead of
        // throwing.
        if (rowIndex >= _layout.RowCount)
        {
            _hasCurrent = false;
            return false;
        }

        if (_layout.LayoutKind == LorrovexDataLayoutKind.SlabV1)
        {
            // For example, RowDataOffset 64, RowByteLength 12 and rowIndex 3 give 64 + 36 = 100.
            // The checked block throws OverflowException if the product overflows or exceeds
            // long.MaxValue.
            long rowOffset = _layout.RowDataOffset + checked((long)(rowIndex * (ulong)_layout.RowByteLength));
            _payloadLength = _layout.RowByteLength;
            if (_mmapSource is not null)
            {
                _currentBodyOffset = rowOffset;
                _currentRowUsesMmap = true;
            }
            else
            {
                _database.CopySlabRowBytes(rowOffset, _layout.RowByteLength, _scratch);
                _currentBodyOffset = 0;
                _currentRowUsesMmap = false;
            }

            // SlabV1 rows are read as one Int32 per field. In mmap mode that read goes straight
            // from the mapped span, with no copy.
            _currentCells = MaterializeInt32Row(_layout.Type);
            _hasCurrent = true;
            return true;
        }

        ImmutableArray<long> offsets = _layout.SlabV2LengthPrefixOffsets;
        // The row index is cast to int to index the per-row prefix offsets, and the body starts 4
        // bytes after each prefix.
        long lenPrefixOffset = offsets[(int)rowIndex];
        if (_mmapSource is not null)
        {
            uint bodyLen = BinaryPrimitives.ReadUInt32LittleEndian(_mmapSource.GetSpan(lenPrefixOffset, 4));
            // The payload length is stored as an int, so a prefix above int.MaxValue is rejected
            // rather than wrapping negative.
            if (bodyLen > int.MaxValue)
            {
                _hasCurrent = false;
                return false;
            }

            _currentBodyOffset = lenPrefixOffset + 4;
            _payloadLength = (int)bodyLen;
            _currentRowUsesMmap = true;
        }
        else
        {
            _database.CopySlabRowBytes(lenPrefixOffset, 4, _lenPrefixScratch);
            uint bodyLen = BinaryPrimitives.ReadUInt32LittleEndian(_lenPrefixScratch);
            // In copy mode the body must fit in scratch. With a 4096-byte scratch, a prefix of
            // 5000 fails before any body bytes are copied.
            if (bodyLen > (uint)_scratch.Length)
            {
                _hasCurrent = false;
                return false;
            }

            long bodyOffset = lenPrefixOffset + 4;
            _database.CopySlabRowBytes(bodyOffset, (int)bodyLen, _scratch);
            _currentBodyOffset = 0;
            _payloadLength = (int)bodyLen;
            _currentRowUsesMmap = false;
        }

        ReadOnlySpan<byte> row = _currentRowUsesMmap
            ? _mmapSource!.GetSpan(_currentBodyOffset, _payloadLength)
            : _scratch.AsSpan(0, _payloadLength);

        Result<ImmutableArray<LorrovexCellValue>> decoded = LorrovexSlabRowDecodePipeline.TryDecodeRowBody(_layout.Type, row, _rowCellBuilder);
        // On a decode failure the error is discarded. The move only reports false and leaves no
        // current row.
        if (!decoded.IsSuccess(out ImmutableArray<LorrovexCellValue> cells, out IError? err))
        {
            _hasCurrent = false;
            return false;
        }

        _currentCells = cells;
        _hasCurrent = true;
        return true;
    }

    /// <summary>
    /// The span is rebuilt from the current mode on each call. In copy mode it aliases scratch,
    /// which the next move overwrites.
    /// </summary>
    private ReadOnlySpan<byte> CurrentRowSpanCore()
        => _currentRowUsesMmap ? _mmapSource!.GetSpan(_currentBodyOffset, _payloadLength) : _scratch.AsSpan(0, _payloadLength);

    /// <summary>
    /// The row bytes are reinterpreted as Int32 values in machine byte order, and the first n of
    /// them become the n cells in field order.
    /// </summary>
    private ImmutableArray<LorrovexCellValue> MaterializeInt32Row(LorrovexTypeDescriptor type)
    {
        ReadOnlySpan<byte> rowBody = CurrentRowSpanCore();
        _rowCellBuilder.Clear();
        ReadOnlySpan<int> rowInt32 = MemoryMarshal.Cast<byte, int>(rowBody);
        for (int f = 0; f < type.Fields.Length; f++)
        {
            _rowCellBuilder.Add(LorrovexCellValue.Int32(rowInt32[f]));
        }

        return _rowCellBuilder.ToImmutable();
    }

    /// <summary>
    /// In copy mode the returned span becomes stale after the next TryMoveTo, because it views the
    /// shared scratch buffer.
    /// </summary>
    public ReadOnlySpan<byte> CurrentRowBytes
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_hasCurrent)
            {
                throw new InvalidOperationException("Call TryMoveTo successfully before reading CurrentRowBytes.");
            }

            return CurrentRowSpanCore();
        }
    }

    public ImmutableArray<LorrovexCellValue> CurrentCells
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_hasCurrent)
            {
                throw new InvalidOperationException("Call TryMoveTo successfully before reading CurrentCells.");
            }

            return _currentCells;
        }
    }

    /// <summary>
    /// Only SlabV1 rows are pure Int32 arrays. The span covers the whole row, so its length is
    /// RowByteLength / 4.
    /// </summary>
    public ReadOnlySpan<int> CurrentInt32Cells
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_layout.LayoutKind != LorrovexDataLayoutKind.SlabV1)
            {
                throw new InvalidOperationException("CurrentInt32Cells is only valid for SlabV1.");
            }

            if (!_hasCurrent)
            {
                throw new InvalidOperationException("Call TryMoveTo successfully before reading CurrentInt32Cells.");
            }

            return MemoryMarshal.Cast<byte, int>(CurrentRowBytes);
        }
    }

    /// <summary>
    /// A second call does nothing. After disposal every accessor and TryMoveTo throws
    /// ObjectDisposedException, and the mapped source, if any, is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _hasCurrent = false;
        _mmapSource?.Dispose();
    }
}
