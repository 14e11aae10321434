/*
 * Loads the "ixlevik" asset bundle that sits beside the plugin and hands out its models, icons and
 * particle effects, with null whenever the bundle or the asset is missing. Effect turns a bundle
 * prefab into a cached, inactive template whose particles play once at a chosen speed and which
 * carries a timed self-destruct. DressPiece swaps a building prefab's meshes and colliders for a
 * bundle model that is centred, set on the ground and given a box collider, and TopOf measures how
 * high a prefab's meshes reach.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace IxleVik
{
    // The asset bundle with the custom models, icons and particle effects.
    public static class SoulsBundle
    {
        private static AssetBundle bundle;
        /// <summary>
        /// Set on the first call, so a missing or failed bundle is not looked for again; every
        /// later call gets the same result.
        /// </summary>
        private static bool tried;

        // The bundle, or null when there is no real art to show yet.
        public static AssetBundle Get()
        {
            if (tried) return bundle;
            tried = true;
            string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "ixlevik");
            if (!File.Exists(path)) { Plugin.Log.LogInfo("No ixlevik bundle yet; stand-in models are used."); return null; }
            bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) Plugin.Log.LogWarning("Could not load the ixlevik bundle.");
            return bundle;
        }

        /// <summary>
        /// Models and icons are found by id with "_model" and "_icon" added.
        /// </summary>
        public static GameObject Model(string id) { AssetBundle b = Get(); return b != null ? b.LoadAsset<GameObject>(id + "_model") : null; }

        public static Sprite Icon(string id) { AssetBundle b = Get(); return b != null ? b.LoadAsset<Sprite>(id + "_icon") : null; }

        // An effect by name ("Blood", "Shadowfog"...), baked from the bundle, or
        // null when it is not in the bundle.
        private static readonly Dictionary<string, GameObject> effects = new Dictionary<string, GameObject>();

        public static GameObject Effect(string name, float seconds = 3f, float speed = 1f, float burn = 0f, bool local = false)
        {
            // The cache is keyed by name only, so later calls get the first template whatever
            // seconds, speed, burn or local they pass.
            if (effects.TryGetValue(name, out GameObject cached)) return cached;
            AssetBundle b = Get();
            GameObject asset = b != null ? b.LoadAsset<GameObject>(name) : null;
            if (asset == null) { Plugin.Log.LogWarning("Effect " + name + " is not in the ixlevik bundle yet."); return null; }

            GameObject templates = new GameObject("RS_EffectTemplates");
            // The parent is inactive and kept across scene loads, so the template neither plays
            // nor runs its timer; only copies made from it come alive.
            templates.SetActive(false);
            Object.DontDestroyOnLoad(templates);
            GameObject printed = Object.Instantiate(asset, templates.transform, false);
            printed.name = name;

            // Particles that other particles print (a flash, a trail) start with their
            // parents instead of on their own, or they would be printed twice.
            HashSet<ParticleSystem> trails = new HashSet<ParticleSystem>();
            foreach (ParticleSystem system in printed.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.SubEmittersModule subs = system.subEmitters;
                if (!subs.enabled) continue;
                for (int i = 0; i < subs.subEmittersCount; i++)
                {
                    ParticleSystem sub = subs.GetSubEmitterSystem(i);
                    if (sub != null) trails.Add(sub);
                }
            }

            foreach (ParticleSystem system in printed.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = system.main;
                m.loop = false;
                // Systems that a sub-emitter starts stay off on awake; the rest start as soon as a
                // copy wakes.
                m.playOnAwake = !trails.Contains(system);
                m.simulationSpeed *= speed;
                m.stopAction = ParticleSystemStopAction.None;
                if (burn > 0f) m.duration = burn;
                if (local) m.simulationSpace = ParticleSystemSimulationSpace.Local;
            }

            TimedDestruction timer = printed.GetComponent<TimedDestruction>();
            if (timer == null) timer = printed.AddComponent<TimedDestruction>();
            // The lifetime shrinks as the speed grows: 3 seconds at speed 2 gives 1.5 seconds, and
            // any speed under 0.1 counts as 0.1, so speed 0 gives 30 seconds.
            timer.m_timeout = seconds / Mathf.Max(0.1f, speed);
            timer.m_triggerOnAwake = true;
            effects[name] = printed;
            return printed;
        }

        // Puts a model onto a building piece: the old meshes go and the model takes
        // their place, standing on the ground, and it takes hits like a real wall.
        public static GameObject DressPiece(GameObject prefab, GameObject modelPrefab, float size)
        {
            // The children are copied into a list first, since destroying them while walking the
            // transform would change what is walked; DestroyImmediate removes them at once, before
            // the model is added.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(child.gameObject);
            foreach (Collider old in prefab.GetComponents<Collider>()) Object.DestroyImmediate(old);

            GameObject model = Object.Instantiate(modelPrefab, prefab.transform, false);
            model.name = "model";
            model.transform.localScale *= size;
            // Every part of the model takes the prefab's layer.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = prefab.layer;

            // The model's bounds in its own space, used to place it and for its collider.
            bool any = false;
            Bounds seen = new Bounds();
            foreach (MeshFilter part in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!part.sharedMesh) continue;
                Matrix4x4 toShape = model.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                Bounds box = part.sharedMesh.bounds;
                // Each corner number picks minus or plus extent per axis from its three bits;
                // corner 5 (binary 101) is +x, -y, +z. The corners are moved into the model's own
                // space.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toShape.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the box, and the others enlarge it; with no meshes
                    // the box stays zero-sized at the origin.
                    if (!any) { seen = new Bounds(point, Vector3.zero); any = true; }
                    else seen.Encapsulate(point);
                }
            }
            Matrix4x4 toWall = prefab.transform.worldToLocalMatrix * model.transform.localToWorldMatrix;
            // Only the min and max corners are carried into the prefab's space, giving the model's
            // size as the piece sees it.
            Bounds shape = new Bounds(toWall.MultiplyPoint3x4(seen.min), Vector3.zero);
            shape.Encapsulate(toWall.MultiplyPoint3x4(seen.max));
            Plugin.Log.LogInfo(string.Format("{0}: in-game size {1:0.00} x {2:0.00} x {3:0.00} m (W x H x D) at size {4}",
                prefab.name, shape.size.x, shape.size.y, shape.size.z, size));
            // Centres the model over the anchor and lifts its lowest point to y = 0; a bottom at
            // -0.3 moves the model up 0.3 m.
            model.transform.localPosition -= new Vector3(shape.center.x, shape.min.y, shape.center.z);
            Plugin.Log.LogInfo(string.Format("{0}: moved {1:0.00} m down to touch the ground", prefab.name, -shape.min.y));

            BoxCollider col = model.AddComponent<BoxCollider>();
            // The collider sits on the model, so it uses the bounds in the model's own space.
            col.center = seen.center;
            col.size = seen.size;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear)
            {
                // Every wear state shows the same model, and no wet variant is used.
                wear.m_new = model;
                wear.m_worn = model;
                wear.m_broken = model;
                wear.m_wet = null;
            }
            return model;
        }

        // How high a piece (at the size it will be built at) reaches above its anchor.
        public static float TopOf(GameObject prefab)
        {
            // Starting at zero, the result is never below the anchor, even when all meshes hang
            // beneath it.
            float top = 0f;
            foreach (MeshFilter part in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!part.sharedMesh) continue;
                Matrix4x4 toShape = prefab.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                Bounds box = part.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                    top = Mathf.Max(top, toShape.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))).y);
            }
            return top;
        }
    }
}
