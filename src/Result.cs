/*
 * Gathers in one mutable object what a single placement did: its seed and roll, whether it was a
 * vault day, the candidates weighed and the one chosen with its door fit, the box and fuse spots,
 * and the nodes, vents and hazards it took away.
 */
using DunGen;
using System.Collections.Generic;
using UnityEngine;

namespace Vault;

// What a placement actually did, in-game.
internal class Result
{
    public int MapSeed;
    public double Roll;
    public bool VaultDay;
    public int DeadEnds;
    public Vector3 Entrance;
    public Candidate Chosen;
    public DoorFit Fit;
    public int NodesBefore, NodesAfter, VentsBefore;
    /// <summary>
    /// These lists are readonly, so they are filled in place and never replaced.
    /// </summary>
    public readonly List<Candidate> Candidates = new();
    public readonly List<Spot> Boxes = new();
    public string BoxNote = "";
    public readonly List<Fuse> Fuses = new();
    public readonly List<Vector3> RemovedNodes = new();
    public readonly List<Vector3> RemovedVents = new();
    public readonly List<Vector3> LootSpots = new();
    public readonly List<Vector3> RemovedHazards = new();
    public string Flow = "";
    public byte[] Symbols = new byte[3];
    public string Moon = "", Message = "";
    public int ScrapSpots;
}
