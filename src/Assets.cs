using System.IO;
using System.Linq;
using UnityEngine;

namespace Vault
{
    /// <summary>
    /// The vault's art, from the "vault" asset bundle beside the plugin's dll. Without the bundle
    /// Spawn gives null and each caller builds its grey-box look instead.
    /// </summary>
    internal static class Assets
    {
        const string BundleName = "vault";

        static AssetBundle _bundle;
        internal static Material Steel, Paint;

        internal static bool Loaded => _bundle != null;

        internal static void Load()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", BundleName);
            _bundle = AssetBundle.LoadFromFile(path);
            if (_bundle == null)
            {
                Plugin.Log.LogInfo($"no asset bundle at {path}: the vault is built from primitives");
                return;
            }
            Steel = _bundle.LoadAsset<Material>("VaultSteel");
            Paint = _bundle.LoadAsset<Material>("VaultPaint");
        }

        /// <summary>
        /// A copy of the bundle's prefab under parent, named, at a local position and uniform
        /// scale; a layer below zero leaves the prefab's layers as they are.
        /// </summary>
        internal static GameObject Spawn(string prefab, Transform parent, string name, Vector3 local, float scale, int layer)
        {
            var p = _bundle != null ? _bundle.LoadAsset<GameObject>(prefab) : null;
            if (p == null) return null;
            var g = Object.Instantiate(p, parent, false);
            g.name = name;
            g.transform.localPosition = local;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one * scale;
            if (layer >= 0)
                foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            return g;
        }

        // The renderer of that name anywhere under t.
        internal static Renderer Find(Transform t, string name) =>
            t.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name == name);

        // Of the children named prefix0, prefix1, ..., only prefix + index stays shown.
        internal static void ShowOnly(Transform t, string prefix, int index)
        {
            foreach (var c in t.GetComponentsInChildren<Transform>(true))
                if (c.name.StartsWith(prefix) && int.TryParse(c.name.Substring(prefix.Length), out var i))
                    c.gameObject.SetActive(i == index);
        }
    }
}
