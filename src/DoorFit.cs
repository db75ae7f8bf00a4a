using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace Vault
{
    // The doorway opening replaced by a vault seal.
    //
    // The opening is drawn where the door's own meshes are, not where the
    // socket says it should be; the socket size is only the fallback.
    // The skin's frame, when it brings one, sets how deep the plug reaches.
    // The round door is used whenever the opening is large enough for it;
    // otherwise a vault hatch.
    internal class DoorFit
    {
        /// <summary>
        /// The top-of-opening limit can override this.
        /// </summary>
        const float DoorBottomMin = 0.62f; // lowest the round door's bottom may sit
        const float PanelY        = 1.75f;
        const float Trim          = 0.1f;  // the plug is this much larger than the opening
        const float RoundDoor     = 1.9f;  // the round door's own mesh size, at scale 1
        const float MinRoundH     = 2.1f;
        const float MinRoundW     = 1.6f;

        public GameObject Root;
        public string Source = "", Hidden = "";

        // Door socket size, zero without a socket.
        public Vector2 Socket;
        public Vector2 Leaf, Frame, Plug, Face;
        public float Diameter;       // round door, 0 if replaced by the hatch
        public bool Hatch;           // opening too small for the round door
        public float Ceiling;
        public Vector3 Centre;
        public Vector3 Out;
        public Vector3 PanelLocal;   // the keypad, local to Root
        public Transform Wheel;
        public Vector3 WheelAxis = Vector3.forward; // model-local turn axis

        // The panel in world space; the plug's centre when there is no root.
        public Vector3 PanelPos => Root != null ? Root.transform.TransformPoint(PanelLocal) : Centre;

        static void L(string s) => Plugin.Log.LogInfo(s);

        internal static DoorFit Build(Candidate v)
        {
            var d = new DoorFit { Out = v.Out };
            Vector3 outDir = v.Out;
            Vector3 right = Vector3.Cross(Vector3.up, outDir).normalized;
            Vector3 up = Vector3.up;
            Vector3 origin = v.DoorPos; // doorway plane, centre, at floor

            d.Socket = v.Door.Socket != null ? v.Door.Socket.Size : Vector2.zero;

            // Door meshes first; the socket size only when there are none.
            List<Renderer> doorRs = v.DoorObject != null
                ? Renderers(v.DoorObject) : new List<Renderer>();
            Rect leaf;
            float hingeLine;
            if (doorRs.Count > 0 &&
                Measure(doorRs, origin, right, up, outDir, out leaf, out hingeLine, out _))
            {
                d.Source = $"{doorRs.Count} renderers of {Placement.Clean(v.DoorObject.name)}";
            }
            else
            {
                // Socket sides of 0.5 m or less, including no socket, count as absent and fall
                // back to 1.5 x 2.2.
                float w = d.Socket.x > 0.5f ? d.Socket.x : 1.5f;
                float h = d.Socket.y > 0.5f ? d.Socket.y : 2.2f;
                leaf = new Rect(-w / 2, 0, w, h); // opening sits at the floor
                hingeLine = 0f;
                d.Source = "socket size (no door renderers)";
            }
            d.Leaf = leaf.size;

            // Frame and lintel when the skin brings its own: measure those
            // meshes for their size and how deep they reach.
            var doorPrefab = v.Door.UsedDoorPrefabInstance
                ?? v.Door.ConnectedDoorway?.UsedDoorPrefabInstance;
            float fDepth = hingeLine;
            if (doorPrefab != null)
            {
                // Frame meshes are the prefab's renderers that are not the door's own. Their rect
                // only fills Frame, while their deepest point can push fDepth outward.
                var frameRs = Renderers(doorPrefab).Except(doorRs).ToList();
                if (frameRs.Count > 0 &&
                    Measure(frameRs, origin, right, up, outDir,
                        out Rect frame, out _, out float fd))
                {
                    d.Frame = frame.size;
                    fDepth = Mathf.Max(fDepth, fd);
                }
            }

            // Trim is split evenly, 0.05 per side, so the plug stays centred on the leaf. A 1.5 x
            // 2.2 leaf from x -0.75, y 0 becomes 1.6 x 2.3 from x -0.8, y -0.05, just large enough
            // for the round door.
            Rect plug = new Rect(leaf.xMin - 0.05f, leaf.yMin - 0.05f,
                leaf.width + Trim, leaf.height + Trim);
            d.Plug = plug.size;
            // This is decided on the plug alone, before the ceiling or walls are looked at. Later
            // clamps shrink the round door but never switch to the hatch.
            d.Hatch = plug.height < MinRoundH || plug.width < MinRoundW;

            int roomMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 farSide = origin + outDir * (fDepth + 0.06f);
            // Probed 0.36 m beyond fDepth and 0.5 m up, measured from the doorway's floor. Without
            // a hit within 8 m the ceiling is taken as 4 m.
            d.Ceiling = Physics.Raycast(farSide + outDir * 0.3f + up * 0.5f, up,
                            out var hit, 8f, roomMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y - origin.y : 4f;
            float side = 3f; // free room either way along the wall
            // side ends as the nearer wall within 3 m, probed 1.2 m up and 0.15 m beyond farSide.
            // With no hit it stays 3, allowing a face up to 5.95 m.
            foreach (var dir in new[] { right, -right })
                if (Physics.Raycast(farSide + outDir * 0.15f + up * 1.2f, dir,
                        out var h, 3f, roomMask, QueryTriggerInteraction.Ignore))
                    side = Mathf.Min(side, h.distance);

            float faceW, faceH;
            if (!d.Hatch)
            {
                d.Diameter = Mathf.Min(RoundDoor, d.Ceiling - 0.25f);
                // A 1.9 m door over a 1.6 m plug gives max(1.9, 3.03) = 3.03 m.
                faceW = Mathf.Max(plug.width + 0.3f, d.Diameter * 1.07f + 1f);
                faceH = Mathf.Max(plug.height + 0.15f, d.Diameter + 0.3f);
            }
            else
            {
                faceW = plug.width + 0.9f;
                faceH = plug.height + 0.15f;
            }
            // The face stays short of the walls on either side.
            faceW = Mathf.Min(faceW, 2f * side - 0.05f);
            if (!d.Hatch)
                // Keep the door inside the face.
                d.Diameter = Mathf.Max(1.2f,
                    Mathf.Min(d.Diameter, (faceW - 1.0f) / 1.07f));
            faceH = Mathf.Min(faceH, d.Ceiling - 0.02f); // through the roof is no better
            d.Face = new Vector2(faceW, faceH);

            var root = new GameObject("VaultDoor (grey box)");
            d.Root = root;
            root.transform.SetParent(v.Tile.transform, true);
            // LookRotation makes local z the outward direction and local x equal to Cross(up,
            // out). These are the axes Measure projects onto, so measured rects serve directly as
            // local positions.
            root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(outDir, up));

            int roomLayer = LayerMask.NameToLayer("Room");
            bool assets = Assets.Loaded;
            Material steel = assets && Assets.Steel ? Assets.Steel : Mat(doorRs, new Color(0.42f, 0.44f, 0.46f));
            Material paint = assets && Assets.Paint ? Assets.Paint : steel;
            Material dark = Mat(doorRs, new Color(0.22f, 0.23f, 0.24f));
            Material key = Mat(null, new Color(0.85f, 0.65f, 0.10f));

            // Plug behind the opening. The NavMesh obstacle stretches backward
            // so the cut reaches past the wall.
            float depth = Mathf.Max(0.25f, fDepth - hingeLine + Trim);
            // Centred halfway between the door's middle depth and fDepth. depth covers that span
            // plus Trim and is never under 0.25 m.
            var plugGo = Box(root, "Plug", new Vector3(plug.center.x, plug.center.y, hingeLine + (fDepth - hingeLine) / 2),
                new Vector3(plug.width, plug.height, depth), steel, roomLayer, true);
            d.Centre = plugGo.transform.position;
            var obstacle = plugGo.AddComponent<UnityEngine.AI.NavMeshObstacle>();
            obstacle.shape = UnityEngine.AI.NavMeshObstacleShape.Box;
            // The obstacle's size is in the plug's local units, which its scale multiplies. So x
            // and y match the plug, and z comes to depth + 1.2 m. With depth 0.5 that is 1 + 2.4 =
            // 3.4 local, or 1.7 m.
            obstacle.size = new Vector3(1f, 1f, 1f + 1.2f / depth);
            obstacle.carving = true;
            obstacle.carveOnlyStationary = false;

            float cy = hingeLine + (fDepth - hingeLine) / 2 + depth / 2;
            // Face panels stand 4 cm beyond the deepest measured point, in front of any frame.
            float fz = fDepth + 0.04f;

            // Face panels around the opening.
            void Strip(string nm, float x0, float x1, float y0, float y1)
            {
                // Strips under 1 cm are skipped, e.g. the sides when the face is no wider than the
                // plug.
                if (x1 - x0 > 0.01f && y1 - y0 > 0.01f)
                    Box(root, nm, new Vector3((x0 + x1) / 2, (y0 + y1) / 2, fz),
                        new Vector3(x1 - x0, y1 - y0, 0.06f), paint, roomLayer, true);
            }
            // cy starts at the plug's front surface. The face panels reach fz + 0.03, so cy is
            // pushed at least that far out, putting door, hatch and sign on the face.
            cy = Mathf.Max(fz + 0.03f, cy + 0.005f); // clear of the face
            float outerL = plug.center.x - faceW / 2, outerR = plug.center.x + faceW / 2;
            // Strips go left, right and above the plug; none goes below, as the face starts at the
            // floor.
            Strip("Face", outerL, plug.xMin, 0, faceH);
            Strip("Face", plug.xMax, outerR, 0, faceH);
            Strip("Face", plug.xMin, plug.xMax, plug.yMax, faceH);

            // Has no collider; the plug box behind it already blocks.
            Box(root, "PlugFace", new Vector3(plug.center.x, plug.center.y, fz),
                new Vector3(plug.width, plug.height, 0.06f), paint, roomLayer, false);

            // Door: round, else a hatch.
            float doorBottom = -1f, panelX = plug.center.x, panelY = PanelY;
            // The panel goes at the outer end of the face.
            float inner = plug.center.x + faceW / 2 - 0.25f;
            if (!d.Hatch)
            {
                float axisY = Mathf.Max(DoorBottomMin + d.Diameter / 2,
                    plug.center.y);
                // Keep the round door below the top of the opening.
                axisY = Mathf.Min(axisY, plug.yMax - 0.08f - d.Diameter / 2);
                doorBottom = axisY - d.Diameter / 2;
                // This is inner - 0.25: half of the 0.4 m panel plus 5 cm.
                float railClear = inner - 0.2f - 0.05f; // the panel's edge, with a margin
                // turn is how far the door's right edge crosses railClear. The door, centred at
                // panelX, shifts left by at most the room to the plug's edge (3 cm margin).
                float turn = (panelX + d.Diameter / 2) - railClear;
                if (turn > 0)
                {
                    float spare = Mathf.Max(0f, panelX - d.Diameter / 2
                        - (plug.xMin + 0.03f));
                    panelX -= Mathf.Min(turn, spare);
                    // Not enough room beside the door: the panel goes above it.
                    if (turn > spare)
                        panelY = Mathf.Min(faceH - 0.3f, axisY + d.Diameter / 2 + 0.33f);
                }
                var model = Assets.Spawn("VaultRoundDoor", root.transform, "RoundDoor",
                    new Vector3(panelX, axisY, cy), d.Diameter / RoundDoor, roomLayer);
                if (model != null)
                {
                    d.Wheel = model.transform.Find("Wheel");
                    d.WheelAxis = Vector3.forward;
                }
                else
                {
                    // No bundle: a door and handwheel built from primitives.
                    var door = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    UnityEngine.Object.Destroy(door.GetComponent<Collider>());
                    door.name = "RoundDoor"; door.transform.SetParent(root.transform, false);
                    door.transform.localPosition = new Vector3(panelX, axisY, cy + 0.07f);
                    // Tipping the cylinder 90° about x lays its axis along local z, outward. The
                    // primitive is 1 across, so the x and z scales equal the diameter.
                    door.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    door.transform.localScale = new Vector3(d.Diameter, 0.07f, d.Diameter);
                    door.GetComponent<Renderer>().sharedMaterial = dark;
                    var wheel = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    UnityEngine.Object.Destroy(wheel.GetComponent<Collider>());
                    wheel.name = "Handwheel"; wheel.transform.SetParent(root.transform, false);
                    wheel.transform.localPosition = new Vector3(panelX, axisY, cy + 0.17f);
                    wheel.transform.localRotation = Quaternion.Euler(90, 0, 0);
                    wheel.transform.localScale = new Vector3(0.6f, 0.04f, 0.6f);
                    wheel.GetComponent<Renderer>().sharedMaterial = key;
                    d.Wheel = wheel.transform;
                    d.WheelAxis = Vector3.up; // wheel model: x across, y turns
                }
            }
            else
            {
                // A square hatch in the plug; boxes when there is no bundle.
                float size = Mathf.Min(plug.width, plug.height) - 0.25f;
                if (Assets.Spawn("VaultHatch", root.transform, "Hatch",
                        new Vector3(plug.center.x, Trim + size / 2, cy), size, roomLayer) == null)
                {
                    Box(root, "Hatch", new Vector3(plug.center.x, Trim + size / 2, cy + 0.03f),
                        new Vector3(size, size, 0.06f), dark, roomLayer, false);
                    Box(root, "HatchBar", new Vector3(plug.center.x, Trim + size / 2, cy + 0.08f),
                        new Vector3(size * 0.7f, 0.08f, 0.05f), key, roomLayer, false);
                }
            }

            // The warning sign: under the round door, else near the top of the face.
            float signY = doorBottom > 0 ? Mathf.Max(0.32f, doorBottom - 0.2f) : faceH - 0.14f;
            Assets.Spawn("VaultSign", root.transform, "Sign",
                new Vector3(panelX, signY, cy), Mathf.Min(1f, (faceW - Trim) / 1.45f),
                roomLayer);

            // Floor stripes in front of the seal, scaled to the face.
            var stripes = Assets.Spawn("VaultStripes", root.transform, "Stripes",
                new Vector3(plug.center.x, 0.002f, cy + 0.55f), 1f, roomLayer);
            if (stripes != null)
                stripes.transform.localScale = new Vector3(faceW / 2, 1, 1);

            if (!assets)
                Box(root, "Panel", new Vector3(inner, panelY, cy + 0.05f),
                    new Vector3(0.4f, 0.55f, 0.08f), key, roomLayer, false);
            // PanelLocal is set whether or not the fallback box is drawn.
            d.PanelLocal = new Vector3(inner, panelY, cy + 0.05f);

            d.Hidden = HideOldDoor(v.DoorObject);
            L($"door fit: socket {d.Socket}, leaf {d.Leaf} ({d.Source}), " +
              $"frame {d.Frame}, plug {d.Plug}, face {d.Face}, " +
              $"{(d.Hatch ? "hatch" : $"round door {d.Diameter:F2} m")}, " +
              $"ceiling {d.Ceiling:F2}, side room {side:F2}; hid {d.Hidden}");
            return d;
        }

        /// <summary>
        /// Only active, enabled mesh and skinned renderers count.
        /// </summary>
        static List<Renderer> Renderers(GameObject g) =>
            g.GetComponentsInChildren<Renderer>(false)
             .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToList();

        // Opening rectangle on the doorway plane, middle depth, and the deepest
        // point of the measured meshes.
        static bool Measure(List<Renderer> rs, Vector3 origin, Vector3 right, Vector3 up,
            Vector3 o, out Rect rect, out float midDepth, out float maxDepth)
        {
            float minR = float.MaxValue, maxR = float.MinValue;
            float minU = float.MaxValue, maxU = float.MinValue;
            float minO = float.MaxValue, maxO = float.MinValue;
            foreach (var r in rs)
            {
                var b = r.bounds;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, visiting all 8 corners of
                // the world-space bounds.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 d = corner - origin;
                    float rr = Vector3.Dot(d, right), uu = Vector3.Dot(d, up), oo = Vector3.Dot(d, o);
                    minR = Mathf.Min(minR, rr); maxR = Mathf.Max(maxR, rr);
                    minU = Mathf.Min(minU, uu); maxU = Mathf.Max(maxU, uu);
                    minO = Mathf.Min(minO, oo); maxO = Mathf.Max(maxO, oo);
                }
            }
            rect = new Rect(minR, minU, maxR - minR, maxU - minU);
            midDepth = (minO + maxO) / 2; maxDepth = maxO;
            // Extents outside 0.3–8 m wide or 0.5–8 m tall are rejected, sending the caller to the
            // socket size.
            return rect.width > 0.3f && rect.height > 0.5f && rect.width < 8 && rect.height < 8;
        }

        static GameObject Box(GameObject parent, string name, Vector3 local, Vector3 size,
            Material m, int layer, bool collide)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            if (!collide) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = local;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = m;
            if (layer >= 0) g.layer = layer;
            return g;
        }

        internal static Material Mat(List<Renderer> like, Color c)
        {
            var shader = Shader.Find("HDRP/Lit");
            // Without the HDRP shader the first material of like is borrowed and c is ignored.
            // With like null or empty the result is null.
            if (shader == null)
                return like?.Select(r => r.sharedMaterial).FirstOrDefault(x => x != null);
            var m = new Material(shader);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.6f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.45f);
            return m;
        }

        static string HideOldDoor(GameObject door)
        {
            if (door == null) return "nothing (no door object)";
            if (door.GetComponent<Unity.Netcode.NetworkObject>() == null)
            {
                door.SetActive(false);
                return Placement.Clean(door.name) + " (deactivated)";
            }
            // Keep the NetworkObject and its components alive for opening
            // sync; hide the visuals and stop interaction.
            int kept = 0;
            // Only children that were active are counted and turned off; the door's own GameObject
            // stays active.
            foreach (Transform child in door.transform)
                if (child.gameObject.activeSelf) { child.gameObject.SetActive(false); kept++; }
            int rootOff = 0;
            foreach (var r in door.GetComponents<Renderer>()) { r.enabled = false; rootOff++; }
            foreach (var c in door.GetComponents<Collider>()) { c.enabled = false; rootOff++; }
            foreach (var b in door.GetComponents<Behaviour>())
                if (b is Unity.Netcode.NetworkBehaviour || b is UnityEngine.AI.NavMeshObstacle || b is InteractTrigger)
                { b.enabled = false; rootOff++; }
            return $"{Placement.Clean(door.name)} ({kept} children off, {rootOff} root components off)";
        }
    }
}
