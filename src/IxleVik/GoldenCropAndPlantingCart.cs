/*
 * Connects two farming hooks to KsEffectsFarming. A status effect reports when the local player
 * gains it, and a cart component calls CartTick at most every quarter second unless
 * CombatOnly.Active is set. Any exception from either hook goes to RhSafe.Swallowed rather than
 * escaping the game's setup or update call.
 */
using BepInEx; using Jotunn.Entities; using Jotunn.Managers; using Jotunn.Utils; using Jotunn.Configs; using Jotunn.Registry; using HarmonyLib; using System; using System.Text; using System.Collections.Generic; using System.Reflection; using System.Runtime.CompilerServices; using System.Linq; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.SceneManagement; using Object = UnityEngine.Object;
namespace IxleVik
{
    // ════════════════ FARMING ════════════════

    public class SE_KsGoldenCrop : StatusEffect {
        public override void Setup(Character character) {
            base.Setup(character);
            // The cast is sound because the reference equals the local Player.
            try { if (character == Player.m_localPlayer) KsEffectsFarming.AteGolden((Player)character); } catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    public class KsPlantingCart : MonoBehaviour
    {
        internal Vagon Vagon;
        internal ZNetView View;
        /// <summary>
        /// The x of float.MaxValue lies far from any real cart position.
        /// </summary>
        internal Vector3 LastRow = new Vector3(float.MaxValue, 0, 0);
        private float next;
        private void Awake() { Vagon = GetComponent<Vagon>(); View = GetComponent<ZNetView>(); }
        /// <summary>
        /// next starts at 0, so the first Update ticks at once, and later ticks are spaced 0.25 s
        /// apart.
        /// </summary>
        private void Update() { if (Time.time < next) return; next = Time.time + 0.25f;
            try { if (!CombatOnly.Active) KsEffectsFarming.CartTick(this); } catch (Exception e) { RhSafe.Swallowed(e); } }
    }
}
