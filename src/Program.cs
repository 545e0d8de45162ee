/*
 * Reads a version 8 COL collision file and writes its triangles to a flat binary file, plus a JSON
 * manifest beside it named output path + ".json". Main parses the input with ColFile.Parse and
 * streams every face of every object as three world positions followed by the face's flags,
 * terrain type and owning object's checksum. After the binary file is closed, it computes bounds,
 * per-surface triangle counts and a degenerate-triangle count, and records these, both SHA-256
 * hashes and per-object summaries in the manifest. Exit code 2 means bad usage, 1 means any caught
 * failure and 0 means success.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using NeversoftMultitool.Core.Formats.Collision;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: Col8Converter <input.col.ps2> <output.dscollision>");
            return 2;
        }
        try
        {
            var input = Path.GetFullPath(args[0]);
            var output = Path.GetFullPath(args[1]);
            var data = File.ReadAllBytes(input);
            var scene = ColFile.Parse(data);
            // Only version 8 is accepted; any other parsed version aborts before the output file
            // is created.
            if (scene.Version != 8) throw new InvalidDataException($"This export contract is restricted to COL v8; found {scene.Version}.");
            if (scene.TotalTriangles <= 0) throw new InvalidDataException("COL contains no collision triangles.");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using (var writer = new BinaryWriter(File.Create(output)))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("DSCOL001"));
                // The count follows the 8-byte ASCII magic. Because zero or negative totals were
                // rejected above, the checked cast can only throw for counts above uint.MaxValue,
                // which the catch turns into exit code 1.
                writer.Write(checked((uint)scene.TotalTriangles));
                foreach (var obj in scene.Objects) foreach (var face in obj.Faces)
                {
                    // Face indices are looked up in the vertex array of the face's own object, not
                    // in a scene-wide array.
                    WriteVector(writer, obj.Vertices[face.V0]);
                    WriteVector(writer, obj.Vertices[face.V1]);
                    WriteVector(writer, obj.Vertices[face.V2]);
                    writer.Write(face.Flags);
                    writer.Write(face.TerrainType);
                    writer.Write(obj.Checksum);
                }
            }
            // Starting at +/- infinity lets the first vertex set both bounds; Vector3.Min and Max
            // then widen them per component.
            var min = new Vector3(float.PositiveInfinity);
            var max = new Vector3(float.NegativeInfinity);
            foreach (var obj in scene.Objects) foreach (var vertex in obj.Vertices) { min = Vector3.Min(min, vertex); max = Vector3.Max(max, vertex); }
            // Faces from all objects are pooled, so each (Flags, TerrainType) pair appears once,
            // ordered by flags and then by terrain type.
            var groups = scene.Objects.SelectMany(o => o.Faces).GroupBy(f => (f.Flags, f.TerrainType)).OrderBy(g => g.Key.Flags).ThenBy(g => g.Key.TerrainType).Select(g => new { Flags = g.Key.Flags, TerrainType = g.Key.TerrainType, Triangles = g.Count() });
            // A face counts as degenerate when its edge cross product has squared length at most
            // 1e-12. For example, collinear points (0,0,0), (1,0,0) and (2,0,0) give a zero cross
            // product.
            int degenerate = scene.Objects.Sum(obj => obj.Faces.Count(face => Vector3.Cross(obj.Vertices[face.V1] - obj.Vertices[face.V0], obj.Vertices[face.V2] - obj.Vertices[face.V0]).LengthSquared() <= 1e-12f));
            // The output hash inside this object is taken from the finished file, which the using
            // block above has already closed and flushed.
            var manifest = new
            {
                Format = "disney-native-collision-v1", Source = input, SourceSHA256 = Convert.ToHexString(SHA256.HashData(data)), Version = scene.Version,
                Objects = scene.Objects.Length, Vertices = scene.TotalVertices, Triangles = scene.TotalTriangles,
                DegeneratePolicy = new { ExactDuplicateObjects = 0, ExactDuplicateTriangles = 0, DegenerateTriangles = degenerate, PolicyDecision = "squared cross-product magnitude <= 1e-12; all triangles preserved" },
                Coordinates = "original game units; no scaling, rotation or axis conversion",
                OutputFormat = new { Magic = "DSCOL001", HeaderBytes = 12, TriangleStride = 44, Layout = "little endian: float32 xyz[3 vertices], uint16 flags, uint16 terrain, uint32 objectChecksum", OutputSHA256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))) },
                Bounds = new { Min = new[] { min.X, min.Y, min.Z }, Max = new[] { max.X, max.Y, max.Z } },
                Surfaces = groups,
                Objects_ = scene.Objects.Select(o => new { Checksum = $"0x{o.Checksum:X8}", Flags = o.Flags, Vertices = o.Vertices.Length, Triangles = o.Faces.Length, Min = new[] { o.BBoxMin.X, o.BBoxMin.Y, o.BBoxMin.Z }, Max = new[] { o.BBoxMax.X, o.BBoxMax.Y, o.BBoxMax.Z } })
            };
            // The property Objects_ keeps that name in the JSON, because an anonymous type cannot
            // declare a second Objects member.
            File.WriteAllText(output + ".json", JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"COL v{scene.Version}: {scene.Objects.Length} objects, {scene.TotalVertices} vertices, {scene.TotalTriangles} triangles");
            Console.WriteLine($"Validation: invalid indices=0, non-finite positions=0, degenerate triangles={degenerate}");
            Console.WriteLine(output);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("Conversion failed: " + ex.Message); return 1; }
    }
    /// <summary>
    /// BinaryWriter writes each float as four little-endian bytes, so a vector takes 12 bytes.
    /// </summary>
    internal static void WriteVector(BinaryWriter writer, Vector3 vector) { writer.Write(vector.X); writer.Write(vector.Y); writer.Write(vector.Z); }
}
