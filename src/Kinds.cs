namespace Vault;

// What a player did to the vault, as the client sends it to the host.
internal enum Act : byte { Scanned, Lever, Insert, Pull, Dial }

// What every peer plays for a change: a sound, a tip, the rumble.
internal enum Fx : byte
{
    Scanned, Inserted, Pulled, Dialled, Locked, PowerUp, Powered, PowerDown,
    PowerOff, PowerOn, Unsealing, Klaxon, Stopped, Opened,
}

/// <summary>
/// Stored as its int by Persist and as a byte by Snapshot, so the values stay fixed.
/// </summary>
internal enum DoorState : byte { Sealed = 0, Unsealing = 1, Open = 2 }
