/*
 * Draws markers that only this machine sees after each placement: a translucent box around every
 * candidate room, labelled with its rules. The chosen room is gold, a passing room green and a
 * failing one red. Glowing labelled spheres mark the vault door, junction boxes, fuse spots,
 * removed AI nodes and vents, loot spots and skipped hazards. Awake subscribes Build to
 * Placement.Placed; each Build replaces the previous set under one root, and nothing is built
 * while DebugOverlay is off. The visibility given to SetVisible is kept, so later builds follow
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vault
{
    /// <summary>
    /// The debug placement overlay: world-space markers for the last placement, seen only on this
    /// machine. Built on each Placement.Placed while Testing › DebugOverlay is on.
    /// </summary>
    internal class Overlay : MonoBehaviour
    {
        internal static Overlay Instance;

        private GameObject _root;
        /// <summary>
        /// Remembered visibility, true until SetVisible says otherwise, and applied to every new
        /// root.
        /// </summary>
        private bool _shown = true;

        internal bool HasOverlay => _root != null;
        internal bool Visible => _root != null && _root.activeSelf;

        internal void SetVisible(bool on)
        {
            _shown = on;
            if (_root != null) { _root.SetActive(on); }
        }

        private void Awake()
        {
            Instance = this;
            Placement.Placed += Build;
        }

        private void Build(Result r)
        {
            if (!Plugin.DebugOverlay.Value) { return; }
            // Only one marker root exists at a time; the old one is destroyed before the new one
            // is made.
            if (_root != null) { Destroy(_root); }
            _root = new GameObject("Vault.Overlay.Markers");
            // Survives scene loads, so the markers stay until the next Build.
            DontDestroyOnLoad(_root);

            // Each candidate room: its bounds, green when it passes, red when not, with its rules.
            foreach (var c in r.Candidates)
            {
                var col = c == r.Chosen ? new Color(1f, 0.8f, 0.1f) : c.Passes ? new Color(0.2f, 1f, 0.3f) : new Color(1f, 0.2f, 0.15f);
                Registry.Part(_root.transform, PrimitiveType.Cube, $"Candidate {c.TileIndex}", c.Bounds.center, c.Bounds.size, Quaternion.identity, Registry.Glow(col * 0.3f));
                // The label sits 0.3 m below the top of the box: centre y plus the half height,
                // minus 0.3.
                Label(_root.transform, $"Candidate {c.TileIndex} rules", c.Bounds.center + Vector3.up * (c.Bounds.extents.y - 0.3f),
                    $"tile {c.TileIndex} {Placement.Clean(c.Tile.name)}{(c == r.Chosen ? " VAULT" : c.Passes ? " PASS" : " FAIL")}\n{c.Rules()}", col);
            }
            if (r.Chosen != null)
            {
                Marks("Vault", new List<Vector3> { r.Chosen.DoorPos }, new Color(1f, 0.8f, 0.1f), 0.6f, "vault door");
            }
            for (int i = 0; i < r.Boxes.Count; i++)
            {
                // Box i takes its colour and name from Puzzle.Colours[i] and Puzzle.Names[i], so
                // those arrays need at least as many entries as there are boxes.
                Marks($"Box {i}", new List<Vector3> { r.Boxes[i].Pos }, Puzzle.Colours[i], 0.35f, $"junction box {Puzzle.Names[i]} ({r.Boxes[i].Key})");
            }
            var fuses = new List<Vector3>();
            foreach (var f in r.Fuses) { fuses.Add(f.Pos); }
            Marks("Fuse", fuses, new Color(0.85f, 0.7f, 0.15f), 0.25f, "fuse spot");
            Marks("RemovedNode", r.RemovedNodes, new Color(0.6f, 0.3f, 1f), 0.2f, "AI node removed");
            Marks("RemovedVent", r.RemovedVents, new Color(1f, 0.4f, 0.8f), 0.3f, "vent removed");
            Marks("LootSpot", r.LootSpots, new Color(0.3f, 0.9f, 1f), 0.2f, "loot spot");
            Marks("HazardSpot", r.RemovedHazards, new Color(1f, 0.5f, 0f), 0.25f, "hazard spot skipped");
            _root.SetActive(_shown);
            Plugin.Log.LogInfo($"overlay: {r.Candidates.Count} candidates marked");
        }

        // A glowing sphere with a label at each point.
        private void Marks(string name, List<Vector3> at, Color col, float size, string text)
        {
            for (int i = 0; i < at.Count; i++)
            {
                Registry.Part(_root.transform, PrimitiveType.Sphere, $"{name} {i}", at[i], Vector3.one * size, Quaternion.identity, Registry.Glow(col));
                Label(_root.transform, $"{name} {i} label", at[i] + Vector3.up * (size + 0.2f), text, col);
            }
        }

        private static void Label(Transform parent, string name, Vector3 at, string text, Color col)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Local positions equal world ones here because the root is a new, unparented object
            // at the origin.
            go.transform.localPosition = at;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.color = col;
            tm.characterSize = 0.05f;
        }
    }
}
