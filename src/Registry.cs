/*
 * Builds the fuse and the bond as runtime network prefabs. It clones their parts from the lightest
 * vanilla one-handed scrap that has a scan node and an AudioSource, then registers both with the
 * NetworkManager. Build must succeed before AddToItemList or SpawnFuse do anything, since both
 * read the static prefab and Item properties it sets. The bond is cloned from the finished fuse
 * and its Item from FuseItem, so it can only be built after the fuse. Part, Mat, Matte, Glow and
 * SetGlow are the shared helpers for primitive meshes and materials, and other code can use them
 * too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Vault
{
    // Builds the network prefabs in GameNetworkManager.Start, where
    // NetworkManager.Singleton already exists.
    //
    // Every NetworkObject prefab gets an explicit hash derived from a stable
    // name, so the host and every client agree on it.
    internal static class Registry
    {
        internal const string FuseName = "Fuse";
        internal const string BondName = "Company Bond";

        internal static AudioMixerGroup Mixer;
        internal static GameObject ScanTemplate;

        /// <summary>
        /// Inactive, hidden and kept across scene loads: the prefabs parented here stay inactive in
        /// the hierarchy, so their components do not wake while they sit as templates.
        /// </summary>
        private static GameObject _container;

        public static GameObject FusePrefab { get; private set; }
        public static Item FuseItem { get; private set; }

        public static GameObject BondPrefab { get; private set; }
        public static Item BondItem { get; private set; }

        internal static bool IsFuse(GrabbableObject g)
        {
            // Matches on the Item asset reference, so a bond, which has its own cloned Item, never
            // counts as a fuse.
            return g != null && FuseItem != null && g.itemProperties == FuseItem;
        }

        internal static void Build()
        {
            // Makes Build run its work once: after a success every later call returns here. A call
            // that failed before FusePrefab was set builds everything again on the next call.
            if (FusePrefab != null)
            {
                return;
            }

            var npm = NetworkManager.Singleton;
            if (npm == null)
            {
                Plugin.Log.LogError("no NetworkManager at GameNetworkManager.Start: no fuses");
                return;
            }

            // A light physics prop, one hand, with a scan node and an audio
            // source to clone.
            var template = npm.NetworkConfig.Prefabs.Prefabs
                .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
                .Where(g => g != null && g.itemProperties != null && g.itemProperties.isScrap &&
                            !g.itemProperties.twoHanded &&
                            g.GetComponentInChildren<ScanNodeProperties>(true) != null &&
                            g.GetComponent<AudioSource>() != null)
                .OrderBy(g => g.itemProperties.weight)
                .FirstOrDefault();
            // The template is the lowest-weight match; null means no loaded prefab qualified, and
            // nothing is built.
            if (template == null)
            {
                Plugin.Log.LogError("no vanilla one-handed scrap to base the fuse on");
                return;
            }

            // Created only after a template is found, so an early return leaves no container
            // behind.
            _container = new GameObject("Vault.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_container);

            var fuse = new GameObject("Vault.Fuse");
            fuse.transform.SetParent(_container.transform, false);
            fuse.layer = template.gameObject.layer;
            fuse.tag = template.gameObject.tag;

            var no = fuse.AddComponent<NetworkObject>();
            // The hash is written by reflection into the NetworkObject before AddNetworkPrefab
            // registers the prefab below, so it is in place when the prefab is added.
            no.AutoObjectParentSync = false;
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                .SetValue(no, StableHash("modder.lethalcompany.vault.Fuse"));

            // A private AudioSource copying the template's settings, so the
            // template's own source is never shared.
            var orig = template.GetComponent<AudioSource>();
            var to = fuse.AddComponent<AudioSource>();
            // The fuse takes the template's routing and distance falloff but never plays on
            // creation.
            to.playOnAwake = false;
            to.outputAudioMixerGroup = orig.outputAudioMixerGroup;
            to.spatialBlend = orig.spatialBlend;
            to.rolloffMode = orig.rolloffMode;
            to.minDistance = orig.minDistance;
            to.maxDistance = orig.maxDistance;
            to.dopplerLevel = orig.dopplerLevel;
            // The custom rolloff curve is copied only in Custom mode, the only mode that reads it.
            if (orig.rolloffMode == AudioRolloffMode.Custom)
            {
                to.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                  orig.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            // The skin from the VaultFuse bundle; falls back to flat primitives
            // when the bundle is missing.
            var skin = Assets.Spawn("VaultFuse", fuse.transform, "Body", Vector3.zero, 1f, fuse.layer);

            MeshRenderer body;
            if (skin != null)
            {
                // With a skin, the body renderer is the one whose bounds have the largest squared
                // diagonal, taken as the main mesh.
                body = skin.GetComponentsInChildren<MeshRenderer>(true)
                    .OrderByDescending(r => r.bounds.size.sqrMagnitude).First();
            }
            else
            {
                // The packed form in code, so a missing bundle is not a missing fuse.
                var cyl = Part(fuse.transform, PrimitiveType.Cylinder, "Body", Vector3.zero,
                               new Vector3(0.07f, 0.08f, 0.07f), Quaternion.Euler(0f, 0f, 90f),
                               Mat(new Color(0.85f, 0.70f, 0.15f)));
                // The fallback is a gold cylinder turned 90° about Z so it lies along X, with a
                // dark cap at each end at x = ±0.095.
                var cap = Mat(new Color(0.18f, 0.18f, 0.20f));
                foreach (var side in new[] { -1, 1 })
                {
                    Part(fuse.transform, PrimitiveType.Cylinder, "Cap",
                         new Vector3(side * 0.095f, 0f, 0f), new Vector3(0.075f, 0.015f, 0.075f),
                         Quaternion.Euler(0f, 0f, 90f), cap);
                }
                cyl.layer = fuse.layer;
                body = cyl.GetComponent<MeshRenderer>();
            }

            var bc = fuse.AddComponent<BoxCollider>();
            // The collider is 0.24 long on X to match the fuse lying along that axis, and it
            // copies the template collider's trigger flag, or is solid when the template has none.
            bc.size = new Vector3(0.24f, 0.09f, 0.09f);
            var tc = template.GetComponent<Collider>();
            bc.isTrigger = tc != null && tc.isTrigger;

            var info = Object.Instantiate(
                template.GetComponentInChildren<ScanNodeProperties>(true).gameObject, fuse.transform, false)
                .GetComponent<ScanNodeProperties>();
            // The cloned scan node is re-centred on the fuse, whatever its offset was on the
            // template.
            info.transform.localPosition = Vector3.zero;
            HideScanBox(info, "fuse");
            info.headerText = FuseName;
            info.subText = "Fits a junction box";
            info.scrapValue = 0;
            info.nodeType = 0;

            // The Item is a copy of the template's asset, so fields not set below keep the
            // template's values and the template's asset itself is never changed.
            var item = Object.Instantiate(template.itemProperties);
            item.name = "VaultFuse";
            item.itemName = FuseName;
            item.itemId = 41701;
            item.spawnPrefab = fuse;
            item.isScrap = true;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.weight = 1.0380952f;
            item.minValue = 0;
            item.maxValue = 0;
            item.creditsWorth = 0;
            item.canBeGrabbedBeforeGameStart = true;
            item.itemSpawnsOnGround = true;
            item.isConductiveMetal = true;
            item.isDefensiveWeapon = false;
            item.saveItemVariable = false;
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.spawnPositionTypes = new List<ItemGroup>();
            item.restingRotation = new Vector3(0f, 0f, 0f);
            item.rotationOffset = new Vector3(0f, 90f, 0f);
            item.positionOffset = Vector3.zero;
            item.floorYOffset = 0;
            item.verticalOffset = 0.05f;
            // The fuse is scrap with a value of zero on both ends of its range, so it never
            // carries a scrap value.
            item.toolTips = new[] { "Put it in a junction box : [E]" };

            // The prop is added only once the Item and body renderer exist, so it never exists
            // pointing at nothing.
            var grab = fuse.AddComponent<PhysicsProp>();
            grab.itemProperties = item;
            grab.grabbable = true;
            grab.grabbableToEnemies = true;
            grab.isInFactory = true;
            grab.mainObjectRenderer = body;

            // The public properties are set only after the fuse is complete; from here on IsFuse
            // and SpawnFuse work, and Build will not run again.
            FusePrefab = fuse;
            FuseItem = item;
            npm.AddNetworkPrefab(fuse);

            // The mixer group and finished scan node are exposed for other code to reuse.
            Mixer = orig.outputAudioMixerGroup;
            ScanTemplate = info.gameObject;

            Plugin.Log.LogInfo($"fuse item built from \"{template.itemProperties.itemName}\"");

            try
            {
                // The bond is built inside a try, so a failure there still leaves a working fuse.
                BuildBond(npm, template, fuse);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("building the Company Bond failed: " + e);
            }
        }

        private static void HideScanBox(ScanNodeProperties scan, string what)
        {
            // Moves the scan node onto the ScanNode layer, 22 when the name is unknown.
            var ui = LayerMask.NameToLayer("ScanNode");
            if (ui < 0)
            {
                ui = 22;
            }
            // The previous layer is logged by number and name along with the new one.
            var was = scan.gameObject.layer;
            scan.gameObject.layer = ui;
            Plugin.Log.LogInfo(
                $"{what} scan node on layer {LayerMask.LayerToName(ui)} ({ui}; was {was} {LayerMask.LayerToName(was)})");
        }

        private static void BuildBond(NetworkManager npm, GrabbableObject template, GameObject fuse)
        {
            // A sealed sheet of cream paper with a crimson ribbon and a wax
            // seal, sold for its value. Built from the fuse so it keeps the
            // physics prop, collider and scan node.
            var bond = Object.Instantiate(fuse, _container.transform, false);
            bond.name = "Vault.CompanyBond";
            // The clone would otherwise carry the fuse's hash, so it needs its own before
            // registration.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                .SetValue(bond.GetComponent<NetworkObject>(), StableHash("modder.lethalcompany.vault.CompanyBond"));

            // Keep only the scan node; the bond builds its own body.
            foreach (var c in bond.transform.Cast<Transform>().ToList())
            {
                // The children are listed with ToList before any is destroyed, so the loop never
                // walks a changing hierarchy. DestroyImmediate removes them at once, before the
                // new parts are added and before the renderer pass below.
                if (c.GetComponent<ScanNodeProperties>() == null)
                {
                    Object.DestroyImmediate(c.gameObject);
                }
            }

            // Matte paper.
            var paper = Mat(new Color(0.8f, 0.75f, 0.6f));
            // Matte overrides the metallic 0.5 and smoothness 0.35 that Mat sets, giving a paper
            // look.
            Matte(paper, 0.1f);
            var sheet = Part(bond.transform, PrimitiveType.Cube, "Body", Vector3.zero,
                 new Vector3(0.26f, 0.006f, 0.18f), Quaternion.identity, paper);

            // The printed face and back.
            Part(bond.transform, PrimitiveType.Quad, "Face", new Vector3(0f, 0.0032f, 0f),
                 new Vector3(0.26f, 0.18f, 1f), Quaternion.Euler(90f, 0f, 0f), BondArt.Mat(BondArt.Face));
            // The sheet is 0.006 thick, so its faces lie at ±0.003. The quads at ±0.0032 sit just
            // outside them, above the top and below the bottom.
            Part(bond.transform, PrimitiveType.Quad, "Back", new Vector3(0f, -0.0032f, 0f),
                 new Vector3(0.26f, 0.18f, 1f), Quaternion.Euler(-90f, 180f, 0f), BondArt.Mat(BondArt.Back));

            // Crimson ribbon and a wax seal.
            var cord = Mat(new Color(0.5f, 0.07f, 0.06f));
            Matte(cord, 0.3f);
            Part(bond.transform, PrimitiveType.Cube, "RibbonL", new Vector3(-0.012f, 0.0036f, -0.072f),
                 new Vector3(0.014f, 0.0008f, 0.05f), Quaternion.Euler(0f, 18f, 0f), cord);
            Part(bond.transform, PrimitiveType.Cube, "RibbonR", new Vector3(0.012f, 0.0036f, -0.072f),
                 new Vector3(0.014f, 0.0008f, 0.05f), Quaternion.Euler(0f, -18f, 0f), cord);

            var wax = Mat(new Color(0.58f, 0.06f, 0.05f));
            Matte(wax, 0.55f);
            Part(bond.transform, PrimitiveType.Cylinder, "Seal", new Vector3(0f, 0.0055f, -0.052f),
                 new Vector3(0.042f, 0.0025f, 0.042f), Quaternion.identity, wax);
            Part(bond.transform, PrimitiveType.Cylinder, "SealRim", new Vector3(0f, 0.0048f, -0.052f),
                 new Vector3(0.05f, 0.0016f, 0.047f), Quaternion.Euler(0f, 30f, 0f), wax);

            // Every renderer outside the scan node takes the prefab's layer.
            foreach (var r in bond.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers inside the scan node's hierarchy keep the scan node's layer.
                if (r.GetComponentInParent<ScanNodeProperties>() == null)
                {
                    r.gameObject.layer = bond.layer;
                }
            }

            // Thin and wide, sized to sit flat on the floor.
            bond.GetComponent<BoxCollider>().size = new Vector3(0.27f, 0.03f, 0.19f);

            // The scan node kept from the fuse clone is re-centred, moved by HideScanBox and
            // relabelled for the bond.
            var scan = bond.GetComponentInChildren<ScanNodeProperties>(true);
            scan.transform.localPosition = Vector3.zero;
            HideScanBox(scan, "bond");
            scan.headerText = BondName;
            scan.subText = "Value: $0";
            scan.nodeType = 2;

            // The bond's Item is cloned from FuseItem, so it inherits every fuse setting not
            // overridden here, including being one-handed scrap. Unlike the fuse, it is given a
            // 150 to 250 value range.
            var item = Object.Instantiate(FuseItem);
            item.name = "VaultCompanyBond";
            item.itemName = BondName;
            item.itemId = 41702;
            item.spawnPrefab = bond;
            item.weight = 1.0095239f;
            item.minValue = 150;
            item.maxValue = 250;
            item.isConductiveMetal = false;
            item.rotationOffset = new Vector3(0f, 90f, 0f);
            item.verticalOffset = 0.02f;
            item.toolTips = new string[0];

            // The cloned prop still points at FuseItem, and its renderer field pointed into the
            // destroyed children, so both are repointed here.
            var prop = bond.GetComponent<PhysicsProp>();
            prop.itemProperties = item;
            prop.mainObjectRenderer = sheet.GetComponent<MeshRenderer>();

            BondPrefab = bond;
            BondItem = item;
            npm.AddNetworkPrefab(bond);

            Plugin.Log.LogInfo("Company Bond item built");
        }

        internal static void AddToItemList(StartOfRound sor)
        {
            // Does nothing before Build succeeds or when the list is missing. The Contains checks
            // mean repeated calls never add an item twice.
            if (FuseItem == null || sor?.allItemsList?.itemsList == null)
            {
                return;
            }

            if (!sor.allItemsList.itemsList.Contains(FuseItem))
            {
                sor.allItemsList.itemsList.Add(FuseItem);
            }

            // The bond is added only if it was built; a failed BuildBond leaves BondItem null.
            if (BondItem != null && !sor.allItemsList.itemsList.Contains(BondItem))
            {
                sor.allItemsList.itemsList.Add(BondItem);
            }
        }

        internal static GrabbableObject SpawnFuse(Vector3 near)
        {
            // Only the host spawns. Clients, or any call before Build, get null.
            if (FusePrefab == null || !Net.IsHost)
            {
                return null;
            }

            // Dropped onto the floor below the spot when one is found.
            var from = near + Vector3.up * 0.3f;
            // When StartOfRound is absent the ray tests every layer.
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // The ray starts 0.5 above the spot and runs 4 m, so it finds floor down to 3.5 m
            // below it. For a spot at y = 10 it searches from 10.5 down to 6.5. A hit places the
            // fuse 0.06 above the floor; a miss leaves it 0.3 above the spot.
            if (Physics.Raycast(near + Vector3.up * 0.5f, Vector3.down, out var hit, 4f, mask,
                                QueryTriggerInteraction.Ignore))
            {
                from = hit.point + Vector3.up * 0.06f;
            }

            var rm = RoundManager.Instance;
            // A random yaw is given, and the fuse is parented under the round's scrap container
            // when one exists.
            var go = Object.Instantiate(FusePrefab, from,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f),
                rm != null && rm.spawnedScrapContainer != null ? rm.spawnedScrapContainer : null);

            var grab = go.GetComponent<GrabbableObject>();
            // These fields are set before Spawn. Spawn(false) means the object is not destroyed
            // with the scene.
            grab.fallTime = 0f;
            grab.isInFactory = true;
            go.GetComponent<NetworkObject>().Spawn(false);
            return grab;
        }

        // --- assets ---

        internal static GameObject Part(Transform parent, PrimitiveType type, string name,
            Vector3 at, Vector3 scale, Quaternion rot, Material m, bool collider = false)
        {
            // Primitives lose their collider unless one is asked for. DestroyImmediate removes it
            // at once, so the caller never sees it.
            var g = GameObject.CreatePrimitive(type);
            if (!collider)
            {
                Object.DestroyImmediate(g.GetComponent<Collider>());
            }
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.transform.localRotation = rot;
            g.transform.localScale = scale;

            var r = g.GetComponent<MeshRenderer>();
            // sharedMaterial assigns the given material as is, so parts passed the same material
            // share one instance.
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return g;
        }

        internal static Material Mat(Color c)
        {
            // HDRP/Lit, falling back to Standard.
            var shader = Shader.Find("HDRP/Lit");
            // Both colour names are set when present, so the material is tinted whether HDRP/Lit
            // or Standard was found.
            var m = new Material(shader != null ? shader : Shader.Find("Standard"));
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", c);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0.5f);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", 0.35f);
            }
            return m;
        }

        internal static void Matte(Material m, float smooth)
        {
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", smooth);
            }
        }

        // A flat, unlit colour.
        internal static Material Glow(Color c)
        {
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null)
            {
                // Without the unlit shader, this falls back to a lit material of the same colour.
                return Mat(c);
            }
            var m = new Material(shader);
            if (m.HasProperty("_UnlitColor"))
            {
                m.SetColor("_UnlitColor", c);
            }
            return m;
        }

        internal static void SetGlow(Renderer r, Color c)
        {
            if (r == null)
            {
                return;
            }
            // Renderer.material gives this renderer its own copy of its material, so the change
            // does not reach others that shared it. _UnlitColor is tried first, then _BaseColor; a
            // material with neither is left as it was.
            var m = r.material;
            if (m.HasProperty("_UnlitColor"))
            {
                m.SetColor("_UnlitColor", c);
            }
            else if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
        }

        private static uint StableHash(string s)
        {
            using (var md5 = MD5.Create())
            {
                // The hash is the first four bytes of the MD5 of the UTF-8 name, read by
                // BitConverter in the machine's byte order. The same name always gives the same
                // value on machines of the same byte order.
                return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
            }
        }
    }
}
