using System.Numerics;

namespace NeversoftMultitool.Core.Formats.Collision;

/// <summary>A COL v8 collision file: a 32-byte header, 64-byte object records, then vertex and face blocks.</summary>
/// <param name="Version">Format version; always 8.</param>
/// <param name="Objects">Collision objects in file order.</param>
public sealed record ColFile(
    int          Version,
    ColObject[]  Objects)
{
    /// <summary>Vertex count over all objects.</summary>
    public int TotalVertices => Objects.Sum(o => o.Vertices.Length);

    /// <summary>Triangle count over all objects.</summary>
    public int TotalTriangles => Objects.Sum(o => o.Faces.Length);

    /// <summary>Reads a little-endian COL v8 file; throws <see cref="InvalidDataException"/> on data it cannot trust.</summary>
    public static ColFile Parse(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        int version = reader.ReadInt32();
        if (version != 8) throw new InvalidDataException($"Only COL v8 is read; found version {version}.");
        // Counts are read unsigned so that a corrupt negative count fails the length check below.
        uint objectCount = reader.ReadUInt32(), vertexCount = reader.ReadUInt32(), largeFaceCount = reader.ReadUInt32(), smallFaceCount = reader.ReadUInt32();
        long vertexBlock = 32 + 64L * objectCount, faceBlock = vertexBlock + 16L * vertexCount;
        if (data.Length < faceBlock + 12L * largeFaceCount + 8L * smallFaceCount)
            throw new InvalidDataException($"COL data is {data.Length} bytes, shorter than its header declares.");

        var objects = new ColObject[objectCount];
        for (int i = 0; i < objects.Length; i++)
        {
            reader.BaseStream.Position = 32 + 64L * i;
            uint checksum = reader.ReadUInt32();
            ushort flags = reader.ReadUInt16(), objectVertexCount = reader.ReadUInt16(), faceCount = reader.ReadUInt16();
            bool smallFaces = reader.ReadByte() != 0;
            reader.ReadByte(); // fixed-point flag, unused in v8
            uint faceOffset = reader.ReadUInt32();
            var bboxMin = ReadVector(reader); reader.ReadSingle();
            var bboxMax = ReadVector(reader); reader.ReadSingle();
            uint firstVertex = reader.ReadUInt32();

            reader.BaseStream.Position = vertexBlock + 16L * firstVertex;
            var vertices = new Vector3[objectVertexCount];
            for (int v = 0; v < vertices.Length; v++)
            {
                vertices[v] = ReadVector(reader);
                reader.ReadUInt32(); // vertex intensity
                if (!float.IsFinite(vertices[v].X) || !float.IsFinite(vertices[v].Y) || !float.IsFinite(vertices[v].Z))
                    throw new InvalidDataException($"Object {i} vertex {v} has a non-finite position.");
            }

            reader.BaseStream.Position = faceBlock + faceOffset;
            var faces = new ColFace[faceCount];
            for (int f = 0; f < faces.Length; f++)
            {
                faces[f] = smallFaces
                    ? new ColFace(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte())
                    : new ColFace(reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16());
                if (smallFaces) reader.ReadByte(); else reader.ReadUInt16(); // pad
                if (Math.Max(faces[f].V0, Math.Max(faces[f].V1, faces[f].V2)) >= vertices.Length)
                    throw new InvalidDataException($"Object {i} face {f} indexes a vertex past its {vertices.Length} vertices.");
            }
            objects[i] = new ColObject(checksum, flags, bboxMin, bboxMax, vertices, faces);
        }
        return new ColFile(version, objects);
    }

    private static Vector3 ReadVector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
