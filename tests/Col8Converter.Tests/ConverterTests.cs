/*
 * Runs the converter's entry point in-process with chosen argument arrays and returns its exit
 * code with everything written to standard error. One test converts the bundled sample and checks
 * the binary records and the JSON manifest byte for byte and value for value. The others check the
 * usage error and that corrupted copies of the sample fail with exit code 1 and no output.
 */
using System.Text.Json;
using NeversoftMultitool.Core.Formats.Collision;
using Xunit;

public class ConverterTests
{
    static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.col.ps2");

    static (int Code, string Error) Run(params string[] args)
    {
        var error = new StringWriter();
        Console.SetOut(TextWriter.Null);
        Console.SetError(error);
        // Wrapping args in an array passes it as Main's single string[] parameter, and the cast
        // expects Main to return int.
        int code = (int)typeof(ColFile).Assembly.EntryPoint!.Invoke(null, [args])!;
        return (code, error.ToString());
    }

    [Fact]
    public void ConvertsSampleToRecordsAndManifest()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sample.dscollision");
        Assert.Equal(0, Run(Sample, output).Code);

        using var reader = new BinaryReader(File.OpenRead(output));
        Assert.Equal("DSCOL001"u8.ToArray(), reader.ReadBytes(8));
        // After the 8-byte magic comes the record count; each record is nine floats (three
        // vertices) then flags, terrain type and checksum, 44 bytes in all.
        Assert.Equal(4u, reader.ReadUInt32());
        (float[] Xyz, ushort Flags, ushort Terrain, uint Checksum)[] expected =
        [
            ([0, 0, 0, 2, 0, 0, 2, 0, 2], 0, 1, 0x1A2B3C4D),
            ([0, 0, 0, 2, 0, 2, 0, 0, 2], 0x10, 2, 0x1A2B3C4D),
            ([-1, 1, -1, 1, 1, -1, 0, 4, -3], 0, 1, 0x8C4F21E7),
            ([0, 4, -3, -1, 1, -1, -1, 1, -1], 0, 3, 0x8C4F21E7),
        ];
        foreach (var record in expected)
        {
            Assert.Equal(record.Xyz, Enumerable.Range(0, 9).Select(_ => reader.ReadSingle()));
            Assert.Equal((record.Flags, record.Terrain, record.Checksum), (reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt32()));
        }
        // Reaching the exact end proves the four records are the whole file.
        Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

        var manifest = JsonDocument.Parse(File.ReadAllText(output + ".json")).RootElement;
        Assert.Equal((2, 7, 4), (manifest.GetProperty("Objects").GetInt32(), manifest.GetProperty("Vertices").GetInt32(), manifest.GetProperty("Triangles").GetInt32()));
        // The fourth expected record repeats vertex (-1,1,-1), so it is the degenerate triangle
        // counted here, and it is still written.
        Assert.Equal(1, manifest.GetProperty("DegeneratePolicy").GetProperty("DegenerateTriangles").GetInt32());
        Assert.Equal("[-1,0,-3][2,4,2]", Compact(manifest.GetProperty("Bounds").GetProperty("Min")) + Compact(manifest.GetProperty("Bounds").GetProperty("Max")));
        // Terrain 1 with flags 0 covers the first and third records, so it counts two triangles;
        // flags 16 is the 0x10 of the second record.
        Assert.Equal("""[{"Flags":0,"TerrainType":1,"Triangles":2},{"Flags":0,"TerrainType":3,"Triangles":1},{"Flags":16,"TerrainType":2,"Triangles":1}]""", Compact(manifest.GetProperty("Surfaces")));
        Assert.Equal("0x8C4F21E7", manifest.GetProperty("Objects_")[1].GetProperty("Checksum").GetString());
    }

    static string Compact(JsonElement element) => JsonSerializer.Serialize(element);

    [Fact]
    public void WrongArgumentCountIsUsageError()
    {
        var (code, error) = Run(Sample);
        Assert.Equal(2, code);
        Assert.StartsWith("Usage: Col8Converter", error);
    }

    /// <summary>
    /// Offsets address header fields (version at 0, object count at 4, vertex count at 8) or the
    /// vertex block at 160, which is 32 + 64 × 2 objects.
    /// </summary>
    [Theory]
    [InlineData(0, "07000000", "found version 7")]
    [InlineData(8, "FF000000", "shorter than its header declares")]
    [InlineData(4, "00000000", "no collision triangles")]
    [InlineData(300, "03", "Object 1 face 0 indexes a vertex past its 3 vertices")]
    [InlineData(160, "0000807F", "Object 0 vertex 0 has a non-finite position")]
    public void RefusesInputItCannotConvert(int offset, string hex, string reason)
    {
        var data = File.ReadAllBytes(Sample);
        Convert.FromHexString(hex).CopyTo(data, offset);
        var directory = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(directory, "bad.col.ps2"), data);

        var (code, error) = Run(Path.Combine(directory, "bad.col.ps2"), Path.Combine(directory, "bad.dscollision"));
        Assert.Equal(1, code);
        Assert.StartsWith("Conversion failed: ", error);
        Assert.Contains(reason, error);
        // Only the corrupted input remains, so a failed run leaves neither a partial output file
        // nor a manifest.
        Assert.Single(Directory.GetFiles(directory));
    }
}
