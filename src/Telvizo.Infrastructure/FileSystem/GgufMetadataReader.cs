/*
 * Reads a GGUF header front to back into a GgufMetadata: the magic and version, the tensor and
 * key-value counts, every key-value pair into a dictionary, then each tensor's shape and type. The
 * size of each value depends on its type code, so every entry must be consumed in order even when
 * its value is unused. Version 1 files use 32-bit lengths and counts where later versions use
 * 64-bit ones. The summary fields are picked from the dictionary and the tensor totals at the end.
 */
using System.Text;

namespace Telvizo.Infrastructure.FileSystem;

/// <summary>
/// What a GGUF header tells about a model.
/// </summary>
public class GgufMetadata
{
    /// <summary>
    /// Also the prefix of the context-length key: an architecture string A is looked up as
    /// "A.context_length".
    /// </summary>
    public string? Architecture { get; set; }
    public string? ModelName { get; set; }
    /// <summary>The chat template the model ships with (tokenizer.chat_template), if any.</summary>
    public string? ChatTemplate { get; set; }
    /// <summary>
    /// Taken from general.file_type, or else from the tensor type that holds the most elements.
    /// </summary>
    public string? QuantType { get; set; }
    /// <summary>The parameter count from the tensor shapes, e.g. "7.2B".</summary>
    public string? EstimatedParameters { get; set; }
    /// <summary>The trained context length ({architecture}.context_length).</summary>
    public int? ContextLength { get; set; }
}

/// <summary>
/// Reads the metadata and tensor table at the start of a GGUF file; the weights are not read.
/// </summary>
public class GgufMetadataReader
{
    /// <summary>
    /// Type codes of a key-value entry; each one tells ReadValue how many bytes to consume.
    /// </summary>
    private const int TypeUInt8 = 0, TypeInt8 = 1, TypeUInt16 = 2, TypeInt16 = 3, TypeUInt32 = 4, TypeInt32 = 5,
        TypeFloat32 = 6, TypeBool = 7, TypeString = 8, TypeArray = 9, TypeUInt64 = 10, TypeInt64 = 11, TypeFloat64 = 12;

    // llama.cpp's general.file_type values.
    private static readonly Dictionary<long, string> FileTypes = new()
    {
        [0] = "F32", [1] = "F16", [2] = "Q4_0", [3] = "Q4_1", [7] = "Q8_0", [8] = "Q5_0", [9] = "Q5_1",
        [10] = "Q2_K", [11] = "Q3_K_S", [12] = "Q3_K_M", [13] = "Q3_K_L", [14] = "Q4_K_S", [15] = "Q4_K_M",
        [16] = "Q5_K_S", [17] = "Q5_K_M", [18] = "Q6_K", [19] = "IQ2_XXS", [20] = "IQ2_XS", [21] = "Q2_K_S",
        [22] = "IQ3_XS", [23] = "IQ3_XXS", [24] = "IQ1_S", [25] = "IQ4_NL", [26] = "IQ3_S", [27] = "IQ3_M",
        [28] = "IQ2_S", [29] = "IQ2_M", [30] = "IQ4_XS", [31] = "IQ1_M", [32] = "BF16",
    };

    // ggml tensor types, used when the header names no file type.
    private static readonly Dictionary<uint, string> TensorTypes = new()
    {
        [0] = "F32", [1] = "F16", [2] = "Q4_0", [3] = "Q4_1", [6] = "Q5_0", [7] = "Q5_1", [8] = "Q8_0",
        [9] = "Q8_1", [10] = "Q2_K", [11] = "Q3_K", [12] = "Q4_K", [13] = "Q5_K", [14] = "Q6_K", [15] = "Q8_K",
        [30] = "BF16",
    };

