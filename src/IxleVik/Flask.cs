using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>The flask. Charges start at FlaskBaseCharges and grow with SoulsData.FlaskChargeUps,
///     capped at FlaskMaxCharges; part of them can be given to eitr.</summary>
public static class Flask
{
    /// <summary>The character's animation component.</summary>
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
        RhSafe.FieldRef<Character, ZSyncAnimation>("m_zanim");

    /// <summary>Counts down to when the pour happens.</summary>
    private static float drinkTimer = -1f;

    /// <summary>What the stopper started: eitr or health. Decides the reward and the animation.</summary>
    private static bool drinkingEitr;
    /// <summary>
    /// The humanoid's own item-use timer. Eating treats any value above zero as busy with food or
    /// drink.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, float> UseItemTime =
        RhSafe.FieldRef<Humanoid, float>("m_useItemTime");
    /// <summary>
    /// Looked up by name, so it can be null. PlayPotion invokes it with ?. and catches what it
    /// throws.
    /// </summary>
    private static readonly MethodInfo UseHandVisual =
        AccessTools.Method(typeof(Humanoid), "SetUseHandVisual");

    /// <summary>True while the stopper comes out and the flask pours.</summary>
    /// <remarks>The count falls the moment the stopper comes out.</remarks>
    public static bool Drinking => drinkTimer > 0f;

    /// <summary>True while the player is busy with food or drink.</summary>
    public static bool Eating(Humanoid h)
    {
        try
        {
            // The pour timer is static and serves only the local player, so it counts only for
            // that player.
            return h != null && (UseItemTime.Invoke(h) > 0f || (h == Player.m_localPlayer && Drinking));
        }
        catch
        {
            // A failed field read counts as not eating rather than throwing into the caller.
            return false;
        }
    }

    /// <summary>How many charges the flask can hold right now, upgrades included.</summary>
    public static int TotalCharges =>
        SoulsData.Ensure()
            ? Mathf.Min(Plugin.FlaskMaxCharges.Value, Plugin.FlaskBaseCharges.Value + SoulsData.FlaskChargeUps)
            : Plugin.FlaskBaseCharges.Value;

    /// <summary>How many of those the eldritch potion takes; the rest stay health.</summary>
    public static int EitrShare =>
        SoulsData.Ensure() ? Mathf.Clamp(SoulsData.FlaskEitrShare, 0, TotalCharges) : 0;

    /// <summary>Health potions it holds: the charges less the eitr share.</summary>
    public static int MaxCharges => TotalCharges - EitrShare;

    /// <summary>Eldritch potions it holds: the charges you chose to spend on eitr.</summary>
    public static int MaxEitrCharges => EitrShare;

    /// <summary>Health potions left.</summary>
    /// <remarks>
    ///     Never more than the current capacity.
    /// </remarks>
    public static int Left
    {
        get
        {
            if (!SoulsData.Ensure())
            {
                return 0;
            }

            // A negative stored count means the flask was never filled. The first read fills it,
            // and Refill sets the eitr count as well.
            if (SoulsData.FlaskLeft < 0)
            {
                Refill();
            }

            // Clamped so a count stored before a change of cap or eitr share never exceeds the
            // current cap. Example: stored 5, total 6, share 3 returns 3.
            return Mathf.Min(SoulsData.FlaskLeft, MaxCharges);
        }
    }

    /// <summary>Eldritch potions left.</summary>
    public static int EitrLeft
    {
        get
        {
            if (!SoulsData.Ensure())
            {
                return 0;
            }

            if (SoulsData.FlaskEitrLeft < 0)
            {
                Refill();
            }

            return Mathf.Min(SoulsData.FlaskEitrLeft, MaxEitrCharges);
        }
    }

    /// <summary>The potion's heal as a fraction of your health before stats add to it.</summary>
    public static float BaseHeal(int potencyUps)
    {
        // Example: a 40 percent heal and 10 per up with 2 ups gives (40 + 2 * 10) / 100 = 0.6.
        return (Plugin.FlaskHealPercent.Value +
                potencyUps * Plugin.FlaskPotencyPerUp.Value)
               / 100f;
    }

