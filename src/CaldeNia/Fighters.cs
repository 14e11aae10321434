using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CaldeNia;

// Player objects driven by a Controller instead of input. Their stock Update is
// skipped; FixedUpdate only updates stats and, while the controller is inactive,
// lets the brain act and runs the stock action queue, attack and dodge updates.
public static class Fighters
{
    /// <summary>
    /// Only players registered here are affected by the patches. Entries leave on Despawn or
    /// OnDestroy.
    /// </summary>
    private static readonly Dictionary<Player, Controller> All = [];
    public static bool Is(Character c) => c is Player p && All.ContainsKey(p);
    public static Controller Of(Character c) => c is Player p && All.TryGetValue(p, out Controller k) ? k : null;
    public static IEnumerable<Player> Bodies => All.Keys;

    /// <summary>
    /// Lookups are null if the game lacks a method. The Invoke calls use ?. so that step is
    /// skipped.
    /// </summary>
    private static readonly MethodInfo UpdateStats = AccessTools.Method(typeof(Player), "UpdateStats", [typeof(float)]);
    private static readonly MethodInfo UpdateActionQueue = AccessTools.Method(typeof(Player), "UpdateActionQueue", [typeof(float)]);
    private static readonly MethodInfo PlayerAttackInput = AccessTools.Method(typeof(Player), "PlayerAttackInput", [typeof(float)]);
    private static readonly MethodInfo UpdateDodge = AccessTools.Method(typeof(Player), "UpdateDodge", [typeof(float)]);
    private static readonly AccessTools.FieldRef<Player, float> MaxStamina = RhSafe.FieldRef<Player, float>("m_maxStamina");
    private static readonly AccessTools.FieldRef<Player, float> Stamina = RhSafe.FieldRef<Player, float>("m_stamina");
    public static event Action<Player, HitData> Died;

    public static Player Spawn(Vector3 pos, Quaternion rot, IFighterBrain brain)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        Player p = UnityEngine.Object.Instantiate(prefab, pos, rot).GetComponent<Player>();
        Controller k = Controller.For(p);
        k.Brain = brain;
        // Registered last, so the patches never see a fighter without a brain.
        All[p] = k;
        return p;
    }

    public static void Despawn(Player p)
    {
        if (p == null) return;
        All.Remove(p);
        ZNetView view = p.GetComponent<ZNetView>();
        // Only the owner may destroy a networked object. Otherwise the object is removed locally.
        if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(p.gameObject);
        else UnityEngine.Object.Destroy(p.gameObject);
    }

    public static void SetStamina(Player p, float max)
    {
        MaxStamina(p) = max;
        Stamina(p) = max;
    }

    public static void Apply(Harmony h)
    {
        Patch(h, typeof(Player), "FixedUpdate", nameof(FixedUpdatePrefix));
        Patch(h, typeof(Player), "Update", nameof(UpdatePrefix));
        Patch(h, typeof(Player), "OnDeath", nameof(OnDeathPrefix));
        Patch(h, typeof(Character), "RPC_Damage", nameof(DamagePrefix));
        Patch(h, typeof(Player), "OnDestroy", nameof(DestroyPrefix));
        Patch(h, typeof(Player), "HaveEitr", nameof(HaveEitrPrefix));
        Patch(h, typeof(Player), "UseEitr", nameof(UseEitrPrefix));
    }

    // Fighters with endless Eitr always have enough and never spend any.
    private static readonly System.Collections.Generic.HashSet<Player> EndlessEitr = [];
    public static void SetEndlessEitr(Player p) => EndlessEitr.Add(p);
    private static bool HaveEitrPrefix(Player __instance, ref bool __result)
    {
        // With endless Eitr, HaveEitr always reports enough.
        if (!EndlessEitr.Contains(__instance)) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// UseEitr is skipped entirely, so nothing is spent.
    /// </summary>
    private static bool UseEitrPrefix(Player __instance) => !EndlessEitr.Contains(__instance);

    private static void Patch(Harmony h, Type type, string method, string prefix)
    {
        try
        {
            MethodInfo m = AccessTools.Method(type, method);
            if (m == null) { Plugin.Report($"fighters: {type.Name}.{method} not found"); return; }
            // Priority 800 runs these prefixes ahead of prefixes at default priority.
            h.Patch(m, prefix: new HarmonyMethod(typeof(Fighters), prefix) { priority = 800 });
        }
        catch (Exception e) { Plugin.Report($"fighters: {type.Name}.{method} failed: {e.Message}"); }
    }

    private static bool FixedUpdatePrefix(Player __instance)
    {
        if (!All.ContainsKey(__instance)) return true;
        // A dead fighter does nothing, and the stock FixedUpdate is still skipped.
        if (__instance.IsDead()) return false;
        try
        {
            // Stats update every tick, even while the controller is active.
            UpdateStats?.Invoke(__instance, [Time.fixedDeltaTime]);
            Controller k = All[__instance];
            // While the controller is active, it alone drives the body. The brain and stock action
            // steps are not run.
            if (!k.Active)
            {
                k.Brain?.Vanilla(k);
                float dt = Time.fixedDeltaTime;
                UpdateActionQueue?.Invoke(__instance, [dt]);
                PlayerAttackInput?.Invoke(__instance, [dt]);
                UpdateDodge?.Invoke(__instance, [dt]);
            }
        }
        catch (Exception e) { Plugin.Report($"fighter update: {e.Message}"); }
        return false;
    }

    // Fighters skip the stock Update.
    private static bool UpdatePrefix(Player __instance) { return !All.ContainsKey(__instance); }

    // A fighter's death is reported, its death effects shown, and the body despawned
    // in place of the stock death.
    private static bool OnDeathPrefix(Player __instance)
    {
        if (!All.ContainsKey(__instance)) return true;
        // Read before despawning. It may be null.
        HitData last = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
        // A failing handler still leaves death effects and despawn to run.
        try { Died?.Invoke(__instance, last); } catch (Exception e) { Plugin.Report($"fighter died: {e}"); }
        __instance.m_deathEffects.Create(__instance.transform.position, __instance.transform.rotation, __instance.transform);
        Despawn(__instance);
        return false;
    }

    // Hits to or from a fighter ignore the PvP setting.
    private static void DamagePrefix(Character __instance, HitData hit)
    {
        if (hit == null) return;
        Character oth = hit.GetAttacker();
        // Applies both to hits taken and hits dealt by a fighter, and is set before the stock
        // damage code reads it.
        if (Is(__instance) || (oth != null && Is(oth))) hit.m_ignorePVP = true;
    }

    /// <summary>
    /// Clears both sets, so destroyed players are not kept as keys.
    /// </summary>
    private static void DestroyPrefix(Player __instance) { All.Remove(__instance); EndlessEitr.Remove(__instance); }
}

/// <summary>
/// What drives a fighter's body: through the sim's input while its Controller is active, and
/// through the game's own controls while it is not. Fighters.Spawn hands it to the Controller.
/// </summary>
public interface IFighterBrain
{
    /// <summary>The input for one sim step.</summary>
    Sim.Input Think(Controller self);

    /// <summary>Acts through the game's own controls, once a physics step.</summary>
    void Vanilla(Controller self);
}
