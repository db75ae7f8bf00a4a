/*
 * Holds the host's state of the day's vault and its byte layout. Write serializes a header (seed,
 * revision, tile, door, power and scan flags, three symbols, box count) and then each box. Read
 * parses the same order back and returns null on short or out-of-range data. The query helpers
 * combine each box's dial, fuse and power with the global power cut to decide which boxes are lit.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Vault
{
    /// <summary>Host-authored state of the day's vault, written to and read from network buffers.</summary>
    internal class Snapshot
    {
        internal const int MaxSize = 256;
        public int Seed;
        /// <summary>
        /// -1 means there is no vault tile; Loot skips spawning while it is negative.
        /// </summary>
        public short Tile = -1;
        public DoorState Door;
        public byte[] Sym = new byte[3];
        public BoxState[] Boxes = new BoxState[0];
        public bool PowerCut, Scanned;
        public int Rev;

        /// <summary>
        /// False for any index outside Boxes, so callers can pass any int.
        /// </summary>
        public bool Locked(int i) => i >= 0 && i < Boxes.Length && DialRule.IsLocked(Boxes[i].Dial, Sym[i]);
        public bool Live(int i) => Locked(i) && Boxes[i].HasFuse && Boxes[i].Powered && !PowerCut;
        public int LitCount => Enumerable.Range(0, Boxes.Length).Count(Live);
        /// <summary>
        /// True only with exactly three boxes, all of them lit.
        /// </summary>
        public bool AllLit => Boxes.Length == 3 && LitCount == 3;

        public void Write(FastBufferWriter w)
        {
            // The field order here must match Read exactly, because the fields carry no tags.
            w.WriteValueSafe(Seed); w.WriteValueSafe(Rev);
            w.WriteValueSafe(Tile); w.WriteValueSafe((byte)Door);
            w.WriteValueSafe(PowerCut); w.WriteValueSafe(Scanned);
            for (int i = 0; i < 3; i++) { w.WriteValueSafe(Sym[i]); }
            // Written as one byte; Read rejects counts above 3.
            w.WriteValueSafe((byte)Boxes.Length);
            foreach (var b in Boxes)
            {
                w.WriteValueSafe(b.Pos); w.WriteValueSafe(b.Normal);
                w.WriteValueSafe(b.Tile); w.WriteValueSafe(b.HasFuse); w.WriteValueSafe(b.Dial); w.WriteValueSafe(b.Powered);
                w.WriteValueSafe(DialRule.ToWire(b.CoolUntil, Time.time));
                w.WriteValueSafe(DialRule.ToWire(b.PowerAt, Time.time));
            }
        }

        /// <summary>Null on anything malformed, every value range-checked: byte indices drive arrays downstream.</summary>
        public static Snapshot Read(FastBufferReader r)
        {
            var s = new Snapshot();
            // 17 bytes: two ints (8), a short (2) and seven single bytes for door, two flags,
            // three symbols and the count. TryBeginRead checks that many remain, which lets the
            // plain ReadValue calls below skip their own checks.
            if (!r.TryBeginRead(17)) return null;
            r.ReadValue(out s.Seed); r.ReadValue(out s.Rev);
            r.ReadValue(out s.Tile);
            r.ReadValue(out byte door);
            r.ReadValue(out s.PowerCut); r.ReadValue(out s.Scanned);
            // Symbols are masked to 0..3 rather than rejected.
            for (int i = 0; i < 3; i++) { r.ReadValue(out byte b); s.Sym[i] = (byte)(b & 3); }
            r.ReadValue(out byte n);
            // A door value above 2 or more than three boxes invalidates the whole snapshot.
            if (door > 2 || n > 3) return null;
            s.Door = (DoorState)door;
            s.Boxes = new BoxState[n];
            for (int i = 0; i < n; i++)
            {
                // 37 bytes per box: two Vector3 (24), a short (2), three bytes for fuse, dial and
                // powered, and two floats (8).
                if (!r.TryBeginRead(37)) return null;
                var b = new BoxState();
                r.ReadValue(out b.Pos); r.ReadValue(out b.Normal);
                r.ReadValue(out b.Tile); r.ReadValue(out b.HasFuse); r.ReadValue(out byte dial);
                b.Dial = (byte)(dial & 3); r.ReadValue(out b.Powered);
                r.ReadValue(out float cd); r.ReadValue(out float pa);
                // NaN times are rejected before they reach DialRule.
                if (float.IsNaN(cd) || float.IsNaN(pa)) return null;
                b.CoolUntil = DialRule.FromWire(cd, Time.time, DialRule.Cooldown);
                b.PowerAt = DialRule.FromWire(pa, Time.time, DialRule.PowerUp);
                s.Boxes[i] = b;
            }
            return s;
        }
    }

    internal class BoxState
    {
        public Vector3 Pos, Normal;
        public short Tile;
        public bool HasFuse, Powered;
        public byte Dial;
        public float CoolUntil;
        public float PowerAt = -1f;
    }
}