    /// <summary>A drink's size: the base, grown by the stats' flask bonus.</summary>
    public static float HealFraction(int potencyUps, int[] stats)
    {
        // Example: a base of 0.6 and a stats bonus of 0.25 give 0.6 * 1.25 = 0.75 of max health.
        return BaseHeal(potencyUps) * (1f + Stats.FlaskBonus(stats));
    }

    /// <summary>The eitr potion's restore as a fraction of your eitr.</summary>
    public static float EitrFraction(int potencyUps)
    {
        return (Plugin.EitrFlaskPercent.Value +
                potencyUps * Plugin.FlaskPotencyPerUp.Value)
               / 100f;
    }

    /// <summary>Fills the flask back to the cap.</summary>
    public static void Refill()
    {
        if (!SoulsData.Ensure())
        {
            return;
        }

        SoulsData.SetFlaskLeft(MaxCharges);
        SoulsData.SetFlaskEitrLeft(MaxEitrCharges);
    }

    /// <summary>True when the configured key went down this frame.</summary>
    /// <remarks>
    ///     Mouse buttons are read directly; everything else goes through Keys.Down.
    /// </remarks>
    private static bool Pressed(KeyboardShortcut k)
    {
        if (k.MainKey == KeyCode.None)
        {
            return false;
        }

        // Mouse buttons check only the main key through Input.GetKeyDown, so any modifiers on the
        // shortcut are ignored for them.
        return k.MainKey is >= KeyCode.Mouse0 and <= KeyCode.Mouse6
            ? Input.GetKeyDown(k.MainKey)
            : Keys.Down(k);
    }

    /// <summary>True when the flask system is switched on in the config.</summary>
    public static bool Enabled => Plugin.FlaskSystem.Value;

    /// <summary>Watches the flask keys, starts the drink and pours when the drink time runs out.</summary>
    public static void Tick(Player p)
    {
        if (!Enabled)
        {
            // Switching the system off mid-drink cancels the pour. The charge already spent stays
            // spent.
            drinkTimer = -1f;
            return;
        }

        if (drinkTimer > 0f)
        {
            drinkTimer -= Time.deltaTime;
            // The reward lands only on the frame the timer crosses zero. Dying before then loses
            // it, and the charge stays spent.
            if (drinkTimer <= 0f && !p.IsDead())
            {
                if (drinkingEitr)
                {
                    p.AddEitr(p.GetMaxEitr() * EitrFraction(SoulsData.FlaskPotencyUps));
                }
                else
                {
                    p.Heal(p.GetMaxHealth() * HealFraction(SoulsData.FlaskPotencyUps, SoulsData.EffStats));
                }
            }

            // While a pour runs, no key is read, so a second drink cannot start.
            return;
        }

        var wantHealth = Pressed(Plugin.FlaskKey.Value);
        // When both keys go down on the same frame, health wins.
        var wantEitr = !wantHealth && Pressed(Plugin.EitrFlaskKey.Value);
        if (!wantHealth && !wantEitr)
        {
            return;
        }

        // The same CanDrinkNow the pad uses.
        if (CanDrinkNow(p, wantEitr))
        {
            Drink(p, wantEitr);
        }
    }

    /// <summary>The pad's "flask" or "eitr" button; identical to the bound keys, all refusals included.</summary>
    public static void PadDrink(Player p, bool eitr)
    {
        // Checks the pour timer itself because the pad does not pass through Tick's early return.
        if (!Enabled || p == null || drinkTimer > 0f)
        {
            return;
        }

        if (CanDrinkNow(p, eitr))
        {
            Drink(p, eitr);
        }
    }

