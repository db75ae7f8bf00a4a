/*
 * Builds the control panel on the vault door: three power lamps, a lever trigger, a scan node, and
 * a rumble source on the door root. Build uses the bundle model when it loads, or GreyBox
 * primitives otherwise. Show takes a Snapshot, sets lamp glows, scan text, lever angle and symbol
 * variants, and stops the rumble outside Unsealing. Update rebuilds the lever's hover tip every
 * frame from the last Snapshot, so the lever stays inert until Show has been called. A lever use
 * sends Act.Lever with index -1.
 */
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace Vault
{
	/// the panel, bolted to the vault door: three lamps on the day's symbols and the lever.
	internal class Panel : MonoBehaviour
	{
		internal InteractTrigger Lever;
		/// <summary>
		/// Lamp i uses Puzzle.Colours[i]; entries may stay null when the model lacks a lamp, and
		/// Registry.SetGlow receives them as found.
		/// </summary>
		private readonly Renderer[] _lamps = new Renderer[3];
		private Transform _handle;
		private Transform _model;
		private Snapshot _s;
		internal ScanNodeProperties Scan;
		private AudioSource _rumble;

		internal static Panel Build(DoorFit fit)
		{
			var root = fit.Root.transform;
			var go = new GameObject("Vault.Panel");
			go.transform.SetParent(root, false);
			go.transform.localPosition = fit.PanelLocal;
			var p = go.AddComponent<Panel>();

			var model = Assets.Spawn("VaultPanel", go.transform, "Model", Vector3.zero, 1f, -1);
			if (model != null)
			{
				p._model = model.transform;
				for (int i = 0; i < 3; i++)
				{
					p._lamps[i] = Assets.Find(p._model, $"Lamp{i}");
					if (p._lamps[i] != null) { p._lamps[i].sharedMaterial = Registry.Glow(Color.black); }
				}
				p._handle = p._model.Find("LeverPivot");
			}
			else
			{
				p.GreyBox(go);
			}

			p.Lever = Junction.Trigger(go.transform, "LeverTrigger", new Vector3(0, 0, 0.1f), new Vector3(0.45f, 0.6f, 0.2f));
			// Only the local player's own use sends anything. -1 stands in the junction-index slot
			// because the lever belongs to no junction.
			p.Lever.onInteract.AddListener(pl => { if (Junction.IsMe(pl)) { Net.SendAct(Act.Lever, -1, 0ul); } });
			p.Scan = Junction.ScanNode(go.transform, new Vector3(0, 0.15f, 0.1f), "VAULT", "needs power (0/3)", 25);

			// The rumble is attached to the door root rather than the panel, with a range of 27.
			p._rumble = Sfx.Source(fit.Root, 27f, 0.8f);
			p._rumble.clip = Sfx.Rumble;
			p._rumble.loop = true;
			return p;
		}

		/// hum while unsealing
		internal void Rumble(bool on)
		{
			// Show only ever stops the rumble; starting it is left to callers of Rumble(true).
			if (_rumble == null || _rumble.clip == null) { return; }
			if (on && !_rumble.isPlaying) { _rumble.Play(); }
			else if (!on && _rumble.isPlaying) { _rumble.Stop(); }
		}

		private void GreyBox(GameObject go)
		{
			for (int i = 0; i < 3; i++)
			{
				// Lamps sit at x = -0.12, 0 and 0.12, left to right in index order.
				_lamps[i] = Registry.Part(go.transform, PrimitiveType.Sphere, $"Lamp{i}", new Vector3(-0.12f + 0.12f * i, 0.18f, 0.05f), Vector3.one * 0.07f, Quaternion.identity, Registry.Glow(Color.black), false).GetComponent<Renderer>();
			}
			Registry.Part(go.transform, PrimitiveType.Cube, "Screen", new Vector3(0, 0.05f, 0.045f), new Vector3(0.3f, 0.1f, 0.01f), Quaternion.identity, Registry.Glow(new Color(0.05f, 0.3f, 0.1f)), false);
			var pivot = new GameObject("LeverPivot");
			pivot.transform.SetParent(go.transform, false);
			pivot.transform.localPosition = new Vector3(0, -0.12f, 0.06f);
			Registry.Part(pivot.transform, PrimitiveType.Cube, "Handle", new Vector3(0, 0.07f, 0.02f), new Vector3(0.04f, 0.16f, 0.04f), Quaternion.identity, Registry.Mat(new Color(0.75f, 0.1f, 0.08f)), false);
			_handle = pivot.transform;
		}

		internal void Show(Snapshot s)
		{
			_s = s;
			for (int i = 0; i < 3; i++)
			{
				// All lamps lit once the door is past sealed, unless power is cut
				Registry.SetGlow(_lamps[i], s.Live(i) || (s.Door != DoorState.Sealed && !s.PowerCut) ? Puzzle.Colours[i] * 1.6f : Puzzle.Colours[i] * 0.08f);
			}
			// Open wins over unsealing, unsealing over a power cut, and a cut over the power
			// count.
			if (Scan != null) { Scan.subText = s.Door == DoorState.Open ? "open" : s.Door == DoorState.Unsealing ? "unsealing" : s.PowerCut ? "no power" : s.AllLit ? "power 3/3: pull the lever" : $"needs power ({s.LitCount}/3)"; }
			if (s.Door != DoorState.Unsealing) { Rumble(false); }
			// The lever handle rests at 0° while sealed and at 150° in every other door state.
			if (_handle != null) { _handle.localRotation = Quaternion.Euler(s.Door == DoorState.Sealed ? 0f : 150f, 0, 0); }
			for (int i = 0; i < 3 && _model != null; i++)
			{
				// & 3 keeps the low two bits, so any symbol value maps to a variant from 0 to 3;
				// for example, 6 shows variant 2.
				Assets.ShowOnly(_model, $"Sym{i}_", s.Sym[i] & 3);
			}
		}

		private void Update()
		{
			var s = _s;
			if (s == null || Lever == null) { return; }
			string syms = $"{Puzzle.Sym(s.Sym[0])}  {Puzzle.Sym(s.Sym[1])}  {Puzzle.Sym(s.Sym[2])}";
			switch (s.Door)
			{
				case DoorState.Sealed:
					// AllLit is tested before PowerCut, so a panel with full power stays usable
					// even if a cut is flagged. The lever is only ever interactable while the door
					// is sealed.
					if (s.AllLit)
					{
						Lever.interactable = true;
						Lever.hoverTip = $"VAULT: power 3/3   screen {syms}\nPull lever : [E]";
					}
					else if (s.PowerCut)
					{
						Lever.interactable = false;
						Lever.disabledHoverTip = $"VAULT: no power\nscreen  {syms}";
					}
					else
					{
						Lever.interactable = false;
						Lever.disabledHoverTip = $"VAULT: needs power ({s.LitCount}/3)\nscreen  {syms}";
					}
					break;
				case DoorState.Unsealing:
					Lever.interactable = false;
					Lever.disabledHoverTip = "VAULT: unsealing...";
					break;
				default:
					Lever.interactable = false;
					Lever.disabledHoverTip = "VAULT: open";
					break;
			}
		}
	}
}