    /// <summary>Null when the file is not a GGUF file; throws on a file cut short.</summary>
    public GgufMetadata? ReadMetadata(string path)
    {
        // A 64 KiB buffer (1 << 16); FileShare.Read lets other readers open the file at the same
        // time.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        using var reader = new BinaryReader(stream, Encoding.UTF8);

        // Fewer than 8 bytes returns null without reading. A file that has the magic but is cut
        // short later throws EndOfStreamException from the reader.
        if (stream.Length < 8 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "GGUF")
            return null;
        var version = reader.ReadUInt32();
        ulong tensorCount = version == 1 ? reader.ReadUInt32() : reader.ReadUInt64();
        ulong kvCount = version == 1 ? reader.ReadUInt32() : reader.ReadUInt64();

        // A key that appears twice keeps its last value.
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        for (ulong i = 0; i < kvCount; i++)
        {
            var key = ReadString(reader, version);
            var type = reader.ReadUInt32();
            values[key] = ReadValue(reader, type, version);
        }

        long totalElements = 0;
        var elementsByType = new Dictionary<uint, long>();
        for (ulong i = 0; i < tensorCount; i++)
        {
            // The tensor name is read only to move past it.
            ReadString(reader, version);
            var dims = reader.ReadUInt32();
            long elements = 1;
            // The element count is the product of the dimensions. A 4096 by 32000 tensor counts
            // 131,072,000, and a tensor with no dimensions counts 1.
            for (var d = 0; d < dims; d++)
                elements *= (long)(version == 1 ? reader.ReadUInt32() : reader.ReadUInt64());
            var tensorType = reader.ReadUInt32();
            // Skips the tensor's 64-bit data offset.
            reader.ReadUInt64();
            totalElements += elements;
            elementsByType[tensorType] = elementsByType.GetValueOrDefault(tensorType) + elements;
        }

        var architecture = values.GetValueOrDefault("general.architecture") as string;
        var metadata = new GgufMetadata
        {
            Architecture = architecture,
            ModelName = values.GetValueOrDefault("general.name") as string,
            ChatTemplate = values.GetValueOrDefault("tokenizer.chat_template") as string,
            EstimatedParameters = totalElements > 0 ? FormatParameters(totalElements) : null,
        };

        // Taken only when the value is an integer above zero, and clamped to int.MaxValue before
        // the cast.
        if (architecture != null && ToLong(values.GetValueOrDefault(architecture + ".context_length")) is { } ctx and > 0)
            metadata.ContextLength = (int)Math.Min(ctx, int.MaxValue);

        // A file type code missing from the table falls through to the tensor totals. If type 12
        // holds the most elements, QuantType is "Q4_K". MaxBy keeps the first of tied types.
        if (ToLong(values.GetValueOrDefault("general.file_type")) is { } fileType && FileTypes.TryGetValue(fileType, out var name))
            metadata.QuantType = name;
        else if (elementsByType.Count > 0 && TensorTypes.TryGetValue(elementsByType.MaxBy(kv => kv.Value).Key, out var tensorName))
            metadata.QuantType = tensorName;

        return metadata;
    }

    /// <summary>
    /// One decimal, dropped when zero, in the current culture: 7,241,732,096 gives "7.2B", and
    /// 999,999 rounds to "1000K".
    /// </summary>
    private static string FormatParameters(long count) => count switch
    {
        >= 1_000_000_000 => $"{count / 1e9:0.#}B",
        >= 1_000_000 => $"{count / 1e6:0.#}M",
        _ => $"{count / 1e3:0.#}K",
    };

    /// <summary>
    /// Only integer types convert. A float, bool or string gives null, and a ulong above
    /// long.MaxValue is clamped.
    /// </summary>
    private static long? ToLong(object? value) => value switch
    {
        byte b => b, sbyte sb => sb, ushort us => us, short s => s, uint ui => ui, int i => i,
        ulong ul => (long)Math.Min(ul, long.MaxValue), long l => l,
        _ => null,
    };

    private static string ReadString(BinaryReader reader, uint version)
    {
        var length = version == 1 ? reader.ReadUInt32() : reader.ReadUInt64();
        // The checked cast throws OverflowException for a length above int.MaxValue instead of
        // passing on a negative count.
        return Encoding.UTF8.GetString(reader.ReadBytes(checked((int)length)));
    }

    /// <summary>Arrays are skipped and come back as null; nothing here needs their items.</summary>
    private static object? ReadValue(BinaryReader reader, uint type, uint version)
    {
        switch (type)
        {
            case TypeUInt8: return reader.ReadByte();
            case TypeInt8: return reader.ReadSByte();
            case TypeUInt16: return reader.ReadUInt16();
            case TypeInt16: return reader.ReadInt16();
            case TypeUInt32: return reader.ReadUInt32();
            case TypeInt32: return reader.ReadInt32();
            case TypeFloat32: return reader.ReadSingle();
            // A bool takes one byte, and any nonzero byte reads as true.
            case TypeBool: return reader.ReadByte() != 0;
            case TypeString: return ReadString(reader, version);
            case TypeUInt64: return reader.ReadUInt64();
            case TypeInt64: return reader.ReadInt64();
            case TypeFloat64: return reader.ReadDouble();
            case TypeArray:
                // An array stores its item type and count, then the items. Each item is read one
                // by one, recursing for nested arrays, only to advance the stream.
                var itemType = reader.ReadUInt32();
                var count = version == 1 ? reader.ReadUInt32() : reader.ReadUInt64();
                for (ulong i = 0; i < count; i++)
                    ReadValue(reader, itemType, version);
                return null;
            default:
                // An unknown type has no known size, so reading cannot continue past it.
                throw new InvalidDataException($"Unknown GGUF value type {type}.");
        }
    }
}
