/*
 * Builds a wall-mounted junction box and keeps it in step with puzzle state. The box has a fuse
 * holder trigger, a dial trigger, a status lamp, a scan node and a looping hum. Build spawns the
 * model from the asset bundle, or falls back to primitives in GreyBox, then wires both triggers. A
 * holder use goes to Puzzle.LocalHolder, and a dial use goes straight out as a network action.
 * Show stores the latest BoxState and live flag. Update then reads them every frame to set hover
 * tips and to run ShowLamp, so nothing happens until Show has been called once.
 */
using System;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using Random = System.Random;

namespace Vault
{
	/// A junction box on a wall: a fuse holder and a dial, with a lamp and a hum that show its power state.
	internal class Junction : MonoBehaviour
	{
		/// <summary>
		/// Selects this box's entry in Puzzle.Names and Puzzle.Colours, and is sent with every
		/// interaction so the puzzle knows which box was used.
		/// </summary>
		internal int Index;
		internal InteractTrigger Holder;
		internal InteractTrigger Dial;

		private GameObject _fuse;
		private Transform _pointer;
		private Renderer _lamp;
		private BoxState _state;
		private ScanNodeProperties _scan;
		private AudioSource _hum;
		private bool _live;

		/// <summary>
		/// Falls back to the box's own position when a trigger is missing, so distance checks and
		/// sounds still have a point to use.
		/// </summary>
		internal Vector3 HolderPos => Holder != null ? Holder.transform.position : transform.position;
		internal Vector3 DialPos => Dial != null ? Dial.transform.position : transform.position;

		internal static Junction Build(int index, Vector3 pos, Vector3 normal, Transform parent)
		{
			var go = new GameObject("Vault.Junction " + Puzzle.Names[index]);
			if (parent != null) { go.transform.SetParent(parent); }
			go.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(normal, Vector3.up));
			// NameToLayer returns -1 for an unknown layer, which is why each use below is guarded
			// by room >= 0.
			int room = LayerMask.NameToLayer("Room");

			var j = go.AddComponent<Junction>();
			j.Index = index;

			// A null result means the bundle model is unavailable, and the primitive fallback in
			// GreyBox is built instead.
			var model = Assets.Spawn("VaultJunction", go.transform, "Model", Vector3.zero, 1f, -1);
			if (model != null)
			{
				var t = model.transform;
				// The collider uses the same centre and size as the grey-box Body, so both paths
				// give the box the same solid shape standing 0.18 out from the wall.
				var box = go.AddComponent<BoxCollider>();
				box.center = new Vector3(0f, 0f, 0.09f);
				box.size = new Vector3(0.5f, 0.7f, 0.18f);
				if (room >= 0) { go.layer = room; }
				// Any of these children may be missing from the model, so every later use of
				// _fuse, _pointer and _lamp checks for null.
				j._fuse = t.Find("Fuse")?.gameObject;
				j._pointer = t.Find("Pointer");
				j._lamp = Assets.Find(t, "Lamp");
				if (j._lamp != null) { j._lamp.sharedMaterial = Registry.Glow(Color.black); }
				var band = Assets.Find(t, "Band");
				if (band != null) { band.sharedMaterial = Registry.Glow(Puzzle.Colours[index] * 0.8f); }
				Assets.ShowOnly(t, "Label", index);
			}
			else
			{
				j.GreyBox(go, room);
			}

			j.Holder = Trigger(go.transform, "HolderTrigger", new Vector3(-0.12f, -0.05f, 0.24f), new Vector3(0.2f, 0.32f, 0.14f));
			// IsMe keeps remote players' interactions from firing locally. The holder action goes
			// through Puzzle.LocalHolder, while the dial sends Act.Dial with this index and a zero
			// payload.
			j.Holder.onInteract.AddListener(p => { if (IsMe(p)) { Puzzle.LocalHolder(j.Index); } });
			j.Dial = Trigger(go.transform, "DialTrigger", new Vector3(0.12f, -0.05f, 0.24f), new Vector3(0.2f, 0.22f, 0.14f));
			j.Dial.onInteract.AddListener(p => { if (IsMe(p)) { Net.SendAct(Act.Dial, j.Index, 0ul); } });

			// May be null when no scan template exists, so ShowLamp checks _scan before writing
			// its text.
			j._scan = ScanNode(go.transform, new Vector3(0, 0.1f, 0.2f), "JUNCTION " + Puzzle.Names[index], "no fuse", 18);

