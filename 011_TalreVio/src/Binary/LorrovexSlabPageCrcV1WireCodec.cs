using System;
using System.Buffers.Binary;
using TalreVio.Hashing;
using Robotico.Result;
using Robotico.Result.Errors;

namespace TalreVio.Binary;

/// <summary>
/// Composes and decodes the v1 slab page-CRC section: a magic header, a version, a length
/// and an inner CRC over the per-window CRC table.
/// </summary>
internal static class LorrovexSlabPageCrcV1WireCodec
{
	internal static int WindowByteLength => 4080;

	/// <summary>
	/// Section layout: 8-byte magic, version 1, payload length and payload CRC at 8, 12 and 16,
	/// then the payload at 20. The payload holds the window size, the window count and one
	/// little-endian CRC per window.
	/// </summary>
	internal static Result<byte[]> TryComposeSection(ReadOnlySpan<uint> pageCrcs)
	{
		// Eight bytes for the window size and count, then four per CRC; 3 windows give 20 bytes.
		int infoLen = 8 + pageCrcs.Length * 4;
		byte[] zipped = new byte[infoLen];
		BinaryPrimitives.WriteUInt32LittleEndian(zipped.AsSpan(0), (uint)WindowByteLength);
		BinaryPrimitives.WriteUInt32LittleEndian(zipped.AsSpan(4), (uint)pageCrcs.Length);
		for (int i = 0; i < pageCrcs.Length; i++)
		{
			BinaryPrimitives.WriteUInt32LittleEndian(zipped.AsSpan(8 + i * 4), pageCrcs[i]);
		}

		// The inner CRC covers only the payload, so loading can reject a damaged table before
		// reading any entry.
		uint innerCrc = LorrovexIeeeCrc32.Compute(zipped);
		// Twenty header bytes precede the payload; a 20-byte payload yields a 40-byte section.
		byte[] section = new byte[LorrovexSlabPageCrcSectionConstants.SectionHeaderByteLength + zipped.Length];
		LorrovexSlabPageCrcSectionConstants.MagicAscii.CopyTo(section.AsSpan(0, LorrovexSlabPageCrcSectionConstants.MagicLength));
		BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(8), LorrovexSlabPageCrcSectionConstants.SectionVersion);
		BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(12), (uint)zipped.Length);
		BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(16), innerCrc);
		zipped.CopyTo(section.AsSpan(LorrovexSlabPageCrcSectionConstants.SectionHeaderByteLength));
		return Result.Success(section);
	}

	/// <summary>
	/// Each check runs before the bytes it protects are read, and every failure is returned as an
	/// MDB_SLAB_CRC error rather than thrown.
	/// </summary>
	internal static Result<uint[]> TryLoad(ReadOnlySpan<byte> sectionBytes)
	{
		if (sectionBytes.Length < LorrovexSlabPageCrcSectionConstants.SectionHeaderByteLength)
		{
			return Result.Error<uint[]>(
				new SimpleError("Slab page CRC section header too small.", "MDB_SLAB_CRC"));
		}
		if (!LooksLikeSection(sectionBytes))
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC section magic mismatch.", "MDB_SLAB_CRC"));
		}
		if (BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[8..]) != LorrovexSlabPageCrcSectionConstants.SectionVersion)
		{
			return Result.Error<uint[]>(new SimpleError("Unsupported slab page CRC section version.", "MDB_SLAB_CRC"));
		}

		// A length above int.MaxValue is kept as a long, so it fails the size check below instead
		// of becoming a negative slice length.
		long length = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[12..]);
		uint innerCrc = BinaryPrimitives.ReadUInt32LittleEndian(sectionBytes[16..]);
		// Trailing bytes after the payload are rejected as well as short input, so the section
		// must be exactly sized.
		if (sectionBytes.Length != LorrovexSlabPageCrcSectionConstants.SectionHeaderByteLength + length)
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC section length mismatch.", "MDB_SLAB_CRC"));
		}

		ReadOnlySpan<byte> info = sectionBytes.Slice(LorrovexSlabPageCrcSectionConstants.SectionHeaderByteLength, (int)length);
		if (LorrovexIeeeCrc32.Compute(info) != innerCrc)
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC section CRC mismatch.", "MDB_SLAB_CRC"));
		}

		// The CRC check above cannot catch a payload too short to hold the window size and count.
		if (info.Length < 8)
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC payload empty.", "MDB_SLAB_CRC"));
		}

		uint windowBytes = BinaryPrimitives.ReadUInt32LittleEndian(info[..4]);
		// Stored CRCs cover windows of exactly this size, so a table built with another size is
		// unusable and is rejected.
		if (windowBytes != (uint)WindowByteLength)
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC window size mismatch.", "MDB_SLAB_CRC"));
		}

		uint storedCount = BinaryPrimitives.ReadUInt32LittleEndian(info[4..]);
		// A count too large for the payload is caught here before the array is allocated.
		if (info.Length != 8 + (long)storedCount * 4)
		{
			return Result.Error<uint[]>(new SimpleError("Slab page CRC table length mismatch.", "MDB_SLAB_CRC"));
		}

		int windowCount = (int)storedCount;

		uint[] crcs = new uint[windowCount];

		// On a multi-core host with a large window table, decode the table in
		// parallel; a copied-out byte array keeps each worker off the shared span.
		int fanout = windowCount >= 64 ? Math.Min(Environment.ProcessorCount, windowCount) : 1;
		if (fanout == 1)
		{
			for (int i = 0; i < windowCount; i++)
			{
				crcs[i] = BinaryPrimitives.ReadUInt32LittleEndian(info.Slice(8 + i * 4));
			}

			return Result.Success(crcs);
		}

		// Lambdas cannot capture a span, so the payload is copied once to an array that the
		// workers share.
		byte[] owned = info.ToArray();
		var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = fanout };
		// Each index writes only its own slot, so no locking is needed.
		System.Threading.Tasks.Parallel.For(
			0,
			windowCount,
			options,
			i => crcs[i] = BinaryPrimitives.ReadUInt32LittleEndian(owned.AsSpan(8 + i * 4)));
		return Result.Success(crcs);
	}

	internal static bool LooksLikeSection(ReadOnlySpan<byte> leadingBytes)
	{
		return leadingBytes.Length >= LorrovexSlabPageCrcSectionConstants.MagicLength
			&& leadingBytes[..LorrovexSlabPageCrcSectionConstants.MagicLength]
				.SequenceEqual(LorrovexSlabPageCrcSectionConstants.MagicAscii);
	}

	/// <summary>
	/// Input longer than a window contributes only its first WindowByteLength bytes.
	/// </summary>
	internal static uint ComputeWindowCrc(ReadOnlySpan<byte> fileBytes)
	{
		if (fileBytes.Length >= WindowByteLength)
		{
			return LorrovexIeeeCrc32.Compute(fileBytes[..WindowByteLength]);
		}

		// A sub-page window is conceptually zero-padded to a full window; the padded bytes are spelled
		// into a stack-allocated scratch buffer rather than allocated per window.
		Span<byte> padded = stackalloc byte[WindowByteLength];
		// The stackalloc does not promise zeroed memory here, so clearing keeps the padding all
		// zero and the CRC repeatable.
		padded.Clear();
		fileBytes.CopyTo(padded);
		return LorrovexIeeeCrc32.Compute(padded);
	}

	/// <summary>
	/// Computes the per-window CRC table over <paramref name="content"/>, fanning the independent
	/// windows across the processor count once the table is large enough.
	/// </summary>
	internal static uint[] ComputeWindowCrcsParallel(ReadOnlySpan<byte> content)
	{
		int window = WindowByteLength;
		// Rounds up so a partial final window still gets an entry; 4081 bytes make 2 windows.
		int count = content.Length == 0 ? 0 : (content.Length + window - 1) / window;
		var crcs = new uint[count];
		if (count == 0)
		{
			return crcs;
		}

		// Below 8 windows the cost of parallel scheduling is not worth paying, so the loop runs
		// serially.
		int fanout = count >= 8 ? Math.Min(Environment.ProcessorCount, count) : 1;
		if (fanout == 1)
		{
			for (int i = 0; i < count; i++)
			{
				int offset = i * window;
				// Only the last window can be shorter; ComputeWindowCrc pads it to full size.
				int windowBytes = Math.Min(window, content.Length - offset);
				crcs[i] = ComputeWindowCrc(content.Slice(offset, windowBytes));
			}

			return crcs;
		}

		// Copy to an owned array so the worker lambdas can close over it.
		byte[] owned = content.ToArray();
		var options = new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = fanout };
		System.Threading.Tasks.Parallel.For(
			0,
			count,
			options,
			i =>
			{
				int offset = i * window;
				int windowBytes = Math.Min(window, owned.Length - offset);
				crcs[i] = ComputeWindowCrc(owned.AsSpan(offset, windowBytes));
			});
		return crcs;
	}
}
