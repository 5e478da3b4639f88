/*
 * Rewrites a ZIP-format archive by walking its central directory rather than its local headers.
 * ReplaceEntries parses the directory into ArchiveEntry records, checks that every replacement
 * name exists, then writes the entries in directory order. A replaced entry gets a fresh deflated
 * local block and a new central record. Any other entry has its local block copied verbatim and
 * its central record copied with only the local-header offset patched. The new directory is
 * buffered separately and appended with a fresh end record, and IsIntact reuses the same parser as
 * a validity check.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace OBRANOR.Launcher.Display;

/// <summary>
/// Rebuilds a ZIP archive with some entries replaced, keeping every untouched entry byte for byte.
/// </summary>
public static class RfsArchive
{
    const uint LocalHeaderSignature = 0x0403_4B50;
    const uint CentralHeaderSignature = 0x0201_4B50;
    const uint EndOfCentralDirectorySignature = 0x0605_4B50;
    const uint DataDescriptorSignature = 0x0807_4B50;

    /// <summary>
    /// These are the fixed parts of each record; names, extra fields and comments follow them at
    /// variable length.
    /// </summary>
    const int CentralHeaderLength = 46;
    const int LocalHeaderLength = 30;
    const int EndOfCentralDirectoryLength = 22;

    /// <summary>
    /// <paramref name="replacements"/> maps entry names to their new uncompressed content. Every other entry is passed
    /// through unchanged.
    /// </summary>
    public static byte[] ReplaceEntries(
        ReadOnlySpan<byte> archive,
        IReadOnlyDictionary<string, byte[]> replacements)
    {
        ArgumentNullException.ThrowIfNull(replacements);

        var entries = ReadCentralDirectory(archive);

        // All names are checked before anything is written, so a missing name throws without
        // producing a partial result.
        foreach (var name in replacements.Keys)
            if (!entries.Exists(entry => entry.Name == name))
                throw new InvalidDataException($"The archive has no entry named '{name}'.");

        var output = new MemoryStream(archive.Length + (64 * 1024));
        var centralDirectory = new MemoryStream(entries.Count * 64);
        foreach (var entry in entries)
        {
            // Local blocks are written back to back in directory order, so the current output
            // length is where this entry's header starts.
            var localHeaderOffset = (uint) output.Length;
            if (replacements.TryGetValue(entry.Name, out var content))
            {
                WriteReplacement(output, centralDirectory, entry, content, localHeaderOffset);
                continue;
            }

            // The compressed data and any trailing data descriptor are copied unchanged, so the
            // CRC and sizes in the copied central record stay valid.
            output.Write(LocalBlock(archive, entry));
            var record = archive.Slice(entry.RecordOffset, entry.RecordLength).ToArray();
            // Offset 42 holds the local-header offset, which must be rewritten because an earlier
            // replacement of a different size shifts every later block.
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(42), localHeaderOffset);
            centralDirectory.Write(record);
        }

        // The directory's start is known only after all local blocks are written, which is why it
        // was buffered in its own stream.
        var centralDirectoryOffset = (uint) output.Length;
        // Rewinding is required: after writing, the position sits at the end, and CopyTo would
        // copy nothing.
        centralDirectory.Position = 0;
        centralDirectory.CopyTo(output);
        WriteEndOfCentralDirectory(output, entries.Count, (uint) centralDirectory.Length, centralDirectoryOffset);
        return output.ToArray();
    }

    static void WriteReplacement(
        MemoryStream output,
        MemoryStream central,
        ArchiveEntry entry,
        byte[] content,
        uint offset)
    {
        // The CRC covers the uncompressed content, while the sizes below record both the deflated
        // and the original length.
        var stored = Deflate(content);
        var crc = Crc32.Compute(content);
        // Latin1 maps each byte to one character, so the name decoded by ReadCentralDirectory
        // returns to its original bytes.
        var name = System.Text.Encoding.Latin1.GetBytes(entry.Name);

        // All 30 bytes are written below, so no clearing is needed. The flags are 0 because the
        // CRC and sizes are known up front and no data descriptor follows, and method 8 is
        // deflate.
        Span<byte> local = stackalloc byte[LocalHeaderLength];
        BinaryPrimitives.WriteUInt32LittleEndian(local, LocalHeaderSignature);
        BinaryPrimitives.WriteUInt16LittleEndian(local[4..], 20);
        BinaryPrimitives.WriteUInt16LittleEndian(local[6..], 0);
        BinaryPrimitives.WriteUInt16LittleEndian(local[8..], 8);
        BinaryPrimitives.WriteUInt16LittleEndian(local[10..], entry.Time);
        BinaryPrimitives.WriteUInt16LittleEndian(local[12..], entry.Date);
        BinaryPrimitives.WriteUInt32LittleEndian(local[14..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(local[18..], (uint) stored.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(local[22..], (uint) content.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(local[26..], (ushort) name.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(local[28..], 0);
        output.Write(local);
        output.Write(name);
        output.Write(stored);

        // Only some fields are set here, so the buffer is cleared first. The extra length, comment
        // length and attributes stay zero, and the entry's original extra field and comment are
        // dropped.
        Span<byte> record = stackalloc byte[CentralHeaderLength];
        record.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(record, CentralHeaderSignature);
        BinaryPrimitives.WriteUInt16LittleEndian(record[4..], 20);
        BinaryPrimitives.WriteUInt16LittleEndian(record[6..], 20);
        BinaryPrimitives.WriteUInt16LittleEndian(record[10..], 8);
        BinaryPrimitives.WriteUInt16LittleEndian(record[12..], entry.Time);
        BinaryPrimitives.WriteUInt16LittleEndian(record[14..], entry.Date);
        BinaryPrimitives.WriteUInt32LittleEndian(record[16..], crc);
        BinaryPrimitives.WriteUInt32LittleEndian(record[20..], (uint) stored.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(record[24..], (uint) content.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(record[28..], (ushort) name.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(record[42..], offset);
        central.Write(record);
        central.Write(name);
    }

    static void WriteEndOfCentralDirectory(
        MemoryStream output,
        int entryCount,
        uint centralLength,
        uint centralOffset)
    {
        // The comment length stays zero, so any comment on the original archive is not carried
        // over.
        Span<byte> end = stackalloc byte[EndOfCentralDirectoryLength];
        end.Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(end, EndOfCentralDirectorySignature);
        BinaryPrimitives.WriteUInt16LittleEndian(end[8..], (ushort) entryCount);
        BinaryPrimitives.WriteUInt16LittleEndian(end[10..], (ushort) entryCount);
        BinaryPrimitives.WriteUInt32LittleEndian(end[12..], centralLength);
        BinaryPrimitives.WriteUInt32LittleEndian(end[16..], centralOffset);
        output.Write(end);
    }

    /// <summary>
    /// RecordOffset and RecordLength locate the entry's central record in the input so that it can
    /// be copied whole.
    /// </summary>
    sealed record ArchiveEntry(
        string Name,
        ushort Flags,
        ushort Time,
        ushort Date,
        int CompressedLength,
        int LocalHeaderOffset,
        int RecordOffset,
        int RecordLength);

    static ReadOnlySpan<byte> LocalBlock(ReadOnlySpan<byte> archive, ArchiveEntry entry)
    {
        var offset = entry.LocalHeaderOffset;
        Require(archive, offset, LocalHeaderLength, entry.Name);
        if (BinaryPrimitives.ReadUInt32LittleEndian(archive[offset..]) != LocalHeaderSignature)
            throw new InvalidDataException($"Entry '{entry.Name}' has no local header.");

        // The local header's own name and extra lengths are used, since they may differ from those
        // in the central record.
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 26)..]);
        var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 28)..]);
        // Example: a header at 0 with a 10-byte name, no extra field and 100 compressed bytes ends
        // at 0 + 30 + 10 + 0 + 100 = 140.
        var end = offset + LocalHeaderLength + nameLength + extraLength + entry.CompressedLength;

        // Flag bit 3 means a data descriptor follows, holding the CRC and both sizes at 4 bytes
        // each, optionally preceded by a signature. That gives 12 or 16 bytes, so the example
        // block ends at 152 or 156.
        if ((entry.Flags & 0x0008) != 0)
        {
            Require(archive, end, 4, entry.Name);
            end += BinaryPrimitives.ReadUInt32LittleEndian(archive[end..]) == DataDescriptorSignature ? 16 : 12;
        }

        Require(archive, offset, end - offset, entry.Name);
        return archive.Slice(offset, end - offset);
    }

    /// <summary>Whether the central directory of <paramref name="archive"/> parses.</summary>
    public static bool IsIntact(ReadOnlySpan<byte> archive)
    {
        // Only the central directory is checked; local headers are first read when ReplaceEntries
        // copies them.
        try
        {
            ReadCentralDirectory(archive);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    static List<ArchiveEntry> ReadCentralDirectory(ReadOnlySpan<byte> archive)
    {
        var eocd = FindEndOfCentralDirectory(archive);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(archive[(eocd + 10)..]);
        // A stored offset above int.MaxValue turns negative in this cast and is then rejected by
        // Require.
        var offset = (int) BinaryPrimitives.ReadUInt32LittleEndian(archive[(eocd + 16)..]);

        var entries = new List<ArchiveEntry>(count);
        for (var index = 0; index < count; index++)
        {
            Require(archive, offset, CentralHeaderLength, "central directory");
            if (BinaryPrimitives.ReadUInt32LittleEndian(archive[offset..]) != CentralHeaderSignature)
                throw new InvalidDataException("The archive central directory is malformed.");

            var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 28)..]);
            var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 30)..]);
            var commentLength = BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 32)..]);
            // Each record is 46 fixed bytes plus its name, extra field and comment, and the next
            // record starts right after it.
            var recordLength = CentralHeaderLength + nameLength + extraLength + commentLength;
            Require(archive, offset, recordLength, "central directory");

            entries.Add(new ArchiveEntry(
                System.Text.Encoding.Latin1.GetString(archive.Slice(offset + CentralHeaderLength, nameLength)),
                BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 8)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 12)..]),
                BinaryPrimitives.ReadUInt16LittleEndian(archive[(offset + 14)..]),
                (int) BinaryPrimitives.ReadUInt32LittleEndian(archive[(offset + 20)..]),
                (int) BinaryPrimitives.ReadUInt32LittleEndian(archive[(offset + 42)..]),
                offset,
                recordLength));
            offset += recordLength;
        }

        return entries;
    }

    /// <summary>
    /// The parameters are long so that offset plus length cannot overflow int before the bound
    /// check.
    /// </summary>
    static void Require(ReadOnlySpan<byte> archive, long offset, long length, string what)
    {
        if (offset < 0 || length < 0 || offset + length > archive.Length)
            throw new InvalidDataException($"The archive {what} runs past the end of the file.");
    }

    static int FindEndOfCentralDirectory(ReadOnlySpan<byte> archive)
    {
        // EOCD must be the last record, followed by at most a 65535-byte comment.
        var first = Math.Max(0, archive.Length - 0xFFFF - EndOfCentralDirectoryLength);
        // The scan runs backward from the last place a 22-byte record fits, so the match nearest
        // the end wins. For a 100-byte file it starts at 78, and a file under 22 bytes skips
        // straight to the throw.
        for (var index = archive.Length - EndOfCentralDirectoryLength; index >= first; index--)
            if (BinaryPrimitives.ReadUInt32LittleEndian(archive[index..]) == EndOfCentralDirectorySignature)
                return index;
        throw new InvalidDataException("The file is not a client .rfs archive.");
    }

    static byte[] Deflate(byte[] content)
    {
        using var output = new MemoryStream();
        // The inner using must end before ToArray so that the final deflate block is flushed, and
        // leaveOpen keeps the output stream readable afterwards.
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(content);
        return output.ToArray();
    }
}