			// The hum is set to loop here but not started; ShowLamp plays or stops it depending on
			// power.
			j._hum = Sfx.Source(go, 7f, 0.35f);
			j._hum.clip = Sfx.Hum;
			j._hum.loop = true;
			return j;
		}

		private void GreyBox(GameObject go, int room)
		{
			var body = Registry.Mat(new Color(0.34f, 0.37f, 0.36f));
			var socket = Registry.Mat(new Color(0.12f, 0.12f, 0.13f));
			var bodyPart = Registry.Part(go.transform, PrimitiveType.Cube, "Body", new Vector3(0, 0, 0.09f), new Vector3(0.5f, 0.7f, 0.18f), Quaternion.identity, body, true);
			if (room >= 0) { bodyPart.layer = room; }
			Registry.Part(go.transform, PrimitiveType.Cube, "Band", new Vector3(0, 0.3f, 0.182f), new Vector3(0.5f, 0.06f, 0.01f), Quaternion.identity, Registry.Glow(Puzzle.Colours[Index] * 0.8f), false);
			Registry.Part(go.transform, PrimitiveType.Cube, "HolderSocket", new Vector3(-0.12f, -0.05f, 0.19f), new Vector3(0.14f, 0.26f, 0.025f), Quaternion.identity, socket, false);
			_fuse = Registry.Part(go.transform, PrimitiveType.Cylinder, "Fuse", new Vector3(-0.12f, -0.05f, 0.235f), new Vector3(0.07f, 0.09f, 0.07f), Quaternion.identity, Registry.Mat(new Color(0.85f, 0.7f, 0.15f)), false);
			Registry.Part(go.transform, PrimitiveType.Cylinder, "Dial", new Vector3(0.12f, -0.05f, 0.2f), new Vector3(0.15f, 0.02f, 0.15f), Quaternion.Euler(90, 0, 0), socket, false);
			// An empty pivot sits at the dial centre so that rotating it about z swings the
			// Needle, which is offset 0.04 above the pivot.
			var ptr = new GameObject("Pointer");
			ptr.transform.SetParent(go.transform, false);
			ptr.transform.localPosition = new Vector3(0.12f, -0.05f, 0.225f);
			Registry.Part(ptr.transform, PrimitiveType.Cube, "Needle", new Vector3(0, 0.04f, 0), new Vector3(0.02f, 0.07f, 0.01f), Quaternion.identity, Registry.Mat(new Color(0.9f, 0.9f, 0.85f)), false);
			_pointer = ptr.transform;
			for (int t = 0; t < 4; t++)
			{
				// Four marks at N/E/S/W around the dial centre
				var rot = Quaternion.Euler(0, 0, 90f * t);
				// rot applied to (0, 0.095, 0) puts each tick 0.095 from the dial centre. For
				// example, t = 1 rotates 90° and places the mark on the left of the dial.
				Registry.Part(go.transform, PrimitiveType.Cube, "Tick" + t, new Vector3(0.12f, -0.05f, 0.212f) + rot * new Vector3(0, 0.095f, 0), new Vector3(0.012f, 0.025f, 0.01f), rot, socket, false);
			}
			_lamp = Registry.Part(go.transform, PrimitiveType.Sphere, "Lamp", new Vector3(0, 0.22f, 0.19f), Vector3.one * 0.06f, Quaternion.identity, Registry.Glow(Color.black), false).GetComponent<Renderer>();
		}

		/// Shows the box for a state.
		internal void Show(BoxState b, bool live)
		{
			// Kept for Update and ShowLamp, which rebuild tips, lamp and sound from this state
			// every frame.
			_state = b;
			_live = live;
			if (_fuse != null && _fuse.activeSelf != b.HasFuse) { _fuse.SetActive(b.HasFuse); }
			// Each dial step is 90°, so Dial = 2 turns the needle to 180°, pointing at the lowest
			// tick.
			if (_pointer != null) { _pointer.localRotation = Quaternion.Euler(0f, 0f, 90f * b.Dial); }
			ShowLamp(Time.time);
		}

		private bool Locked => Puzzle.Current != null && Puzzle.Current.Locked(Index);
		/// <summary>
		/// True once a spin-up has started (non-negative PowerAt) but Powered is not yet set.
		/// </summary>
		private bool PoweringUp => _state != null && _state.PowerAt >= 0 && !_state.Powered;

