namespace NeversoftMultitool.Core.Formats.Collision;

/// <summary>A triangle in COL geometry with physics metadata.</summary>
/// <param name="Flags">Collision flags.</param>
/// <param name="TerrainType">Terrain/material type for surface behavior.</param>
/// <param name="V0">Index of the first vertex in the object's vertex array.</param>
/// <param name="V1">Index of the second vertex in the object's vertex array.</param>
/// <param name="V2">Index of the third vertex in the object's vertex array.</param>
public readonly record struct ColFace(
    ushort Flags,
    ushort TerrainType,
    int    V0,
    int    V1,
    int    V2);
