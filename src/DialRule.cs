using System;

namespace Vault
{
    // The breaker's tumbler as a pure state machine.
    //
    // A turn moves the dial on by one face and starts a cooldown. Powering
    // runs its own clock and stops as soon as the tumbler leaves its needle,
    // the fuse leaves the box or the power drops.
    internal static class DialRule
    {
        internal const float Cooldown = 5f;
        internal const float PowerUp = 10f;

        /// <summary>
        /// Only the low two bits count, so positions compare modulo 4: dial 5 against target 1 is
        /// locked.
        /// </summary>
        internal static bool IsLocked(byte dial, byte target) => (dial & 3) == (target & 3);
        internal static float CoolLeft(float coolUntil, float now) => Math.Max(0f, coolUntil - now);

        internal enum Turn : byte { Turned, Locked, Cooling, AlreadyLocked }

        // Advances the dial and the cooldown end in place; a turn that lands
        // on the needle locks it.
        internal static Turn TryTurn(ref byte dial, byte target, ref float coolUntil, float now)
        {
            // The lock check runs before the cooldown check, so a locked dial reports
            // AlreadyLocked even while cooling.
            if (IsLocked(dial, target))
            {
                return Turn.AlreadyLocked;
            }
            if (now < coolUntil)
            {
                return Turn.Cooling;
            }
            // The dial wraps from 3 to 0. With dial 3 and target 0, one turn locks.
            dial = (byte)((dial + 1) & 3);
            // Only a real turn restarts the cooldown; a Cooling result leaves coolUntil as it was.
            coolUntil = now + Cooldown;
            return IsLocked(dial, target) ? Turn.Locked : Turn.Turned;
        }

        internal enum Step : byte { None, Started, Finished, Stopped }

        // One tumbler check, every frame.
        internal static Step Tick(bool locked, bool hasFuse, bool power,
                                  ref bool powered, ref float powerAt, float now)
        {
            bool on = locked && hasFuse && power;
            if (!on)
            {
                // A powerAt of -1 means no clock. Stopped is reported once per drop, then None
                // until power returns.
                if (!powered && powerAt < 0f)
                {
                    return Step.None;
                }
                powered = false;
                powerAt = -1f;
                return Step.Stopped;
            }
            if (powered)
            {
                return Step.None;
            }
            if (powerAt < 0f)
            {
                // The first qualifying tick starts the clock. Starting at now 20 sets powerAt to
                // 30, and Finished comes on the first tick at or after 30.
                powerAt = now + PowerUp;
                return Step.Started;
            }
            if (now < powerAt)
            {
                return Step.None;
            }
            powered = true;
            powerAt = -1f;
            return Step.Finished;
        }

        // 1 when powered, 0 when the clock is not running, so a stopped clock
        // never reads as half charged.
        internal static float Progress(bool powered, float powerAt, float now)
        {
            if (powered)
            {
                return 1f;
            }
            // With powerAt 30 and now 25, progress is 1 - 5/10 = 0.5.
            return powerAt < 0f ? 0f : Math.Min(1f, Math.Max(0f, 1f - (powerAt - now) / PowerUp));
        }

        // The run clocks cross the seam as seconds left, so host and client do
        // not have to agree on Time.time.
        internal static float ToWire(float at, float now) => at < 0f ? -1f : Math.Max(0f, at - now);

        /// <summary>
        /// A negative value means no clock. Seconds left are clamped to 0..max, so the receiver can
        /// never wait longer than max.
        /// </summary>
        internal static float FromWire(float left, float now, float max) =>
            left < 0f ? -1f : now + Math.Min(max, Math.Max(0f, left));

        // Whole seconds left, rounded up.
        internal static int SecondsLeft(float until, float now) =>
            (int)Math.Ceiling(Math.Max(0f, until - now) - 0.0001f);
    }
}