		/// Green when live, blinking amber to green while powering up, amber with a fuse, dull red without.
		private void ShowLamp(float now)
		{
			var b = _state;
			if (b == null) { return; }
			bool cut = Puzzle.Current != null && Puzzle.Current.PowerCut;
			// A locked dial never counts as cooling, so its lamp is not dimmed and no
			// end-of-cooldown click plays.
			bool cooling = !Locked && now < b.CoolUntil;
			// The spin-up fraction drives the blink, colour, pitch and volume below. Mathf.Lerp
			// clamps it to the range 0 to 1.
			float t = DialRule.Progress(b.Powered, b.PowerAt, now);
			Color col;
			// Checks run in order of priority: live beats a power cut, a cut beats spin-up, and
			// spin-up beats a plain fuse.
			if (_live) { col = new Color(0.2f, 1f, 0.3f); }
			else if (cut) { col = new Color(0.05f, 0.01f, 0.01f); }
			else if (PoweringUp)
			{
				// Ticks up and the colour warms amber to green over the spin-up.
				float rate = Mathf.Lerp(2f, 12f, t);
				// The blink rate rises from 2 to 12 per second and the lit share of each cycle
				// from 0.35 to 0.85. At t = 0.5 the rate is 7, and the lamp is lit while the
				// fraction of now·7 is below 0.6.
				float on = Mathf.Repeat(now * rate, 1f) < Mathf.Lerp(0.35f, 0.85f, t) ? 1f : 0f;
				col = on > 0 ? Color.Lerp(new Color(0.9f, 0.55f, 0.05f), new Color(0.2f, 1f, 0.3f), t) : new Color(0.12f, 0.08f, 0.01f);
			}
			else if (b.HasFuse) { col = new Color(0.9f, 0.55f, 0.05f); }
			else { col = new Color(0.25f, 0.03f, 0.02f); }
			// Cooldown reads as a dimmed lamp.
			if (cooling && !PoweringUp && !_live) { col *= 0.35f; }
			// Comparing against the cached colour means the glow is only pushed when it actually
			// changes, even though this runs every frame.
			if (col != _lampNow)
			{
				Registry.SetGlow(_lamp, col);
				_lampNow = col;
			}
			if (_scan != null)
			{
				// Follows the same priority as the lamp: a missing fuse first (with the locked
				// symbol shown if locked), then live, power cut, powering up, and finally the idle
				// dial symbol.
				_scan.subText = !b.HasFuse ? (Locked ? $"dial locked [ {Puzzle.Sym(b.Dial)} ], no fuse" : "no fuse") : _live ? "live" : cut ? "fuse in, no power" : PoweringUp ? $"powering up {DialRule.SecondsLeft(b.PowerAt, now)} s" : $"fuse in, dial {Puzzle.Sym(b.Dial)}";
			}
			// Hum while live or spinning up, quieter with less power, silent otherwise.
			if (_hum != null && _hum.clip != null)
			{
				bool hum = _live || PoweringUp;
				if (hum && !_hum.isPlaying) { _hum.Play(); }
				else if (!hum && _hum.isPlaying) { _hum.Stop(); }
				if (hum)
				{
					// At the start of a spin-up (t = 0) the pitch is 0.45 and the volume 0.35·0.3
					// = 0.105. Both reach 1 and 0.35 once live.
					_hum.pitch = _live ? 1f : Mathf.Lerp(0.45f, 1f, t);
					_hum.volume = 0.35f * (_live ? 1f : Mathf.Lerp(0.3f, 1f, t));
				}
			}
			// Click when a cooldown ends near the local player.
			if (_wasCooling && !cooling && !Locked)
			{
				// The click plays only when the local player stands within 6 units of the dial.
				var me = GameNetworkManager.Instance?.localPlayerController;
				if (me != null && Vector3.Distance(me.transform.position, DialPos) < 6f) { Sfx.At(Sfx.Click, DialPos, 6f, 0.4f); }
			}
			// Stores this call's cooling state so the next call can spot the moment cooling ends.
			// ShowLamp is called from both Show and Update.
			_wasCooling = cooling;
		}
		private bool _wasCooling;

		/// <summary>
		/// Starts as a colour no lamp ever uses, so the first ShowLamp always sets the glow.
		/// </summary>
		private Color _lampNow = new Color(-1, 0, 0);