    /// <summary>True when the player can drink from a flask right now, with the refusal already said.</summary>
    /// <remarks>
    ///     The keys and the pad answer to the same rules: alive, not busy, not somewhere a drink has
    ///     no place. An empty flask says so.
    /// </remarks>
    private static bool CanDrinkNow(Player p, bool eitr)
    {
        // Not while busy, dead or somewhere a drink has no place: in a menu, in the chat, in the pause.
        if (p.IsDead() || p.InAttack() || p.IsTeleporting() || p.InCutscene() ||
            (Chat.instance != null && Chat.instance.HasFocus()) ||
            Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
            Minimap.IsOpen() || LevelScreen.IsOpen || TextInput.IsVisible())
        {
            // Busy or in a menu: refused silently, with no message.
            return false;
        }

        // Nothing to restore: a character that carries no eitr must not consume the charge.
        if (eitr && p.GetMaxEitr() <= 0f)
        {
            p.Message(MessageHud.MessageType.Center,
                "You have no eitr to restore (eat eitr food or raise Mind)");
            return false;
        }

        // Reading Left or EitrLeft may refill a flask that was never filled.
        var left = eitr ? EitrLeft : Left;
        if (left <= 0)
        {
            // A cap of zero means no charges were given to eitr, which reads differently from an
            // eitr flask that is spent.
            p.Message(MessageHud.MessageType.Center,
                eitr
                    ? MaxEitrCharges == 0
                        ? "No eitr flask charges (set them at a Site of Grace)"
                        : "Your eitr flask is empty"
                    : "Your flask is empty");
            return false;
        }

        return true;
    }

    /// <summary>Opens the flask: spends a charge, plays the stopper, and pours when the pour time runs out.</summary>
    private static void Drink(Player p, bool eitr)
    {
        // The count falls with the stopper; the reward waits for the pour.
        if (eitr)
        {
            // Decrements the clamped count, so the stored value ends at most one below the current
            // cap.
            SoulsData.SetFlaskEitrLeft(EitrLeft - 1);
        }
        else
        {
            SoulsData.SetFlaskLeft(Left - 1);
        }

        drinkingEitr = eitr;
        // Tick pours once this counts down past zero. Until then Drinking stays true.
        drinkTimer = Plugin.FlaskDrinkTime.Value;
        PlayPotion(p, eitr ? "MeadEitrMinor" : "MeadHealthMedium");
        Plugin.Log.LogInfo($"Flask: drank {(eitr ? "eitr" : "health")}, left {Left}/{MaxCharges} health, {EitrLeft}/{MaxEitrCharges} eitr");
    }

    /// <summary>Plays the potion from its own bottle: the eat trigger, the stopper, the hand, the sip.</summary>
    /// <remarks>
    ///     Visual only and local: the bottle of the given mead prefab is shown in the hand and its
    ///     drink effects are played.
    /// </remarks>
    private static void PlayPotion(Player p, string meadPrefab)
    {
        var mead = ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(meadPrefab)
            : null;
        // The animation component can be missing. The trigger is then skipped, but the consume
        // effects still play.
        Anim(p)?.SetTrigger("eat");
        p.m_consumeItemEffects.Create(p.transform.position, Quaternion.identity, null, 1f, -1, p.GetZDOID());
        if (mead == null)
        {
            Plugin.Log.LogWarning($"Flask: {meadPrefab} not found; no potion visuals.");
            return;
        }

        // The bottle in the hand, shown for the item's own eat time.
        var drop = mead.GetComponent<ItemDrop>();
        var shared = drop != null ? drop.m_itemData.m_shared : null;
        try
        {
            // Falls back to a 1 second hold when the prefab carries no ItemDrop.
            UseHandVisual?.Invoke(p, new object[] { mead, shared != null ? shared.m_foodEatAnimTime : 1f });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Flask: could not show the bottle: {e.Message}");
        }

        // The sip itself: the status effect's own start effects, the sound and the puff that play when
        // a bottle of this kind is drunk from the inventory.
        if (shared != null && shared.m_consumeStatusEffect != null)
        {
            shared.m_consumeStatusEffect.m_startEffects.Create(
                p.transform.position,
                p.transform.rotation,
                p.transform,
                1f,
                -1,
                p.GetZDOID());
        }
    }
}
