using System.Numerics;

namespace NeversoftMultitool.Core.Formats.Collision;

/// <summary>A collision object in COL geometry: its own vertices, faces and bounding box.</summary>
/// <param name="Checksum">Checksum naming the object.</param>
/// <param name="Flags">Object flags.</param>
/// <param name="BBoxMin">Minimum corner of the bounding box.</param>
/// <param name="BBoxMax">Maximum corner of the bounding box.</param>
/// <param name="Vertices">Vertex positions; face indices count from the first of them.</param>
/// <param name="Faces">Triangles over <paramref name="Vertices"/>.</param>
public sealed record ColObject(
    uint       Checksum,
    ushort     Flags,
    Vector3    BBoxMin,
    Vector3    BBoxMax,
    Vector3[]  Vertices,
    ColFace[]  Faces);
