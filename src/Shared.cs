/*
 * Holds the data a placement works with: a candidate tile with its door, floor, exclusion and path
 * checks, and the spots picked for boxes and fuses.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Vault;

internal class Candidate
{
    public int TileIndex;
    public DunGen.Tile Tile;
    public DunGen.Doorway Door;
    public Bounds Bounds;
    public Vector3 DoorPos, Out;
    public bool HasDoor;
    public GameObject DoorObject;
    public string DoorKind = "";
    public float FloorArea, MinSide;
    public bool FloorOk;
    public string Excluded;     // null = none of the exclusions matched
    public float PathLen = -1f;

    /// <summary>
    /// PathLen starts at -1, so a candidate whose path was never measured is not eligible. Passes
    /// also needs Far.
    /// </summary>
    public bool Eligible => HasDoor && FloorOk && Excluded == null && PathLen >= 0;
    public bool Far;
    public bool Passes => Eligible && Far;
    public int Weight;

    /// <summary>
    /// Bounds.Expand grows the size by 0.2, which is 0.1 on each side. A point must also lie more
    /// than 0.05 behind the door along Out: a dot product of -0.03 counts as outside.
    /// </summary>
    public bool Inside(Vector3 p)
    {
        var b = Bounds; b.Expand(0.2f);
        return b.Contains(p) && Vector3.Dot(p - DoorPos, Out) < -0.05f;
    }

    /// <summary>
    /// Builds a one-line report of every check, with failures in capitals.
    /// </summary>
    public string Rules() =>
        $"door {(HasDoor ? "ok" : "NO")} ({DoorKind}) | floor {FloorArea:F0} m2, min side {MinSide:F1} {(FloorOk ? "ok" : "NO")} | " +
        (Excluded == null ? "no exclusions" : "EXCLUDED " + Excluded) + " | path " +
        (PathLen < 0f ? "unreachable" : PathLen.ToString("F0") + " m") + " " + (Far ? "far" : "near");
}

internal class Spot
{
    public Vector3 Pos, Normal, Node;
    public string Key;
    public int TileIndex;
    public string TileName;
    public float PathLen;
}

internal class Fuse
{
    public Vector3 Pos;
    public int Third;
    public int Pool;
    public float PathLen;
}
