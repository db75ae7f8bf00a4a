/*
 * Tests the vault puzzle by playing scripts through Game.Run. It covers a junction box taking a
 * fuse, turning to its target and powering up; the lever unsealing the door only with all three
 * boxes live; power cut by the breaker or the apparatus; the terminal showing the screen once the
 * panel is scanned; and the loot the vault gets. The last test calls Puzzle.HostAct directly on a
 * vault built by Game.HostVault, reaching refusals the in-game triggers normally stop first.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Vault.Tests;

public class PuzzleTests
{
    [Fact]
    public void JunctionBoxTakesAFuseTurnsLocksAndGoesLive()
    {
        // The dial is turned, turned again at once (refused with 5 s of cooldown left), then
        // turned once more after 5.1 s, which locks it. 10.5 s later the box's 10 s power clock
        // has run and the box is live. The last use of the holder pulls the fuse out.
        var o = Game.Run("land 0 1234\ngoto item Fuse 0\ngrab\ngoto box 3\nuse holder 3\nuse dial 3\nuse dial 3\nwait 5.1\nuse dial 3\nlook Vault.Junction J-3\nwait 10.5\nlook Vault.Junction J-3\nuse holder 3\nlook Vault.Fuse", Game.Forced);
        Assert.Contains("Ana put a fuse in J-3 BLUE; lit 0/3", o);
        Assert.Contains("Ana turned J-3 BLUE to #; lit 0/3", o);
        Assert.Contains("refused: J-3 BLUE  dial [ # ] Cooling down... 5", o);
        Assert.Contains("Ana turned J-3 BLUE to ^: locked", o);
        Assert.Contains("  scan: JUNCTION J-3 BLUE: powering up", o);
        Assert.Contains("J-3 BLUE powered: live; lit 1/3", o);
        var live = Game.After(o, "wait 10.5");
        // A live box's lamp is green, and its dial trigger is switched off.
        Assert.Contains("  Lamp: RGBA(0.200, 1.000, 0.300, 1.000)", live);
        Assert.Contains("  scan: JUNCTION J-3 BLUE: live", live);
        Assert.Contains("  DialTrigger: (disabled) J-3 BLUE  dial [ ^ ]  LOCKED Powered", live);
        Assert.Contains("sound: VaultHum at (22.00, 1.30, 2.80), volume 0.35, range 7 m, looping", o);
        // Pulling drops the fuse in front of the box, and the box loses its power.
        Assert.Contains("Ana pulled the fuse from J-3 BLUE; lit 0/3", o);
        // The hum places the box at (22, 1.30, 2.80). The pulled fuse lands 0.5 m in front of it,
        // at z 2.30, near the floor.
        Assert.Contains("look Vault.Fuse(Clone): active at (22.00, 0.06, 2.30)", Game.After(o, "look Vault.Fuse"));
    }

    [Fact]
    public void LeverUnsealsOnlyWithThreeBoxesLive()
    {
        // Game.Box(n) solves box n. The first lever pull comes right after box 3, before its 10 s
        // power clock has run, so it is refused at 0/3. The unseal time is cut to 4 s so that wait
        // 4.5 sees the door open.
        var o = Game.Run("land 0 1234\n" + Game.Box(3) + "goto panel\nuse lever\n" + Game.Box(2) + Game.Box(1) +
                         "wait 10.5\ngoto panel\nuse lever\nwait 4.5\nlook Plug\nlook RoundDoor", Game.Forced + "[General]\nUnsealSeconds = 4\n");
        Assert.Contains("refused: VAULT: needs power (0/3) screen  ^  ^  ^", o);
        Assert.Contains("Ana pulled the lever: unsealing; lit 3/3", o);
        var unsealing = Game.After(o, "wait 4.5");
        Assert.Contains("noise at (71.27, 1.75, -2.73), range 40 m", unsealing);
        Assert.Equal(2, Regex.Matches(o, @"\[host\] sound: VaultKlaxon").Count);
        Assert.Contains("sound: VaultRumble at (70.00, 0.00, -3.00), volume 0.80, range 27 m, looping", o);
        Assert.Contains("tip: VAULT: Unsealing...", o);
        Assert.Contains("the vault door is open", unsealing);
        Assert.Contains("tip: VAULT: The vault is open.", unsealing);
        Assert.Contains("look Plug: inactive", unsealing);
        Assert.Contains("look RoundDoor: inactive", unsealing);
    }

    [Fact]
    public void BreakerAndApparatusCutThePower()
    {
        // The breaker stops unsealing and takes every box back to 0 lit. Turning it on restarts
        // each box's 10 s clock, after which the lever works again. The apparatus is pulled only
        // once the door is open.
        var o = Game.Run(Game.AllLit + "goto panel\nuse lever\nbreaker off\nbreaker on\nwait 10.5\nuse lever\nwait 4.5\napparatus\nterminal vault",
            Game.Forced + "[General]\nUnsealSeconds = 4\n");
        Assert.Contains("the power went off (the breaker): unsealing stopped; lit 0/3 [-^F -^F -^F], door Sealed", o);
        Assert.Contains("tip (warning): VAULT: Power lost. The vault stays sealed.", o);
        Assert.Contains("J-1 RED powering up (10 s)", Game.After(o, "breaker on"));
        Assert.Contains("the vault door is open", o);
        // An open vault stays open when the apparatus cuts the power.
        Assert.Contains("the power went off (the apparatus was pulled); lit 0/3 [-^F -^F -^F], door Open", o);

        // With ApparatusCutsPower off, pulling the apparatus leaves the lit boxes alone.
        var kept = Game.Run(Game.AllLit + "apparatus\nwait 1", Game.Forced + "[General]\nApparatusCutsPower = false\n");
        Assert.Contains("the apparatus was pulled", kept);
        Assert.DoesNotContain("the power went off", kept);
    }

    [Fact]
    public void TerminalShowsTheVaultOnceThePanelWasScanned()
    {
        // Without Game.Forced this seed is no vault day: it rolls 0.26 against the 0.25 chance.
        var none = Game.Run("land 0 1234\nterminal vault");
        Assert.Contains("terminal: No vault in this facility today.", none);

        // The second scan is not logged again. After the breaker, the terminal shows the screen,
        // the lit count, the cut power and the door.
        var o = Game.Run("land 0 1234\nterminal vault\ngoto panel\nscan\nscan\nbreaker off\nterminal vault", Game.Forced);
        Assert.Contains("terminal: The vault's panel hasn't been scanned. Scan it to read its screen here.", o);
        Assert.Single(Regex.Matches(o, "Ana scanned the vault panel: VAULT on the terminal shows the screen"));
        Assert.Contains("terminal: Screen: ^ ^ ^\n[host] terminal: Junction boxes lit: 0/3\n[host] terminal: Power: cut (the breaker)\n[host] terminal: Door: sealed", Game.After(o, "breaker off"));
    }

    [Fact]
    public void LootFillsTheVaultAndSyncsItsValues()
    {
        var o = Game.Run("land 0 1234\nwait 1\nlook Vault.CompanyBond", Game.Forced);
        var m = Regex.Match(o, @"loot: (\d) pieces worth \$(\d+) \(target \$(\d+), 60 % of the day's \$(\d+)\): Company Bond \$(\d+)");
        Assert.True(m.Success);
        int n = int.Parse(m.Groups[1].Value), worth = int.Parse(m.Groups[2].Value), target = int.Parse(m.Groups[3].Value), day = int.Parse(m.Groups[4].Value), bond = int.Parse(m.Groups[5].Value);
        Assert.InRange(n, 4, 6);
        Assert.InRange(bond, 150, 250);
        // For a day worth $800 the target is round(800 × 0.6) = 480. For $400 it would be 240,
        // raised to the floor of 300. The loot's worth may miss the target by at most one dollar
        // per piece.
        Assert.Equal(System.Math.Max(300, (int)System.Math.Round(day * 0.6)), target);
        Assert.InRange(worth, target - n, target + n);
        // The synced count is the n vault pieces plus 23 others.
        Assert.Contains($"scrap values synced: {23 + n} pieces", o);
        Assert.Contains($"  scan: Company Bond: Value: ${bond}", o);

        var plain = Game.Run("land 0 1234", Game.Forced + "[General]\nCompanyBond = false\n");
        Assert.Matches(@"loot: \d pieces worth", plain);
        Assert.DoesNotContain("Company Bond $", plain);
    }

    // Puzzle.HostAct's own refusals, past the triggers that usually stop them first.
    [Fact]
    public void HostActRefusesWhatItMust()
    {
        var log = new System.IO.StringWriter();
        var ana = Game.HostVault("Ana", new byte[] { 1, 0, 3 }, log);

        // At moves both of Ana's positions, so either one a distance check reads agrees with the
        // other.
        void At(Vector3 p) { ana.transform.position = p; ana.serverPlayerPosition = p; }
        At(Vector3.zero);
        // From the origin the lever is refused with nothing lit, and fuse 7 is refused 20 m from
        // J-1. The second try with fuse 7 is then turned away as already handed in.
        Puzzle.HostAct(0, Act.Lever, -1, 0);
        Puzzle.HostAct(0, Act.Insert, 0, 7);
        Puzzle.HostAct(0, Act.Insert, 0, 7);
        At(new Vector3(20, 0, 1));
        // At J-1, one turn reaches its target and locks, and a second turn is refused. Only fuses
        // first reported through NoteDespawn (21, 22) get past the in-hand check, so fuse 8 gives
        // no fuse in hand.
        Puzzle.HostAct(0, Act.Dial, 0, 0);
        Puzzle.HostAct(0, Act.Dial, 0, 0);
        Puzzle.HostAct(0, Act.Insert, 0, 8);
        Puzzle.NoteDespawn(0, 21);
        Puzzle.HostAct(0, Act.Insert, 0, 21);
        Puzzle.NoteDespawn(0, 22);
        Puzzle.HostAct(0, Act.Insert, 0, 22);
        At(new Vector3(40, 0, 1));
        Puzzle.HostAct(0, Act.Scanned, -1, 0);
        // A dead player's turn on J-3 leaves no log line at all. Alive and beside J-3 at (60, 0,
        // 1), Ana's first turn goes through and her second meets the 5 s cooldown.
        ana.isPlayerDead = true;
        Puzzle.HostAct(0, Act.Dial, 2, 0);

        var o = log.ToString();
        Assert.Contains("lever from Ana: not ready (0/3 lit, Sealed)", o);
        Assert.Contains("Insert on J-1 RED from Ana: too far (20.0 m)", o);
        Assert.Contains("insert on J-1 RED from Ana: that fuse was already handed in, ignored", o);
        Assert.Contains("Ana turned J-1 RED to #: locked", o);
        Assert.Contains("dial on J-1 RED from Ana: locked, not turned", o);
        Assert.Contains("insert on J-1 RED from Ana: no fuse in hand", o);
        Assert.Contains("insert on J-1 RED from Ana: already has a fuse, dropped theirs", o);
        // The panel is by the door at the origin; a scan from 40 m doesn't count.
        Assert.DoesNotContain("scanned the vault panel", o);
        Assert.DoesNotContain("J-3 BLUE", o);
        ana.isPlayerDead = false;
        At(new Vector3(60, 0, 1));
        Puzzle.HostAct(0, Act.Dial, 2, 0);
        Puzzle.HostAct(0, Act.Dial, 2, 0);
        Assert.Contains("dial on J-3 BLUE from Ana: cooling down (5.0 s), not turned", log.ToString());
    }
}
