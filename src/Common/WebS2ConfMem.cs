/*
 * Splits the WebSensor2 configuration address space into transfer chunks of at most 256 bytes for
 * each selected section. Each chunk carries its software address plus an EEPROM and a virtual-RAM
 * address. EEPROM reads drop the CC and FrqCompensation sections, while virtual-RAM reads and
 * writes keep every selected section.
 */
using System;
using System.Collections.Generic;

namespace Melvitia.CommService.Common.OperationThreads.WebSensor2;

[Flags]
public enum WebS2ConfSection
{
    General = 1,
    Channels = 2,
    Alarms = 4,
    Outputs = 8,
    Comm = 16,
    CC = 32,
    FrqCompensation = 64,
    /// <summary>
    /// All is the OR of the seven section bits (1+2+…+64 = 127).
    /// </summary>
    All = 127,
}

public readonly record struct WebS2ConfChunk(int SwAddr, int EepromAddr, int VirtRamAddr, byte pages, int size);

public static class WebS2ConfMemHelper
{
    public const int MaxChunkSize = 256;
    public const int PageSize = 64;
    /// <summary>
    /// The source goes in the top byte of an address: 1 for EEPROM and 2 for virtual RAM, OR-ed
    /// with the software address.
    /// </summary>
    private const int EepromSource = 0x01 << 24, VirtRamSource = 0x02 << 24;
    private const WebS2ConfSection VirtRamOnly = WebS2ConfSection.CC | WebS2ConfSection.FrqCompensation;

    /// <summary>
    /// The sections lie back to back from 0 to 7936, and every size is a multiple of 256. As a
    /// result, every chunk is a full 256 bytes of 4 pages.
    /// </summary>
    private static readonly (WebS2ConfSection Section, int SwAddr, int Size)[] Sections =
    {
        (WebS2ConfSection.General, 0, 512),
        (WebS2ConfSection.Channels, 512, 2048),
        (WebS2ConfSection.Alarms, 2560, 1024),
        (WebS2ConfSection.Outputs, 3584, 1024),
        (WebS2ConfSection.Comm, 4608, 2048),
        (WebS2ConfSection.CC, 6656, 768),
        (WebS2ConfSection.FrqCompensation, 7424, 512),
    };

    /// <summary>
    /// Bits outside All are cleared too. For example, passing All gives
    /// General|Channels|Alarms|Outputs|Comm (31).
    /// </summary>
    public static WebS2ConfSection GetOnlyNonVirtRamSections(WebS2ConfSection mask) => mask & WebS2ConfSection.All & ~VirtRamOnly;

    public static WebS2ConfSection GetOnlyVirtRamSections(WebS2ConfSection mask) => mask & VirtRamOnly;

    // EEPROM holds only the non-virtual sections; virtual-RAM-only sections in the mask are skipped.
    public static List<WebS2ConfChunk> GetListOfReadsFromEeprom(WebS2ConfSection mask) => Chunks(GetOnlyNonVirtRamSections(mask));

    public static List<WebS2ConfChunk> GetListOfReadsFromVirtRam(WebS2ConfSection mask) => Chunks(mask);

    // Writes go to virtual RAM for every section in the mask.
    public static List<WebS2ConfChunk> GetListOfWrites(WebS2ConfSection mask) => Chunks(mask);

    /// <summary>
    /// Chunks come out in table order, by ascending address, whatever order the flags were combined
    /// in. Flags not in the table add nothing. Example: Alarms at 2560 with size 1024 gives chunks
    /// at 2560, 2816, 3072 and 3328, and the first has EEPROM address 0x01000A00.
    /// </summary>
    private static List<WebS2ConfChunk> Chunks(WebS2ConfSection mask)
    {
        var list = new List<WebS2ConfChunk>();
        foreach (var (section, swAddr, size) in Sections)
        {
            if ((mask & section) == 0)
                continue;
            for (int off = 0; off < size; off += MaxChunkSize)
            {
                // len caps the last chunk at what is left of the section, and pages is len / 64
                // rounded down.
                int sw = swAddr + off, len = Math.Min(MaxChunkSize, size - off);
                list.Add(new WebS2ConfChunk(sw, EepromSource | sw, VirtRamSource | sw, (byte)(len / PageSize), len));
            }
        }
        return list;
    }
}
