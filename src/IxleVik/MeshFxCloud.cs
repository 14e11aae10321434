using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// A faint mist around the drips of a bleeding or poisoned weapon: a slow, soft particle
    /// cloud added to the weapon effect's template, in the drips' own material and colour. Like
    /// the template's other particles it leaves the weapon's mesh, so MeshFxItem sizes and fades
    /// it with them.
    /// </summary>
    public static class MeshFxCloud
    {
        private const string Name = "RS_mfx_cloud";

        public static void Add(GameObject template)
        {
            ParticleSystem drips = template.GetComponentInChildren<ParticleSystem>(true);
            if (drips == null || template.transform.Find(Name) != null) return;
            var go = new GameObject(Name);
            go.transform.SetParent(template.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // The drips' colour; the fade below keeps the mist far fainter than they are.
            main.startColor = drips.main.startColor;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            // World space leaves the mist hanging where the blade was, as a swing trails it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 40;
            var em = ps.emission;
            em.rateOverTime = 6f;
            var life = ps.colorOverLifetime;
            life.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.25f, 0.3f), new GradientAlphaKey(0f, 1f) });
            life.color = g;
            // The mist spreads as it thins.
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = drips.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
        }

        /// <summary>
        /// A preview is a small picture of the weapon alone, where a mist would only veil the
        /// blade, so there the cloud is switched off.
        /// </summary>
        public static void Preview(ParticleSystem ps)
        {
            if (ps.name != Name) return;
            var em = ps.emission;
            em.enabled = false;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
