/*
 * Unit tests for the rules behind the puzzle, run without a game: DialRule's turning, power clock
 * and wire clocks, FuseRule's spot checks and picking, the text form of Persist.Record, the byte
 * layout of Snapshot, and the geometry of a placement Candidate. Each test calls a rule with fixed
 * numbers and checks the exact result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Vault;
using Xunit;
using V3 = System.Numerics.Vector3;

namespace Vault.Tests;

public class DialRuleTests
{
    [Fact]
    public void TurnsOneFaceThenCoolsThenLocks()
    {
        // TryTurn moves the dial one face and sets the cooldown to now + 5. At 10 the dial goes
        // from 2 to 3 with cool 15. At 14.9 it is still cooling and nothing changes. At 15 it may
        // turn again.
        byte dial = 2; float cool = 0f;
        Assert.Equal(DialRule.Turn.Turned, DialRule.TryTurn(ref dial, 0, ref cool, 10f));
        Assert.Equal(3, dial);
        Assert.Equal(15f, cool);
        Assert.Equal(DialRule.Turn.Cooling, DialRule.TryTurn(ref dial, 0, ref cool, 14.9f));
        Assert.Equal(3, dial);
        Assert.Equal(15f, cool);
        // The dial wraps from 3 to 0, onto the target.
        Assert.Equal(DialRule.Turn.Locked, DialRule.TryTurn(ref dial, 0, ref cool, 15f));
        Assert.Equal(0, dial);
        Assert.Equal(DialRule.Turn.AlreadyLocked, DialRule.TryTurn(ref dial, 4, ref cool, 15.1f));
    }

    [Fact]
    public void PowerClockStartsFinishesAndStops()
    {
        // The clock starts only when all three flags are true, and it ends 10 s later: 20 + 10 =
        // 30. At 25 it is halfway from 20 to 30, so Progress is 0.5.
        bool powered = false; float at = -1f;
        Assert.Equal(DialRule.Step.None, DialRule.Tick(true, false, true, ref powered, ref at, 20f));
        Assert.Equal(DialRule.Step.Started, DialRule.Tick(true, true, true, ref powered, ref at, 20f));
        Assert.Equal(30f, at);
        Assert.Equal(0.5f, DialRule.Progress(powered, at, 25f), 3);
        Assert.Equal(DialRule.Step.None, DialRule.Tick(true, true, true, ref powered, ref at, 29.9f));
        Assert.Equal(DialRule.Step.Finished, DialRule.Tick(true, true, true, ref powered, ref at, 30f));
        Assert.True(powered);
        // A powered box stays powered, its clock not started again.
        Assert.Equal(DialRule.Step.None, DialRule.Tick(true, true, true, ref powered, ref at, 30.5f));
        Assert.True(powered);
        // With the third flag false a powered box loses power (Stopped), and later ticks give
        // None. With the first flag false, the clock started at 40 stops at 45.
        Assert.Equal(DialRule.Step.Stopped, DialRule.Tick(true, true, false, ref powered, ref at, 31f));
        Assert.False(powered);
        Assert.Equal(DialRule.Step.None, DialRule.Tick(true, true, false, ref powered, ref at, 32f));
        // A clock that stops half way starts from the beginning again.
        DialRule.Tick(true, true, true, ref powered, ref at, 40f);
        Assert.Equal(DialRule.Step.Stopped, DialRule.Tick(false, true, true, ref powered, ref at, 45f));
        Assert.Equal(0f, DialRule.Progress(powered, at, 45f));
    }

    [Fact]
    public void WireClocksAreSecondsLeftClampedToTheirMaximum()
    {
        // ToWire sends seconds left from now 100: -1 (no clock) stays -1, the past time 90 gives
        // 0, and 103 gives 3. FromWire clamps the seconds to 5 and adds them to the receiver's now
        // 7: 60 gives 7 + 5 = 12, 2 gives 9, and a negative value gives -1. SecondsLeft rounds 1.2
        // s up to 2.
        Assert.Equal(-1f, DialRule.ToWire(-1f, 100f));
        Assert.Equal(0f, DialRule.ToWire(90f, 100f));
        Assert.Equal(3f, DialRule.ToWire(103f, 100f));
        Assert.Equal(-1f, DialRule.FromWire(-0.5f, 7f, 5f));
        Assert.Equal(12f, DialRule.FromWire(60f, 7f, 5f));
        Assert.Equal(9f, DialRule.FromWire(2f, 7f, 5f));
        Assert.Equal(2, DialRule.SecondsLeft(11.2f, 10f));
    }
}

public class FuseRuleTests
{
    static FuseRule.Spot S(float x, float len) => new(new V3(x, 0, 0), len);

    [Fact]
    public void RejectGivesTheFirstFailingCheck()
    {
        // Reject reports the first check that fails, in this order: navmesh found, navmesh shift,
        // floor hit, floor gap, embedded, blocked above, in the vault, reachable. When all pass it
        // gives null. A 0.1 m floor gap passes and 0.4 m fails.
        var p = new FuseRule.Probe();
        Assert.Equal("no navmesh near", FuseRule.Reject(p));
        p = new FuseRule.Probe { OnNav = true, Shift = 2f, Embedded = true };
        Assert.Equal("navmesh 2.0 m away", FuseRule.Reject(p));
        p = new FuseRule.Probe { OnNav = true, FloorHit = true, FloorGap = 0.1f, Embedded = true, Blocked = true, InVault = true };
        Assert.Equal("inside a prop", FuseRule.Reject(p));
        p.Embedded = false;
        Assert.Equal("no clear space above", FuseRule.Reject(p));
        p.Blocked = false;
        Assert.Equal("inside the vault", FuseRule.Reject(p));
        p.InVault = false;
        Assert.Equal("not reachable from the main entrance", FuseRule.Reject(p));
        p.Reachable = true;
        Assert.Null(FuseRule.Reject(p));
        Assert.Equal("no floor under it", FuseRule.Reject(new FuseRule.Probe { OnNav = true }));
        Assert.Equal("floor 0.40 m off the navmesh", FuseRule.Reject(new FuseRule.Probe { OnNav = true, FloorHit = true, FloorGap = 0.4f }));
    }

    [Fact]
    public void PicksOneScrapSpotPerBandNearToFar()
    {
        // Nine scrap spots with path lengths 0, 20 … 160 are given far to near. Pick takes three,
        // all from the scrap list (source 0), one from each band: 0–40, 60–100 and 120–160 m.
        var scrap = Enumerable.Range(0, 9).Select(i => S(i * 20f, i * 20f)).Reverse().ToList();
        var got = FuseRule.Pick(scrap, new List<FuseRule.Spot>(), S(0, 0), new System.Random(3));
        Assert.Equal(3, got.Count);
        Assert.All(got, g => Assert.Equal(0, g.Item2));
        Assert.InRange(got[0].Item1.PathLen, 0f, 40f);
        Assert.InRange(got[1].Item1.PathLen, 60f, 100f);
        Assert.InRange(got[2].Item1.PathLen, 120f, 160f);
    }

    [Fact]
    public void KeepsFusesApartAndFallsBackToNodesThenTheEntrance()
    {
        // Two scrap spots 1 m apart: the second is taken only as a near spot, never stacked.
        var got = FuseRule.Pick(new[] { S(0, 5), S(1, 6) }, new[] { S(50, 30), S(0.1f, 1) }, S(100, 0), new System.Random(1));
        Assert.Equal(new[] { 0, 0, 1 }, got.Select(g => g.Item2));
        Assert.Equal(50f, got[2].Item1.Pos.X);

        // With no scrap spots or nodes, all three fuses fall back to the entrance (source 2),
        // spread 0.5 m apart along x from 100.
        var none = FuseRule.Pick(new List<FuseRule.Spot>(), new List<FuseRule.Spot>(), S(100, 0), new System.Random(1));
        Assert.Equal(new[] { 2, 2, 2 }, none.Select(g => g.Item2));
        Assert.Equal(new[] { 100f, 100.5f, 101f }, none.Select(g => g.Item1.Pos.X));

        Assert.Equal(1, FuseRule.Missing(1, 1));
        Assert.Equal(0, FuseRule.Missing(2, 4));
    }
}

public class RecordTests
{
    [Fact]
    public void WritesAndReadsBack()
    {
        // Fields are written in order, joined by |: level, quota, seed, tile, door (Unsealing is
        // 1), scanned as 1, one bit per fuse and one digit per dial. Dial 6 comes back as 2.
        var r = new Persist.Record { Level = 5, Quota = 2, PlaceSeed = 1234, Tile = 7, Door = DoorState.Unsealing, Scanned = true,
            Fuse = new[] { true, false, true }, Dial = new byte[] { 3, 0, 6 } };
        Assert.Equal("5|2|1234|7|1|1|101|302", r.Write());
        var back = Persist.Record.Read(r.Write());
        Assert.Equal((5, 2, 1234, 7, DoorState.Unsealing, true), (back.Level, back.Quota, back.PlaceSeed, back.Tile, back.Door, back.Scanned));
        Assert.Equal(new[] { true, false, true }, back.Fuse);
        Assert.Equal(new byte[] { 3, 0, 2 }, back.Dial);
    }

    [Theory]
    [InlineData("5|2|1234|7|1|1|101")]
    [InlineData("5|2|1234|7|3|1|101|302")]
    [InlineData("5|2|x|7|1|1|101|302")]
    [InlineData("5|2|1234|7|1|1|1011|302")]
    public void DropsMalformedRecords(string s) => Assert.Null(Persist.Record.Read(s));

    [Fact]
    public void ADoorRememberedWhileUnsealingComesBackSealed()
    {
        Plugin.Log = new BepInEx.Logging.ManualLogSource("Vault Puzzles");
        // Restore returns true and takes the remembered door over the snapshot's. A door
        // remembered as unsealing is not resumed and replaces even the snapshot's Open.
        Persist.Today = new Persist.Record { Tile = 3, Door = DoorState.Unsealing };
        var s = new Snapshot { Tile = 3, Door = DoorState.Open, Boxes = new[] { new BoxState(), new BoxState(), new BoxState() } };
        Assert.True(Persist.Restore(s));
        Assert.Equal(DoorState.Sealed, s.Door);
    }
}

public class SnapshotTests
{
    static Snapshot Sample() => new()
    {
        Seed = 99, Rev = 4, Tile = 3, Door = DoorState.Unsealing, PowerCut = true, Scanned = true, Sym = new byte[] { 1, 2, 3 },
        Boxes = new[]
        {
            new BoxState { Pos = new Vector3(1, 2, 3), Normal = Vector3.forward, Tile = 5, HasFuse = true, Dial = 2, Powered = true, CoolUntil = 3f, PowerAt = -1f },
            new BoxState { Pos = new Vector3(-4, 0, 9), Normal = Vector3.left, Tile = 6, Dial = 1, PowerAt = 40f },
        },
    };

    static byte[] Bytes(Snapshot s)
    {
        var w = new FastBufferWriter(Snapshot.MaxSize, Allocator.Temp);
        s.Write(w);
        return w.ToArray();
    }

    static Snapshot Read(byte[] b) => Snapshot.Read(new FastBufferReader(b, Allocator.Temp));

    [Fact]
    public void WritesAndReadsBack()
    {
        var b = Bytes(Sample());
        // The 91 bytes are a 17-byte head and 37 bytes per box. The door sits at offset 10, the
        // box count at offset 16, and each box's cooldown float at offset 29 within the box.
        Assert.Equal(17 + 2 * 37, b.Length);
        var s = Read(b);
        Assert.Equal((99, 4, (short)3, DoorState.Unsealing, true, true), (s.Seed, s.Rev, s.Tile, s.Door, s.PowerCut, s.Scanned));
        Assert.Equal(new byte[] { 1, 2, 3 }, s.Sym);
        Assert.Equal(2, s.Boxes.Length);
        var b0 = s.Boxes[0];
        Assert.Equal((new Vector3(1, 2, 3), Vector3.forward, (short)5, true, (byte)2, true, 3f, -1f), (b0.Pos, b0.Normal, b0.Tile, b0.HasFuse, b0.Dial, b0.Powered, b0.CoolUntil, b0.PowerAt));
        // Clocks come back clamped to their longest wait.
        Assert.Equal(10f, s.Boxes[1].PowerAt);
    }

    [Fact]
    public void MalformedBuffersReadAsNull()
    {
        var good = Bytes(Sample());
        // Door value 3 is out of range.
        var door = (byte[])good.Clone(); door[10] = 3;
        Assert.Null(Read(door));
        // Four whole boxes: only the count check refuses them.
        var count = good.Concat(good.Skip(17)).ToArray(); count[16] = 4;
        Assert.Null(Read(count));
        // A NaN cooldown in the first box, at 17 + 29, is refused.
        var nan = (byte[])good.Clone(); BitConverter.GetBytes(float.NaN).CopyTo(nan, 17 + 29);
        Assert.Null(Read(nan));
        // A buffer one byte short, or one cut inside the head at 12 bytes, also reads as null.
        Assert.Null(Read(good.Take(good.Length - 1).ToArray()));
        Assert.Null(Read(good.Take(12).ToArray()));
    }
}

public class CandidateTests
{
    // A 10 m room behind a door at z 0, its inside towards -z.
    static Candidate Room() => new()
    {
        Bounds = new Bounds(new Vector3(0, 2, -5), new Vector3(10, 4, 10)), DoorPos = Vector3.zero, Out = Vector3.forward,
        HasDoor = true, FloorOk = true, PathLen = 30f,
    };

    [Fact]
    public void InsideIsWithinTheBoundsAndBehindTheDoorPlane()
    {
        // The room spans x −5 to 5 and z −10 to 0. A point 0.05 m past the side still counts, but
        // 0.2 m does not. Along z a point must lie just over 0.05 m behind the door plane: −0.06
        // is inside and −0.04 is not.
        var c = Room();
        Assert.True(c.Inside(new Vector3(0, 1, -3)));
        Assert.True(c.Inside(new Vector3(5.05f, 1, -3)));
        Assert.False(c.Inside(new Vector3(5.2f, 1, -3)));
        Assert.False(c.Inside(new Vector3(0, 1, -0.04f)));
        Assert.True(c.Inside(new Vector3(0, 1, -0.06f)));
    }

    [Fact]
    public void EligibleNeedsEveryRuleAndPassesNeedsFar()
    {
        // Eligible needs a door, an ok floor, no exclusion and a path length other than −1. Passes
        // also needs Far, so each failing rule below must clear both.
        var c = Room();
        Assert.True(c.Eligible);
        Assert.False(c.Passes);
        c.Far = true;
        Assert.True(c.Passes);
        foreach (Action<Candidate> fail in new Action<Candidate>[] { x => x.HasDoor = false, x => x.FloorOk = false, x => x.Excluded = "breaker", x => x.PathLen = -1f })
        {
            var d = Room(); d.Far = true; fail(d);
            Assert.False(d.Eligible);
            Assert.False(d.Passes);
        }
    }
}