		private void Update()
		{
			var me = GameNetworkManager.Instance?.localPlayerController;
			var b = _state;
			// Nothing is updated until a local player exists and Show has supplied a state.
			if (me == null || b == null || Holder == null) { return; }
			string name = Puzzle.Names[Index];
			// The holder offers to pull when a fuse is in, offers to insert only when the player
			// holds a fuse, and is disabled otherwise.
			if (b.HasFuse)
			{
				Holder.interactable = true;
				Holder.hoverTip = $"{name}\nPull the fuse : [E]";
			}
			else if (Registry.IsFuse(me.currentlyHeldObjectServer))
			{
				Holder.interactable = true;
				Holder.hoverTip = $"{name}\nInsert fuse : [E]";
			}
			else
			{
				Holder.interactable = false;
				Holder.disabledHoverTip = $"{name}: no fuse";
			}
			float now = Time.time;
			ShowLamp(now);		// tick the spin-up lamp and the status word every frame while present
			// A lock outranks a cooldown, so a locked dial shows its lock text even while its
			// cooldown is still running.
			if (Locked)
			{
				Dial.interactable = false;
				Dial.disabledHoverTip = $"{name}  dial [ {Puzzle.Sym(b.Dial)} ]  LOCKED\n" + (_live ? "Powered" : PoweringUp ? $"Powering up... {DialRule.SecondsLeft(b.PowerAt, now)}" : (Puzzle.Current?.PowerCut == true ? "No power" : b.HasFuse ? "Powering up..." : "Insert a fuse to power it"));
			}
			else if (now < b.CoolUntil)
			{
				Dial.interactable = false;		// hard gate: dial untouchable while cooling
				Dial.disabledHoverTip = $"{name}  dial [ {Puzzle.Sym(b.Dial)} ]\nCooling down... {DialRule.SecondsLeft(b.CoolUntil, now)}";
			}
			else
			{
				Dial.interactable = true;
				Dial.hoverTip = $"{name}  dial [ {Puzzle.Sym(b.Dial)} ]\nTurn : [E]";
			}
		}

		/// <summary>
		/// A null player is never treated as the local one.
		/// </summary>
		internal static bool IsMe(PlayerControllerB p) => p != null && p == GameNetworkManager.Instance?.localPlayerController;

		/// <summary>
		/// Builds an InteractTrigger at a local offset under the parent. If the named layer is
		/// missing it uses layer 9. Every event field gets a fresh instance so callers can add
		/// listeners straight away.
		/// </summary>
		internal static InteractTrigger Trigger(Transform parent, string name, Vector3 at, Vector3 size)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = at;
			int layer = LayerMask.NameToLayer("InteractableObject");
			if (layer < 0) { layer = 9; }
			go.layer = layer;
			go.tag = "InteractTrigger";
			var col = go.AddComponent<BoxCollider>();
			col.isTrigger = true;
			col.size = size;

			var t = go.AddComponent<InteractTrigger>();
			t.hoverTip = "";
			t.disabledHoverTip = "";
			t.interactable = true;
			t.oneHandedItemAllowed = true;
			t.twoHandedItemAllowed = false;
			t.interactCooldown = true;
			// With interactCooldown on, uses of the trigger are spaced at least 0.4 s apart.
			t.cooldownTime = 0.4f;
			t.onInteract = new InteractEvent();
			t.onInteractEarly = new InteractEvent();
			t.onInteractEarlyOtherClients = new InteractEvent();
			t.onStopInteract = new InteractEvent();
			t.onCancelAnimation = new InteractEvent();
			t.holdingInteractEvent = new InteractEventFloat();
			// Cursor icons borrowed from any existing trigger that has one.
			var proto = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(x => x != t && x.hoverIcon != null);
			if (proto != null)
			{
				t.hoverIcon = proto.hoverIcon;
				t.disabledHoverIcon = proto.disabledHoverIcon != null ? proto.disabledHoverIcon : proto.hoverIcon;
			}
			return t;
		}

		/// <summary>
		/// Returns null when Registry has no scan template; otherwise it clones the template and
		/// overwrites its text, range and line-of-sight settings.
		/// </summary>
		internal static ScanNodeProperties ScanNode(Transform parent, Vector3 local, string header, string sub, int maxRange)
		{
			if (Registry.ScanTemplate == null) { return null; }
			var node = UnityEngine.Object.Instantiate(Registry.ScanTemplate, parent, false);
			node.name = "ScanNode";
			node.transform.localPosition = local;
			node.transform.localRotation = Quaternion.identity;
			node.transform.localScale = Vector3.one;
			node.SetActive(true);
			var sn = node.GetComponent<ScanNodeProperties>();
			sn.headerText = header;
			sn.subText = sub;
			sn.nodeType = 0;
			sn.scrapValue = 0;
			sn.minRange = 1;
			sn.maxRange = maxRange;
			sn.requiresLineOfSight = true;
			return sn;
		}
	}
}
