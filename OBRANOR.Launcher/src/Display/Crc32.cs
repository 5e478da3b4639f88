/*
 * Computes the standard CRC-32 using a 256-entry lookup table built once, when the type is first
 * used, so each input byte costs one table read, one XOR and one shift.
 */
using System;

namespace OBRANOR.Launcher.Display;

/// <summary>CRC-32 (the ZIP/gzip/PNG polynomial), needed only to write back an entry's checksum.</summary>
static class Crc32
{
    const uint Polynomial = 0xEDB8_8320;

    /// <summary>CRC-32 of <paramref name="content"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> content)
    {
        var crc = uint.MaxValue;
        foreach (var value in content)
            crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    static uint[] BuildTable()
    {
        var table = new uint[256];
        for (var i = 0u; i < table.Length; i++)
        {
            var crc = i;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? Polynomial ^ (crc >> 1) : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    static readonly uint[] Table = BuildTable();
}
