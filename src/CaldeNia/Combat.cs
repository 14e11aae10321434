/*
 * Turns each strike window of the simulated move into Unity physics overlap tests and damages
 * whatever those tests find. AfterTick is the per-frame entry point. It first calls Swings, which
 * notices a new swing, bumps the action serial and plays sounds and trails. It then resets the
 * per-swing tables when that serial changed, runs Window for each open window (or for the air
 * blows and landing), and finally GroundSlam. Window tests the simulator's sweep capsules and the
 * captured blade poses and passes each collider to Strike, which builds HitData and calls Damage.
 * A throw window calls Throw instead; it spawns a projectile whose optional slam waits in
 * PendingSlams until ThrownImpact fires it. Per-instance tables (_struck, _owners, _slammed,
 * _hitThisWindow, _slamAt) carry state between these calls, while the static caches are shared.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using ErSim = CaldeNia.Sim;
using UnityEngine;

namespace CaldeNia
{
    /// <summary>
    /// Lets the Eldenheim weapons hit what they visibly hit. Each strike window of the simulated move is
    /// tested as capsules along the swept blade, and whatever they overlap is damaged directly. The same
    /// code throws weapons, lands ground slams, and plays the swing sounds and trails.
    /// </summary>
    public class Combat
    {
        /// <summary>One hand's weapon and where its blade is, this frame and the last.</summary>
        public class Blade
        {
            /// <summary>
            /// When this is null, Item() falls back to the player's unarmed weapon, so a hand with
            /// no item still strikes as a fist.
            /// </summary>
            public ItemDrop.ItemData Item;       // which weapon this hand swings
            /// <summary>
            /// The shown weapon object: Trails searches under it for MeleeWeaponTrail components,
            /// and AddTrail parents its trail anchors to it.
            /// </summary>
            public UnityEngine.GameObject Instance;
            /// <summary>
            /// A is the base and B the tip. GroundSlam raycasts down from B, and AddTrail puts the
            /// trail tip at B and its base 60% of the way from A to B.
            /// </summary>
            public Vector3 A;                    // this hand's blade, base and tip
            public Vector3 B;
            /// <summary>
            /// Window interpolates from this pose to the current one in five steps, so a blade that
            /// moved far between frames still sweeps the space in between.
            /// </summary>
            public Vector3 PrevA;                // the same, on the previous capture
            public Vector3 PrevB;
            public bool Valid;                   // captured this frame
            /// <summary>
            /// When false, Window tests only the current pose, because the interpolation factor is
            /// forced to 1.
            /// </summary>
            public bool PrevValid;               // captured on the previous frame
            /// <summary>
            /// Window takes the largest of this, the hit's own radius and 0.05 as the capsule
            /// radius.
            /// </summary>
            public float Radius;                 // how fat the weapon is across its blade, in Unity metres.

            /// <summary>
            /// Shifts the current pose into the previous one before storing the new one, so it
            /// should be called once per capture; a second call in the same frame would make the
            /// previous pose equal to this frame's first capture.
            /// </summary>
            public void Move(Vector3 a, Vector3 b)
            {
                PrevA = A;
                PrevB = B;
                PrevValid = Valid;
                A = a;
                B = b;
                Valid = true;
            }

            /// <summary>
            /// Clearing both flags means the next Move leaves PrevValid false, so the first sweep
            /// after a gap tests only the new pose and not a stale one.
            /// </summary>
            public void Clear()
            {
                Valid = PrevValid = false;
            }
        }

        /// <summary>What a thrown slamming weapon carries to its impact.</summary>
        public sealed class Thrown
        {
            /// <summary>
            /// The damage scale taken at the moment of the throw; Strike uses it in place of
            /// MotionScale, because by impact the player's move has changed.
            /// </summary>
            public float Motion;
            /// <summary>
            /// Likewise replaces GuardScale in the stagger multiplier of a thrown slam.
            /// </summary>
            public float Guard;
        }

        /// <summary>One effect of a swing, with how it is played.</summary>
        struct SwingPart
        {
            public EffectList.EffectData Effect;
            public float Pitch;
            public float Volume;
            /// <summary>
            /// Play keeps a changed part local and runs Deepen on it, and SwingSounds skips
            /// unchanged parts for remote players.
            /// </summary>
            public bool Changed => Pitch != 1f || Volume != 1f;
        }

        /// <summary>Which hand a swing uses.</summary>
        public enum Swinging
        {
            Right,
            Left,
            Both,
        }

        /// <summary>
        /// The number of move frames after a throw window opens during which ThrownHands reports
        /// that hand as empty.
        /// </summary>
        public const float ThrowReturnFrames = 20f;
        /// <summary>
        /// ZDO key for the spin code: 1 spins about the model's x axis at 900 degrees a second, 2
        /// spins about y at -720, and 0 does not spin.
        /// </summary>
        public const string ThrownSpin = "eldenheim.thrownspin";
        /// <summary>
        /// ZDO key holding the weapon's drop prefab name, so that ShowThrownModel on any client can
        /// rebuild the model from the projectile alone.
        /// </summary>
        public const string ThrownModel = "eldenheim.thrown";
        /// <summary>
        /// Name of the holder child; when it is present, ShowThrownModel knows the model is built
        /// and only updates the spin.
        /// </summary>
        const string ModelName = "EldenheimThrownModel";
        /// <summary>
        /// Degrees taken off the launch angle when throwing the "Smithscript Axe" along the
        /// player's aim, tilting that throw upward.
        /// </summary>
        const float AxeLift = 6f;
        /// <summary>
        /// Example: a weapon model whose largest extent is 1.5 m gets a 0.6 m projectile ray
        /// radius.
        /// </summary>
        const float ThrownReachShare = 0.4f;

        // What a swing can hit.
        static readonly int AttackMask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        // Where the ground is, for a slam's centre.
        static readonly int GroundMask = UnityEngine.LayerMask.GetMask("terrain", "static_solid", "piece", "Default");

        // Thrown slamming weapons whose shockwave waits for their impact.
        static readonly Dictionary<Projectile, Action<Collider, Vector3>> PendingSlams = new Dictionary<Projectile, Action<Collider, Vector3>>();
        /// <summary>
        /// Keyed by drop prefab name and filled once per name by ThrownReach.
        /// </summary>
        static readonly Dictionary<string, float> ThrownReaches = new Dictionary<string, float>();
        /// <summary>
        /// Seconds to each swing sound prefab's peak. Nothing is stored while a clip is still
        /// loading, so the value is worked out again later.
        /// </summary>
        static readonly Dictionary<GameObject, float> PeakOf = new Dictionary<GameObject, float>();
        /// <summary>
        /// Per-clip peak times; failed clips and clips not decompressed on load are stored as 0.
        /// </summary>
        static readonly Dictionary<AudioClip, float> ClipPeak = new Dictionary<AudioClip, float>();
        /// <summary>
        /// The AudioClip.GetData(float[], int) overload found by reflection; if it is not found,
        /// the null-conditional call in ClipPeakTime reads nothing and the peak stays 0.
        /// </summary>
        static readonly MethodInfo GetData = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Deepen multiplies these two private ZSFX modifiers to change a sound's volume and pitch
        /// after it is created.
        /// </summary>
        static readonly AccessTools.FieldRef<ZSFX, float> VolumeModifier = RhSafe.FieldRef<ZSFX, float>("m_volumeModifier");
        static readonly AccessTools.FieldRef<ZSFX, float> PitchModifier = RhSafe.FieldRef<ZSFX, float>("m_pitchModifier");
        /// <summary>
        /// SkipInto sets this to -1 before replaying a sound at an offset.
        /// </summary>
        static readonly AccessTools.FieldRef<ZSFX, float> Delay = RhSafe.FieldRef<ZSFX, float>("m_delay");

        /// <summary>Where the camera aims, for a thrown weapon; null to throw along the player's aim.</summary>
        public static Vector3? AimAt;

        /// <summary>
        /// One buffer shared by every overlap query; a query keeps only its first 32 colliders.
        /// </summary>
        readonly Collider[] _overlap = new Collider[32];
        /// <summary>
        /// Seeded by Window from the window's struck set. Strike checks it and adds to it, and
        /// afterwards it is merged back into _struck, so a target is struck once per window.
        /// </summary>
        readonly HashSet<GameObject> _hitThisWindow = new HashSet<GameObject>();
        /// <summary>
        /// The move frame seen on the last Swings call; a frame that goes backwards, or a different
        /// move, counts as a new swing.
        /// </summary>
        float _lastF = -1f;
        /// <summary>
        /// The move frame at which the swing trails turn off, or -1 when no trail is running.
        /// </summary>
        float _trailUntil = -1f;
        /// <summary>
        /// Incremented by Swings for each new swing; AfterTick compares it with _hitsSerial to
        /// reset the per-swing tables.
        /// </summary>
        int _actSerial;
        ErSim.ActionId _lastAct;             // what we were tracking, to know when a new swing begins
        /// <summary>
        /// Whether the last Swings call was during an air attack, used to detect an air attack
        /// landing into its ground move.
        /// </summary>
        bool _lastAir;
        /// <summary>
        /// The serial of the swing that set _trailUntil; when it no longer matches _actSerial, the
        /// trails stop.
        /// </summary>
        int _trailSerial;

        /// <summary>
        /// Set by Strike to the struck object's name, the damage multiplier and the total damage.
        /// </summary>
        public string LastHit = "";
        /// <summary>
        /// Set by Swings each time a window opens.
        /// </summary>
        public string SwingLog;

        // What each window has struck and with which blade, for the swing they belong to.
        readonly Dictionary<int, HashSet<GameObject>> _struck = new Dictionary<int, HashSet<GameObject>>();
        /// <summary>
        /// Window index mapped to the blade chosen the first time that window was tested, so the
        /// owner does not switch mid-window when the other blade comes nearer.
        /// </summary>
        readonly Dictionary<int, Blade> _owners = new Dictionary<int, Blade>();
        /// <summary>
        /// Starts at -1 so the very first AfterTick resets the tables.
        /// </summary>
        int _hitsSerial = -1;

        /// <summary>
        /// Overwritten by Window with the radius it last tested.
        /// </summary>
        public float Radius = 0.05f;
        bool _terrainEffectDone; // where the ground was struck: once per swing
        bool _impactDone;        // the weapon's own impact: once per swing
        Vector3? _slamAt;        // where this window first struck, for a slam

        // The ER sweep each window tested this frame, for the debug overlay.
        public readonly List<(Vector3 A, Vector3 B)> ErCapsules = new List<(Vector3, Vector3)>();
        /// <summary>
        /// Window indexes that set off a shockwave this swing, with -1 for a ground slam; any entry
        /// blocks further slams until the swing resets.
        /// </summary>
        readonly HashSet<int> _slammed = new HashSet<int>();
        bool _resumedSwing;                  // this swing carried on from the last: the struck table is theirs too
        /// <summary>
        /// Cleared at the start of each AfterTick and set again by any window tested that frame.
        /// </summary>
        public bool Live;

        /// <summary>The last slam's centre, radius and time, for the debug overlay.</summary>
        public (Vector3 Center, float Radius, float Time) AoeShown = (Vector3.zero, 0f, -10f);
        /// <summary>
        /// Private MeleeWeaponTrail fields that AddTrail copies from the iron sword's trail, so the
        /// borrowed trail looks the same.
        /// </summary>
        static readonly string[] TrailLooks = { "_emitTime", "_material", "_lifeTime", "_colors", "_sizes", "_minVertexDistance", "_maxVertexDistance", "_maxAngle", "subdivisions" };
        /// <summary>
        /// The blades whose trails were switched on, so StopTrails can switch them all off.
        /// </summary>
        readonly List<Blade> _trailed = new List<Blade>();
        /// <summary>
        /// Keys of the form window*64 + part index for swing sounds already played this swing;
        /// cleared when a new swing begins.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> _sounded = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// When set, Window logs how near the characters came for each window that struck nothing.
        /// </summary>
        public static bool Debug;

        /// <summary>Which hand the current swing uses.</summary>
        public static Swinging WhichHand(ErSim.Player p)
        {
            // A TwoHandLeft grip always reports Right; HandFor follows the same rule.
            if (p.Grip == ErSim.Grip.TwoHandLeft) return Swinging.Right;
            // An air attack strikes with both hands only when it is paired.
            if (p.AirAttackState is { } a) return a.Paired ? Swinging.Both : Swinging.Right;
            // Outside an action no window is open, so Right is only a default.
            if (p.State != ErSim.StateKind.Act) return Swinging.Right;
            return HandFor(p, p.Act.Id);
        }

        /// <summary>Which hand a given move strikes with.</summary>
        public static Swinging HandFor(ErSim.Player p, ErSim.ActionId id)
        {
            // Actions that are not attacks also default to Right.
            if (p.Grip == ErSim.Grip.TwoHandLeft || !id.IsAttack) return Swinging.Right;
            var k = id.Kind;
            // This relies on the enum order. Every kind from LeftLight1 to LeftLight6 strikes with
            // the left hand.
            if (k >= ErSim.AttackKind.LeftLight1 && k <= ErSim.AttackKind.LeftLight6) return Swinging.Left;
            // Likewise, every kind from PairedLight1 to PairedJumpLandShort strikes with both hands.
            if (k >= ErSim.AttackKind.PairedLight1 && k <= ErSim.AttackKind.PairedJumpLandShort) return Swinging.Both;
            // Every other attack kind, including all the heavies, is a right-hand strike.
            return Swinging.Right;
        }

        /// <summary>Both hands for a paired weapon or bare fists, otherwise the hand the move uses.</summary>
        static Swinging Hand(ErSim.Player p, Blade right) => right.Item != null && !Hands.IsPair(right.Item)
            ? WhichHand(p)
            : Swinging.Both;

        /// <summary>Plays a remote player's swing sounds and trails, without hitting anything.</summary>
        public void RemoteTrails(Player vp, ErSim.Player p, Blade right, Blade left)
        {
            // Blade choice matches AfterTick, but remote: true makes SwingSounds play only changed
            // parts, and nothing is hit.
            var swing = Hand(p, right);
            Swings(vp, p, swing == Swinging.Left ? left : right, swing == Swinging.Both ? left : null, remote: true);
        }

        /// <summary>Called every frame after simulation; captures the blade positions and the current hit window.</summary>
        public void AfterTick(Player vp, ErSim.Player p, Blade right, Blade left, List<string> log)
        {
            // Reset every frame; Window sets it again when a window is tested.
            Live = false;
            ErCapsules.Clear();

            var swing = Hand(p, right);
            // Swings must run first: it bumps _actSerial on a new swing, and the reset below
            // depends on that.
            Swings(vp, p, swing == Swinging.Left ? left : right, swing == Swinging.Both ? left : null);

            // A new swing restarts what each window has struck and the once-only effects.
            if (_actSerial != _hitsSerial)
            {
                // Catching up the serial makes the reset happen once per swing, not once per
                // frame.
                _hitsSerial = _actSerial;
                _struck.Clear();
                _owners.Clear();
                _terrainEffectDone = false;
                _impactDone = false;
                _slammed.Clear();
            }

            // Set by Swings when an air attack resumes after a jump landing. Everything struck so
            // far is copied into landing windows 15 and 16 that do not exist yet, so the landing
            // does not strike those targets again.
            if (_resumedSwing)
            {
                _resumedSwing = false;
                var seen = new HashSet<GameObject>();
                foreach (var s in _struck.Values) seen.UnionWith(s);
                foreach (var w in new[] { 15, 16 })
                    if (seen.Count > 0 && !_struck.ContainsKey(w)) _struck[w] = new HashSet<GameObject>(seen);
            }

            // An air attack strikes with its own blows, then with the move it lands into.
            if (p.AirAttackState is { } air)
            {
                // LaterBlow gives the first later blow's index, or a negative value when there is
                // none, and fills trigger with the hit list. Blows use window indexes 20 + h so
                // they stay apart from the landing's 15 and 16.
                int later = ErSim.Player.LaterBlow(air, out var trigger);
                for (int h = later >= 0 ? later : 0; later >= 0 && h < trigger.Hits.Length; h++)
                    if (p.AirBlowHit(h) is { } blow) Window(vp, p, blow, 20 + h, swing, right, left, log);

                // ActiveHitNow is non-null only while the landing's strike is active.
                if (p.ActiveHitNow() is { } landing)
                {
                    var landAtk = air.Moveset.Attack(ErSim.Player.LandingOf(air));
                    // Checks whether more than one bit is set: 0b0110 & 0b0101 = 0b0100, so
                    // several hits; 0b0100 & 0b0011 = 0, so one. The non-short-circuit | runs both
                    // windows even when the right blade's window strikes.
                    var landHits = landAtk != null ? ErSim.Player.SwingHits(landAtk) : 0u;
                    // A pair whose landing has several hits strikes with each blade in its own window.
                    bool struck = swing == Swinging.Both && right.Valid && left.Valid && (landHits & (landHits - 1)) != 0
                        ? Window(vp, p, landing, 15, Swinging.Right, right, left, log) | Window(vp, p, landing, 16, Swinging.Left, right, left, log)
                        : Window(vp, p, landing, 15, swing, right, left, log);
                    // Only a landing that struck something is marked, and only through this path.
                    if (struck) p.MarkHit();
                }
                // The air path ends here, so ground windows and GroundSlam are skipped during an
                // air attack.
                return;
            }

            if (p.State != ErSim.StateKind.Act || !p.Act.Id.IsAttack) return;

            // The position in Def().Hits is the window index used by _struck, _owners and IsThrow.
            var hits = p.Act.Id.Def().Hits;
            for (var h = 0; h < hits.Length; h++)
            {
                // Windows whose bit is set in Landed are skipped; the byte cast only covers bits 0
                // to 7.
                if ((p.Act.Landed & (byte)(1 << h)) != 0) continue;
                // WindowHit is null while window h is not open this frame.
                if (p.WindowHit(h) is not { } hit) continue;
                Window(vp, p, hit, h, swing, right, left, log);
            }

            // Runs after the windows, so a slam already set off by a struck target this swing
            // fills _slammed and blocks this one.
            GroundSlam(vp, p, hits, swing == Swinging.Left ? left : right, log);
        }

        /// <summary>A heavy swing of a slamming weapon that reaches the ground sets off its shockwave there, once per swing.</summary>
        void GroundSlam(Player vp, ErSim.Player p, ErSim.Hit[] hits, Blade blade, List<string> log)
        {
            // Item gives the bare fist for a null blade, but the checks below still refuse a null
            // or uncaptured blade.
            var weapon = Item(vp, blade);
            // Any slam already this swing, a weapon that does not slam, a light move or a throwing
            // move all rule the ground slam out.
            if (hits.Length == 0 || _slammed.Count > 0 || blade == null || !blade.Valid || !Slams(weapon) || !Heavy(p) || Throws(p)) return;
            var last = hits[hits.Length - 1];
            // Example: windows from frame 10 to 18 allow the slam from frame 10 up to 24.
            if (p.Act.F < hits[0].From || p.Act.F > last.To + 6f) return;      // the strike, plus its follow-through

            // Example: a blade radius of 0.12 gives 0.17; a zero radius is raised to 0.05, giving
            // 0.1.
            float reach = Mathf.Max(blade.Radius, 0.05f) + 0.05f;
            if (!Physics.CheckCapsule(blade.A, blade.B, reach, GroundMask, QueryTriggerInteraction.Ignore)) return;  // too high to reach the ground
            // Casts from 1 m above the tip down 1 + 2*reach metres to find the ground under it;
            // without a hit, the tip itself is the centre.
            var at = Physics.Raycast(blade.B + Vector3.up, Vector3.down, out var hitDown, 1f + 2f * reach, GroundMask)
                 ? hitDown.point
                 : blade.B;

            // -1 stands for a ground slam without taking a window index; it blocks both a later
            // GroundSlam and the slam in Window.
            _slammed.Add(-1);
            // Built from the last window's values, so the shockwave scales like the move's final
            // blow.
            var hit = new ErSim.ActiveHit { Attack = p.Act.Id.Moveset.Info.Attack, Mv = last.Mv, GuardDamage = last.GuardDamage, Stop = last.Stop, Radius = last.Radius };
            // Cleared so the shockwave is not limited by what this frame's windows already struck.
            _hitThisWindow.Clear();
            Slam(vp, p, weapon, hit, at, hit.Stop * 0.5f, log);
        }

        /// <summary>Whether the window with this index throws the weapon.</summary>
        static bool IsThrow(ErSim.Player p, int index)
        {
            // In an air attack, only window 0 and the landing windows 15 and 16 can throw, and
            // only when the air attack's def throws.
            if (p.AirAttackState is { } air) return (index == 0 || index == 15 || index == 16) && air.Def.Throw != ErSim.ThrowKind.None;
            var hits = p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack ? p.Act.Id.Def().Hits : null;
            // Indexes past the hit list, such as the 20+ air blow windows, never throw.
            return hits != null && index < hits.Length && hits[index].Throw != ErSim.ThrowKind.None;
        }

        /// <summary>Whether the current move throws the weapon at any of its windows.</summary>
        static bool Throws(ErSim.Player p)
        {
            // A throwing air attack makes the whole swing count as a throw, which GroundSlam and
            // Window's slam both refuse.
            if (p.AirAttackState is { } air) return air.Def.Throw != ErSim.ThrowKind.None;
            return p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack && p.Act.Id.Def().Hits.Any(h => h.Throw != ErSim.ThrowKind.None);
        }

        /// <summary>Which hands are empty because their weapon was just thrown.</summary>
        public static (bool Right, bool Left) ThrownHands(ErSim.Player p)
        {
            // Example: an air throw with From = 12 empties its hand from frame 12 up to, but not
            // including, frame 32.
            if (p.AirAttackState is { } air) { var back = air.Def.Throw != ErSim.ThrowKind.None && air.F >= air.Def.From && air.F < air.Def.From + ThrowReturnFrames; return (back && air.Def.Throw == ErSim.ThrowKind.Right, back && air.Def.Throw == ErSim.ThrowKind.Left); }
            if (p.State != ErSim.StateKind.Act || !p.Act.Id.IsAttack) return (false, false);
            bool right = false, left = false;
            // A move with several throwing windows can empty both hands at once, since each hand's
            // flag is OR-ed in.
            foreach (var h in p.Act.Id.Def().Hits)
                if (h.Throw != ErSim.ThrowKind.None && p.Act.F >= h.From && p.Act.F < h.From + ThrowReturnFrames)
                { right |= (h.Throw == ErSim.ThrowKind.Right); left |= (h.Throw == ErSim.ThrowKind.Left); }
            return (right, left);
        }

        /// <summary>Where a thrown weapon leaves the player's hand from, taken a step clear of their own collider at eye height.</summary>
        static Vector3 ThrowOrigin(Player vp, Vector3 toward)
        {
            // Eye height is taken as 1.3 m above the player's feet.
            var eye = vp.transform.position + Vector3.up * 1.3f;
            // Flattened to horizontal; when that leaves almost nothing, for a straight-up or
            // straight-down aim, the player's facing is used instead.
            toward.y = 0f;
            var aim = eye + (toward.sqrMagnitude > 1e-4f ? toward.normalized : vp.transform.forward) * 0.5f;
            // If the ground mask blocks the half-metre step, the throw starts at the eye, so the
            // projectile is not spawned inside the obstacle.
            return Physics.Linecast(eye, aim, GroundMask, QueryTriggerInteraction.Ignore) ? eye : aim;
        }

        /// <summary>
        /// Throws the weapon through its own projectile attack, or as a flint spear showing its own model when it has none,
        /// with the damage a melee blow would have rolled. A consumable throw takes the weapon from the inventory.
        /// </summary>
        bool Throw(Player vp, ErSim.Player p, ErSim.ActiveHit hit, ItemDrop.ItemData weapon, List<string> log)
        {
            // The secondary attack is used when it has a projectile; otherwise the primary attack
            // is used.
            Attack atk = weapon?.m_shared.m_secondaryAttack != null && weapon.m_shared.m_secondaryAttack.m_attackProjectile != null
                ? weapon.m_shared.m_secondaryAttack
                : weapon?.m_shared.m_attack;
            // A weapon whose chosen attack has no projectile is thrown as improvised, borrowing
            // the "SpearFlint" secondary attack.
            bool improvised = weapon != null && atk?.m_attackProjectile == null;
            if (improvised)
            {
                var spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
                atk = spear != null ? spear.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack : null;
            }
            // Returning false leaves the window without a throw, so Window goes on to test it as a
            // melee strike.
            if (atk?.m_attackProjectile == null) return false;

            // The name comes from the simulator's weapon table for the swing's moveset, and is
            // compared with literal names below.
            string name = ErSim.ErData.Weapons[SwingMoveset(p).Weapon].Name;
            Vector3 origin, toward;
            // With an aim point, the origin steps toward the point and the throw flies straight at
            // it; the launch angle is not applied.
            if (AimAt.HasValue)
            {
                origin = ThrowOrigin(vp, AimAt.Value - vp.transform.position);
                toward = (AimAt.Value - origin).normalized;
            }
            else
            {
                var aim = ((Humanoid)vp).GetAimDir(vp.transform.position);
                origin = ThrowOrigin(vp, aim);
                float angle = atk.m_launchAngle - (name == "Smithscript Axe" ? AxeLift : 0f);
                // Rotating about Cross(up, aim), the horizontal to the aim's right, a positive
                // angle tips the aim downward, so subtracting AxeLift tips it upward.
                toward = angle != 0f ? Quaternion.AngleAxis(angle, Vector3.Cross(Vector3.up, aim)) * aim : aim;
            }
            // Spawned already facing the flight direction.
            var shot = UnityEngine.Object.Instantiate(atk.m_attackProjectile, origin, Quaternion.LookRotation(toward));

            // An improvised throw shows the weapon itself in place of the spear, spinning where it is an axe or a hammer.
            if (improvised && weapon.m_dropPrefab != null)
            {
                // The ZDO keys let other clients show the same model and spin through
                // ShowThrownModel.
                var zdo = shot.GetComponent<ZNetView>()?.GetZDO();
                zdo?.Set(ThrownModel, weapon.m_dropPrefab.name);
                // Spin code 1 is used for "Smithscript Axe", 2 for "Smithscript Hammer" and 0 for
                // anything else.
                zdo?.Set(ThrownSpin, name == "Smithscript Axe" ? 1 : name == "Smithscript Hammer" ? 2 : 0);
                ShowThrownModel(shot.GetComponent<Projectile>());
            }

            // Example: a skill roll of 0.9, a MotionScale of 0.5, a DamageScale of 1 and a preset
            // bonus of 1.2 give 0.54.
            float motion = ((Character)vp).GetRandomSkillFactor(weapon.m_shared.m_skillType) * MotionScale(p, hit) * Settings.DamageScale.Value * PresetBonus(vp, weapon);
            // Mirrors the fields Strike fills. The status effect is attached only when its chance
            // is 1 or more, or when the random roll falls under it.
            var hitData = new HitData
            {
                m_toolTier = (short)weapon.m_shared.m_toolTier,
                m_pushForce = weapon.m_shared.m_attackForce * atk.m_forceMultiplier * motion * Knockback(p),
                m_backstabBonus = weapon.m_shared.m_backstabBonus,
                m_staggerMultiplier = atk.m_staggerMultiplier * GuardScale(p, hit) * Settings.PoiseScale.Value * PresetStaggerBonus(vp, weapon),
                m_skillLevel = ((Character)vp).GetSkillLevel(weapon.m_shared.m_skillType),
                m_itemLevel = (short)weapon.m_quality,
                m_itemWorldLevel = (byte)weapon.m_worldLevel,
                m_blockable = weapon.m_shared.m_blockable,
                m_dodgeable = weapon.m_shared.m_dodgeable,
                m_skill = weapon.m_shared.m_skillType,
                m_skillRaiseAmount = atk.m_raiseSkillAmount,
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = weapon.GetDamage(),
                m_statusEffectHash = weapon.m_shared.m_attackStatusEffect != null && (weapon.m_shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.Range(0f, 1f) < weapon.m_shared.m_attackStatusEffectChance)
                    ? weapon.m_shared.m_attackStatusEffect.NameHash() : 0,
            };
            hitData.SetAttacker(vp);
            // Damage is scaled after the attacker is set and before status effects modify the
            // attack, in the same order as Strike.
            hitData.m_damage.Modify(motion);
            ((Character)vp).GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref hitData);

            // Only a real projectile weapon, with the ThrowSpears setting on and an item-consuming
            // attack, that is not a harpoon gets used up.
            bool consume = Settings.ThrowSpears.Value && atk.m_consumeItem && !IsHarpoon(weapon) && !improvised;
            var proj = shot.GetComponent<Projectile>();

            // Aimed at a point, the throw is lifted to make up for the drop on the way there.
            var velocity = toward * atk.m_projectileVel;
            // Adds 0.5*gravity*t to the vertical speed, with flight time t capped at 2 s. Example:
            // 30 m at 30 m/s with gravity 10 gives t = 1 and +5 m/s.
            if (AimAt.HasValue && proj != null && atk.m_projectileVel > 0f)
                velocity.y += 0.5f * proj.m_gravity * Mathf.Min(Vector3.Distance(AimAt.Value, origin) / atk.m_projectileVel, 2f);
            // The ray radius is only ever widened to the model's reach, never narrowed.
            if (improvised && proj != null)
                proj.m_rayRadius = Mathf.Max(proj.m_rayRadius, ThrownReach(weapon));

            // Passing the weapon only when it is consumed makes the projectile carry the item
            // itself.
            shot.GetComponent<IProjectile>()?.Setup(vp, velocity, atk.m_attackHitNoise, hitData, consume ? weapon : null, null);

            // A slamming weapon sets off its shockwave where it lands.
            if (Slams(weapon) && proj != null)
            {
                // The scales are taken now, because by impact the player may be in another move.
                var thrown = new Thrown { Motion = MotionScale(p, hit), Guard = GuardScale(p, hit) };
                // Drops entries whose projectile was destroyed, since Unity's == treats destroyed
                // objects as null.
                foreach (var gone in PendingSlams.Keys.Where(k => k == null).ToList())
                    PendingSlams.Remove(gone);
                PendingSlams[proj] = (collider, at) =>
                {
                    // _slamAt is saved and restored around the slam, so a window in progress keeps
                    // its first strike point.
                    var slamAt = _slamAt;
                    _hitThisWindow.Clear();
                    var struck = collider != null ? Projectile.FindHitObject(collider) : null;
                    // Pre-adding the object the projectile struck keeps the shockwave from
                    // damaging it a second time.
                    if (struck != null) _hitThisWindow.Add(struck);   // the projectile has hit it already
                    var slamLog = new List<string>();
                    Slam(vp, p, weapon, hit, at, hit.Stop * 0.5f, slamLog, thrown);
                    _slamAt = slamAt;
                    // The slam gets its own log, sent to the trace, because it fires on impact,
                    // after this throw's log has been handled.
                    slamLog.ForEach(Plugin.Trace);
                };
            }

            var rot = Quaternion.LookRotation(toward);
            // The effects play at the throw's origin, facing the flight.
            atk.m_triggerEffect.Create(origin, rot, null, 1f, -1, vp.GetZDOID());
            atk.m_trailStartEffect.Create(origin, rot, null, 1f, -1, vp.GetZDOID());
            atk.m_startEffect.Create(origin, rot, null, 1f, -1, vp.GetZDOID());

            if (consume)
            {
                // Synced before the item is removed or its stack decreased.
                Controller.Local?.SyncInstantly();
                // A stackable item with more than one in the stack loses one; otherwise the item
                // is unequipped and removed from the inventory.
                if (weapon.m_shared.m_maxStackSize > 1 && weapon.m_stack > 1) weapon.m_stack--;
                else { ((Humanoid)vp).UnequipItem(weapon, false); ((Humanoid)vp).GetInventory().RemoveItem(weapon); }
            }
            log.Add($"throw: {atk.m_attackProjectile.name} at {atk.m_projectileVel:0} m/s, radius {proj?.m_rayRadius:0.00} m, x{motion:0.00} ({hitData.GetTotalDamage():0}){(consume ? ", spear thrown away" : "")}");
            // The damage logged is the value set when thrown; actual damage happens on impact.
            CombatLog.Dealt($"{p.Act.Id} → thrown {weapon.m_shared.m_name} (x{motion:0.00}, on impact)", hitData.GetTotalDamage());
            return true;
        }

        /// <summary>Called when a thrown projectile hits something: sets off the slam waiting on it.</summary>
        public static void ThrownImpact(Projectile projectile, Collider collider, Vector3 point)
        {
            if (projectile != null && PendingSlams.TryGetValue(projectile, out var slam))
            {
                // Removed before it is invoked, so each projectile's slam fires at most once.
                PendingSlams.Remove(projectile);
                slam(collider, point);
            }
        }

        /// <summary>The blade that strikes a window: the hand's own, or for both hands whichever is nearer the sweep.</summary>
        public static Blade OwnerOf(ErSim.ActiveHit hit, Swinging hand, Blade right, Blade left)
        {
            if (hand != Swinging.Both) return hand == Swinging.Left ? left : right;
            // Sweep step 4 is the one whose midpoint picks the owner; Window draws the same step
            // in ErCapsules.
            const int sweep = 4;
            var at = (Space.ToUnity(hit.SweepA[sweep]) + Space.ToUnity(hit.SweepB[sweep])) * 0.5f;
            // Nearer compares the sweep midpoint with each valid blade's midpoint.
            return Nearer(right, left, at);
        }

        /// <summary>Tests one strike window against the world: each target is struck at most once per window.</summary>
        bool Window(Player vp, ErSim.Player p, ErSim.ActiveHit hit, int index, Swinging hand, Blade right, Blade left, List<string> log)
        {
            // The blade that owns this window: remembered from its first strike.
            if (!_owners.TryGetValue(index, out var blade)) _owners[index] = blade = OwnerOf(hit, hand, right, left);
            // A window's first test creates its struck set, so the throw attempt below happens
            // once per window per swing.
            if (!_struck.TryGetValue(index, out var struck))
            {
                _struck[index] = struck = new HashSet<GameObject>();
                if (IsThrow(p, index) && Throw(vp, p, hit, Item(vp, blade), log))
                {
                    // The player's own object marks the window as thrown; Strike never strikes the
                    // player, so it cannot clash with real targets.
                    struck.Add(vp.gameObject);
                    // Air attacks are marked as hitting as soon as they throw; ground moves are
                    // not.
                    if (p.AirAttackState != null) p.MarkHit();
                }
            }
            // Every later frame of a thrown window returns here without testing anything.
            if (struck.Contains(vp.gameObject)) return false;   // thrown: the projectile does the hitting

            _hitThisWindow.Clear();
            // Seeded so that targets struck in earlier frames of this window are skipped.
            _hitThisWindow.UnionWith(struck);
            var struckIt = false;
            // Half the hit's stop time is used both for the player's hit stop and for the struck
            // enemy's freeze.
            var stop = hit.Stop * 0.5f;

            // Example: a hit radius of 0.03 with a blade radius of 0.08 tests at 0.08; with
            // neither, the floor is 0.05.
            var radius = Mathf.Max(hit.Radius, 0.05f, blade?.Radius ?? 0f);
            Live = true;
            Radius = radius;
            // Step 4 is the step Nearer uses to pick the owner.
            ErCapsules.Add((Space.ToUnity(hit.SweepA[4]), Space.ToUnity(hit.SweepB[4])));

            // The ER sweep's capsules.
            for (var s = 0; s < ErSim.Player.SWEEP_STEPS; s++)
            {
                var a = Space.ToUnity(hit.SweepA[s]);
                var b = Space.ToUnity(hit.SweepB[s]);
                // The capsule's midpoint is where Strike looks for the closest point on each
                // collider.
                var mid = (a + b) * 0.5f;
                int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                for (var i = 0; i < n; i++)
                    struckIt |= Strike(vp, p, Item(vp, blade), hit, _overlap[i], mid, stop, log);
            }

            // The captured blades, from their last position to this one.
            foreach (var other in hand == Swinging.Both && Item(vp, right) == Item(vp, left) ? new[] { right, left } : new[] { blade })
            {
                // Both blades are swept only when both hands hold the same item, such as a pair or
                // bare fists; otherwise only the window's owner is swept.
                if (other == null || !other.Valid) continue;
                var orad = Mathf.Max(hit.Radius, 0.05f, other.Radius);
                for (var f = 0; f < 5; f++)
                {
                    // Samples at t = 0, 0.25, 0.5, 0.75 and 1; without a previous pose, all five
                    // test the current one.
                    var t = other.PrevValid ? f / 4f : 1f;
                    var oa = Vector3.Lerp(other.PrevA, other.A, t);
                    var ob = Vector3.Lerp(other.PrevB, other.B, t);
                    int m = Physics.OverlapCapsuleNonAlloc(oa, ob, orad, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                    for (var i = 0; i < m; i++)
                        struckIt |= Strike(vp, p, Item(vp, other), hit, _overlap[i], (oa + ob) * 0.5f, stop, log);
                }
            }

            // A heavy swing of a slamming weapon lands its shockwave where it first struck.
            var weapon = Item(vp, blade);
            // _slammed.Add comes last, so the index is recorded only when every other condition
            // holds; Count == 0 allows one slam per swing.
            if (_slamAt.HasValue && _slammed.Count == 0 && Slams(weapon) && Heavy(p) && !Throws(p) && _slammed.Add(index))
                struckIt |= Slam(vp, p, weapon, hit, _slamAt.Value, stop, log);
            // Cleared so the next window starts with no strike point.
            _slamAt = null;

            struck.UnionWith(_hitThisWindow);   // keep what this window struck
            // Hit stop applies to the player only when something was struck and the HitStop
            // setting is on.
            if (struckIt && Settings.HitStop.Value) p.HitStop = stop;
            // With Debug on, a miss logs how far the nearby characters were.
            if (Debug && !struckIt) log.Add($"window {index} f={p.Act.F:0.0}: {Nearest(vp, hit, right, left)}");
            return struckIt;
        }

        /// <summary>How close each nearby character came to the ER sweep and to the captured blades, for the log, in Unity metres.</summary>
        static string Nearest(Player vp, ErSim.ActiveHit hit, Blade right, Blade left)
        {
            var parts = new List<string>();
            foreach (var c in Character.GetAllCharacters())
            {
                // Only characters within 4 m of the player, other than the player, are listed.
                if (c == (Character)vp || Vector3.Distance(c.transform.position, vp.transform.position) > 4f) continue;
                var center = c.GetCenterPoint();
                float er = float.MaxValue, blades = float.MaxValue;
                // er is the smallest distance to any sweep step's segment; blades is the smallest
                // distance to either valid blade.
                for (int s = 0; s < ErSim.Player.SWEEP_STEPS; s++) er = Mathf.Min(er, SegmentDistance(Space.ToUnity(hit.SweepA[s]), Space.ToUnity(hit.SweepB[s]), center));
                foreach (var b in new[] { right, left })
                    if (b != null && b.Valid) blades = Mathf.Min(blades, SegmentDistance(b.A, b.B, center));
                parts.Add($"{c.name} center: ER capsule {er:0.00} m, hands/items {blades:0.00} m");
            }
            return parts.Count > 0 ? string.Join("; ", parts) : "nobody near";
        }

        // Distance from point p to the segment a-b.
        static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p)
            => Vector3.Distance(a + (b - a) * ((b - a).sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, b - a) / (b - a).sqrMagnitude) : 0f), p);

        /// <summary>The blade a given strike point belongs to: whichever of the two is nearer its centre.</summary>
        public static Blade Nearer(Blade right, Blade left, Vector3 point)
        {
            // An invalid side is never chosen; when both are invalid, right is returned as is.
            if (left == null || !left.Valid) return right;
            if (right == null || !right.Valid) return left;
            // A tie goes to the right blade.
            return Vector3.Distance(point, (left.A + left.B) * 0.5f) < Vector3.Distance(point, (right.A + right.B) * 0.5f) ? left : right;
        }

        /// <summary>The weapon a blade holds, or the bare fist.</summary>
        static ItemDrop.ItemData Item(Player vp, Blade b)
            => (b?.Item ?? (vp.m_unarmedWeapon != null ? vp.m_unarmedWeapon.m_itemData : null));

        /// <summary>
        /// Strikes the object behind one collider, at most once per window. It returns false for
        /// the player, an already struck or excluded target, a dodging character or anything
        /// without IDestructible; otherwise it builds HitData, calls Damage and returns true.
        /// </summary>
        bool Strike(Player vp, ErSim.Player p, ItemDrop.ItemData weapon, ErSim.ActiveHit hit, Collider collider, Vector3 bladeMid, float stop, List<string> log, Thrown thrown = null)
        {
            // FindHitObject maps the collider to the object that takes the hit, so several
            // colliders of one character count as one target.
            var go = Projectile.FindHitObject(collider);
            if (weapon == null || go == null || go == vp.gameObject || _hitThisWindow.Contains(go)) return false;

            var enemy = go.GetComponent<Character>();
            // A weapon marked tamed-only strikes only tamed characters, and nothing that is not a
            // character.
            if (weapon.m_shared.m_tamedOnly && !(enemy != null && enemy.IsTamed())) return false;
            // Characters are struck when they are enemies or can be aggravated, or with a
            // tamed-only weapon; players are also struck when both have PvP on.
            if (enemy != null && !(BaseAI.IsEnemy(vp, enemy) || enemy.GetBaseAI()?.IsAggravatable() == true || weapon.m_shared.m_tamedOnly)
                && !(enemy.IsPlayer() && vp.IsPVPEnabled() && enemy.IsPVPEnabled()))
                return false;
            // Dodge invincibility applies only against dodgeable weapons.
            if (enemy != null && weapon.m_shared.m_dodgeable && enemy.IsDodgeInvincible()) return false;

            // ClosestPoint only works on convex colliders; elsewhere a character is struck at its centre.
            var point = collider is BoxCollider or SphereCollider or CapsuleCollider or MeshCollider { convex: true }
                ? collider.ClosestPoint(bladeMid)
                : bladeMid;
            // ClosestPoint returns the query point itself when that point is inside the collider,
            // so equality also covers a blade inside a character; characters are then struck at
            // their bounds' centre.
            if (point == bladeMid && enemy != null) point = collider.bounds.center;
            // Set before the damageable check, so striking terrain can also place a slam.
            _slamAt ??= point;   // the window's first strike is where a slam lands
            // A light swing of a slamming weapon plays its impact sounds once per swing; heavy
            // swings get the full shockwave from Slam instead.
            if (thrown == null && Slams(weapon) && !Heavy(p) && !_impactDone)
            {
                _impactDone = true;
                foreach (var fx in new[] { weapon.m_shared.m_triggerEffect, weapon.m_shared.m_attack?.m_triggerEffect })
                    Impact(fx)?.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
            }
            var attack = weapon.m_shared.m_attack;

            var hittable = go.GetComponent<IDestructible>();
            if (hittable == null)
            {
                // Terrain is recognised by its Heightmap; its hit effects play once per swing, and
                // terrain is never damaged.
                if (!_terrainEffectDone && go.GetComponent<Heightmap>() != null)
                {
                    _terrainEffectDone = true;
                    weapon.m_shared.m_hitTerrainEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
                    attack?.m_hitTerrainEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
                }
                return false;
            }

            // Added before Damage, so the same object is not struck again in this window through
            // another collider.
            _hitThisWindow.Add(go);
            weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());
            attack?.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, vp.GetZDOID());

            var skill = weapon.m_shared.m_skillType;
            // A thrown slam uses its saved Motion in place of the current move's scale.
            var motion = ((Character)vp).GetRandomSkillFactor(skill) * (thrown?.Motion ?? MotionScale(p, hit)) * Settings.DamageScale.Value * PresetBonus(vp, weapon);
            var hitData = new HitData { m_toolTier = (short)weapon.m_shared.m_toolTier, m_skillLevel = ((Character)vp).GetSkillLevel(skill), m_itemLevel = (short)weapon.m_quality, m_itemWorldLevel = (byte)weapon.m_worldLevel };
            // Knockback comes from the weapon's attack force, the motion, the attack's force
            // multiplier and the heavy or light knockback setting.
            hitData.m_pushForce = weapon.m_shared.m_attackForce * motion * (attack?.m_forceMultiplier ?? 1f) * Knockback(p);
            hitData.m_backstabBonus = weapon.m_shared.m_backstabBonus;
            // Example: a stagger multiplier of 1, a GuardScale of 1.5, a PoiseScale of 1 and a
            // preset of 1 give 1.5.
            hitData.m_staggerMultiplier = (attack?.m_staggerMultiplier ?? 1f) * (thrown?.Guard ?? GuardScale(p, hit)) * Settings.PoiseScale.Value * PresetStaggerBonus(vp, weapon);
            hitData.m_dodgeable = weapon.m_shared.m_dodgeable;
            hitData.m_blockable = weapon.m_shared.m_blockable;
            hitData.m_skill = skill;
            hitData.m_skillRaiseAmount = attack?.m_raiseSkillAmount ?? 1f;
            hitData.m_damage = weapon.GetDamage();
            hitData.m_point = point;
            // The direction from the player to the point.
            hitData.m_dir = (point - vp.transform.position).normalized;
            hitData.m_hitCollider = collider;
            hitData.m_hitType = HitData.HitType.PlayerHit;
            hitData.SetAttacker(vp);
            // The damage is scaled only after all the fields and the attacker are set.
            hitData.m_damage.Modify(motion);

            // Air attacks count as heavy by their own flag; ground moves by Controller.HeavyMove
            // on the kind.
            bool heavy = p.AirAttackState is { } air
                ? air.Heavy
                : p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack && Controller.HeavyMove(p.Act.Id.Kind);
            // Begin and End are paired through finally, so EndHit runs even when ModifyAttack or
            // Damage throws.
            var pov = IxleVik.PovCompat.BeginHit(vp, weapon, heavy);
            try
            {
                ((Character)vp).GetSEMan().ModifyAttack(skill, ref hitData);
                hittable.Damage(hitData);
            }
            finally
            {
                IxleVik.PovCompat.EndHit(pov);
            }

            // Durability drains only on objects actually damaged. Below, skill rises by 1.5 times
            // when a character was struck, and noise falls back to 30 when the weapon has no
            // attack.
            if (weapon.m_shared.m_useDurability)
                weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
            ((Character)vp).RaiseSkill(skill, (attack?.m_raiseSkillAmount ?? 1f) * (enemy != null ? 1.5f : 1f));
            ((Character)vp).AddNoise(attack?.m_attackHitNoise ?? 30f);
            // Only characters freeze, for half the hit's stop time.
            if (enemy != null && Settings.HitStop.Value) enemy.FreezeFrame(stop);

            LastHit = $"{go.name} x{motion:0.00} ({hitData.GetTotalDamage():0})";
            // Air attacks are logged as "air attack"; "(Clone)" is stripped from the target's
            // name.
            CombatLog.Dealt($"{(p.State == ErSim.StateKind.Act ? p.Act.Id.ToString() : "air attack")} → {go.name.Replace("(Clone)", "")} ({weapon.m_shared.m_name}, x{motion:0.00})", hitData.GetTotalDamage());
            log.Add("Hit " + LastHit);
            return true;
        }

        /// <summary>How far a thrown weapon reaches around its flight: a share of its model's largest extent.</summary>
        static float ThrownReach(ItemDrop.ItemData weapon)
        {
            // Without a drop prefab there is no model, so the reach stays 0 and the ray radius is
            // left as it is.
            var prefab = weapon.m_dropPrefab;
            if (prefab == null) return 0f;
            if (!ThrownReaches.TryGetValue(prefab.name, out var reach))
            {
                float size = 0f;
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    // The mesh's local bounds are scaled by the transform's world scale, so a
                    // prefab scaled by 2 reports twice the size.
                    var extent = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
                    size = Mathf.Max(size, extent.x, extent.y, extent.z);
                }
                // Cached by name, so the meshes are measured once per prefab name.
                ThrownReaches[prefab.name] = reach = size * ThrownReachShare;
            }
            return reach;
        }

        /// <summary>Shows the thrown weapon's own model on its projectile, pointing along the flight, and spins it where asked.</summary>
        public static void ShowThrownModel(Projectile projectile)
        {
            // Called more than once per projectile: the first successful call builds the model,
            // and later calls only turn it.
            var view = projectile != null ? projectile.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;

            var shown = projectile.transform.Find(ModelName);
            if (shown != null)
            {
                int spin = view.GetZDO().GetInt(ThrownSpin, 0);
                // The spin angle comes from Time.time, so every client turns the model in step
                // with its own clock.
                if (spin != 0)
                    shown.localRotation = Quaternion.AngleAxis(Time.time * (spin == 1 ? 900f : -720f), spin == 1 ? Vector3.right : Vector3.up);
                return;
            }

            // An empty name leaves the projectile's own look untouched.
            var itemName = view.GetZDO().GetString(ThrownModel, "");
            var item = itemName.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            var attach = item != null ? ItemStand.GetAttachPrefab(item) : null;
            if (attach == null) return;

            // Only the projectile's own renderers are hidden; the model added afterwards stays
            // visible.
            foreach (var renderer in projectile.GetComponentsInChildren<MeshRenderer>()) renderer.enabled = false;
            var holder = new GameObject(ModelName).transform;
            holder.SetParent(projectile.transform, false);
            var model = UnityEngine.Object.Instantiate(ItemStand.GetAttachGameObject(attach), holder, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // Destroying the model's colliders keeps it from taking part in the projectile's
            // collisions.
            foreach (var c in model.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);

            // The largest mesh's longest axis points forward, its heavier end leading.
            var mesh = model.GetComponentsInChildren<MeshFilter>()
                .Where(m => m.sharedMesh != null)
                .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude)
                .FirstOrDefault();
            // A model without meshes stays unrotated and centred at the origin.
            if (mesh == null) return;
            var bounds = mesh.sharedMesh.bounds;
            var size = bounds.size;
            // The longest side of the mesh bounds becomes the axis; ties favour x, then y.
            var axis = size.x >= size.y && size.x >= size.z ? new Vector3(size.x, 0f, 0f)
                : size.y >= size.z ? new Vector3(0f, size.y, 0f)
                : new Vector3(0f, 0f, size.z);
            var end1 = model.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center + axis * 0.5f));
            var end2 = model.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center - axis * 0.5f));
            // The end farther from the model's origin is taken as the heavier end, and along
            // points from the other end toward it.
            var along = end1.sqrMagnitude >= end2.sqrMagnitude ? end1 - end2 : end2 - end1;
            // Rotating along onto forward makes that end lead the flight.
            model.transform.localRotation = Quaternion.FromToRotation(along, Vector3.forward);

            // A spinning axe turns about its second-longest axis, its head outward.
            if (view.GetZDO().GetInt(ThrownSpin, 0) == 1)
            {
                // across is the longer of the two remaining bounds axes, with ties going to the
                // earlier axis.
                var across = axis.x != 0f ? (size.y >= size.z ? new Vector3(0f, size.y, 0f) : new Vector3(0f, 0f, size.z))
                    : axis.y != 0f ? (size.x >= size.z ? new Vector3(size.x, 0f, 0f) : new Vector3(0f, 0f, size.z))
                    : (size.x >= size.y ? new Vector3(size.x, 0f, 0f) : new Vector3(0f, size.y, 0f));
                var up = Vector3.ProjectOnPlane(
                    model.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center + across * 0.5f))
                    - model.transform.InverseTransformPoint(mesh.transform.TransformPoint(bounds.center - across * 0.5f)), along);
                // The flip makes up point toward the mesh's middle, as seen from the model's
                // origin.
                if (Vector3.Dot(up, (end1 + end2) * 0.5f) < 0f) up = -up;
                // A zero across direction would make LookRotation meaningless, so the first
                // rotation is kept.
                if (up.sqrMagnitude > 1e-6f)
                    model.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(along, -up));
            }
            // A spinning weapon turns about its own centre.
            if (view.GetZDO().GetInt(ThrownSpin, 0) != 0)
                model.transform.localPosition = -(model.transform.localRotation * ((end1 + end2) * 0.5f));
        }

        /// <summary>
        /// A harpoon is recognised by its status effect type, not by its name.
        /// </summary>
        static bool IsHarpoon(ItemDrop.ItemData weapon) => weapon?.m_shared.m_attackStatusEffect is SE_Harpooned;

        /// <summary>Whether the weapon's attack is an area slam.</summary>
        public static bool Slams(ItemDrop.ItemData weapon)
            => weapon != null && weapon.m_shared.m_attack?.m_attackType == Attack.AttackType.Area;

        /// <summary>
        /// Heavies, run lights and the light or paired jump landings use the heavy knockback
        /// setting; everything else uses the plain one.
        /// </summary>
        static float Knockback(ErSim.Player p)
        {
            // An air attack is judged by the move it lands into; outside an attack, the fallback
            // is Light1.
            var kind = p.AirAttackState.HasValue ? ErSim.Player.LandingOf(p.AirAttackState.Value)
                : p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack ? p.Act.Id.Kind
                : ErSim.AttackKind.Light1;
            return (Heavy(p) || kind == ErSim.AttackKind.RunLight || kind == ErSim.AttackKind.PairedRun
                    || kind == ErSim.AttackKind.JumpLightLand || kind == ErSim.AttackKind.JumpLightLandShort
                    || kind == ErSim.AttackKind.PairedJumpLand || kind == ErSim.AttackKind.PairedJumpLandShort
                ? Settings.WeaponKnockbackHeavyScale
                : Settings.WeaponKnockbackScale).Value;
        }

        /// <summary>
        /// Same kind choice as Knockback, so the air attack's landing decides.
        /// </summary>
        static bool Heavy(ErSim.Player p)
        {
            var kind = p.AirAttackState.HasValue ? ErSim.Player.LandingOf(p.AirAttackState.Value)
                : p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack ? p.Act.Id.Kind
                : ErSim.AttackKind.Light1;
            // The charged heavies, run heavy, heavy jump landings and guard counter all count as
            // heavy.
            return kind == ErSim.AttackKind.Heavy1 || kind == ErSim.AttackKind.Heavy1Charge
                || kind == ErSim.AttackKind.Heavy2 || kind == ErSim.AttackKind.Heavy2Charge
                || kind == ErSim.AttackKind.RunHeavy || kind == ErSim.AttackKind.JumpHeavyLand
                || kind == ErSim.AttackKind.JumpHeavyLandShort || kind == ErSim.AttackKind.GuardCounter;
        }

        /// <summary>The weapon's shockwave at a point: its effects, and a strike on everything within its attack's ray width.</summary>
        bool Slam(Player vp, ErSim.Player p, ItemDrop.ItemData weapon, ErSim.ActiveHit hit, Vector3 at, float stop, List<string> log, Thrown thrown = null)
        {
            var attack = weapon.m_shared.m_attack;
            // Shockwave keeps only the effects that are not swing sounds, since those played
            // earlier at the swing.
            foreach (var fx in new[] { weapon.m_shared.m_triggerEffect, attack.m_triggerEffect })
                Shockwave(fx)?.Create(at, vp.transform.rotation, null, 1f, -1, vp.GetZDOID());

            // Example: a ray width of 2 plus 0.5 of extra reach against characters gives a 2.5 m
            // sphere.
            float radius = attack.m_attackRayWidth + attack.m_attackRayWidthCharExtra;
            bool struck = false;
            // When handled comes back true, the sphere test is skipped and nothing is struck here;
            // SlamEnd still runs through finally.
            var pov = IxleVik.PovCompat.SlamBegin(vp, weapon, out var handled);
            try
            {
                if (!handled)
                {
                    int n = Physics.OverlapSphereNonAlloc(at, radius, _overlap, AttackMask, QueryTriggerInteraction.Ignore);
                    for (var i = 0; i < n; i++)
                        struck |= Strike(vp, p, weapon, hit, _overlap[i], at, stop, log, thrown);
                }
            }
            finally
            {
                IxleVik.PovCompat.SlamEnd(vp, pov);
            }
            log.Add($"slam: {weapon.m_shared.m_name} at {at:F1}, radius {radius:0.0} m, {(struck ? "hit" : "nothing")} around");
            // Drawn by the debug overlay at this centre and radius, from this time on.
            AoeShown = (at, radius, Time.time);
            return struck;
        }

        /// <summary>
        /// A case-insensitive substring test for "swing" in the prefab name.
        /// </summary>
        static bool IsSwing(EffectList.EffectData e) => e.m_prefab.name.IndexOf("swing", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Only effects from the weapon's own trigger lists count, and never a swing sound.
        /// </summary>
        static bool IsShockwave(EffectList list, ItemDrop.ItemData weapon, EffectList.EffectData e)
            => (list == weapon.m_shared.m_triggerEffect || list == weapon.m_shared.m_attack?.m_triggerEffect) && !IsSwing(e);

        /// <summary>A trigger's effects without its swing sounds.</summary>
        static EffectList Shockwave(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return null;
            // Returns a fresh list, so the weapon's own effect list is left unchanged.
            return new EffectList { m_effectPrefabs = list.m_effectPrefabs.Where(e => e != null && e.m_prefab != null && !IsSwing(e)).ToArray() };
        }

        /// <summary>A trigger's impact sounds only.</summary>
        static EffectList Impact(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return null;
            // Only prefabs whose names start with "sfx_" are kept, so visual effects are left out
            // of the impact.
            return new EffectList { m_effectPrefabs = list.m_effectPrefabs.Where(e => e != null && e.m_prefab != null && !IsSwing(e) && e.m_prefab.name.StartsWith("sfx_")).ToArray() };
        }

        /// <summary>
        /// Without a player or a controller, both preset bonuses are 1.
        /// </summary>
        static float PresetBonus(Player vp, ItemDrop.ItemData weapon)
        {
            var ctl = vp != null ? Controller.For(vp) : null;
            return ctl != null ? ctl.PresetDamage(weapon) : 1f;
        }

        static float PresetStaggerBonus(Player vp, ItemDrop.ItemData weapon)
        {
            var ctl = vp != null ? Controller.For(vp) : null;
            return ctl != null ? ctl.PresetStagger(weapon) : 1f;
        }

        /// <summary>A hit's damage as a share of the whole first light attack's, raised by a charge.</summary>
        public static float MotionScale(ErSim.Player p, ErSim.ActiveHit hit)
        {
            // Example: Light1 hits with motion values 100 and 50 make a total of 150, so a hit
            // with 120 scales by 0.8.
            var light = SwingMoveset(p).Attack(ErSim.AttackKind.Light1);
            float total = light != null ? light.Hits.Sum(h => h.Mv) : 0f;
            // A moveset without a Light1, or with zero total, scales by 1.
            float scale = total > 0f ? hit.Mv / total : 1f;
            // Example: a charge fraction of 0.5 with a maximum bonus of 0.6 raises the scale by
            // 1.3 times; no charge bonus applies in combat-only mode.
            if (!IxleVik.CombatOnly.Active && p.State == ErSim.StateKind.Act
                && (ErSim.Player.IsChargeKind(p.Act.Id) || ErSim.Player.IsHeavyRelease(p.Act.Id)))
                scale *= 1f + p.ChargeFraction() * IxleVik.CombatConfig2.ChargeMaxBonus.Value;
            return scale;
        }

        /// <summary>A hit's guard damage against the first light hit's.</summary>
        static float GuardScale(ErSim.Player p, ErSim.ActiveHit hit)
        {
            var first = SwingMoveset(p).Attack(ErSim.AttackKind.Light1)?.FirstHit;
            // A missing first hit, or a first hit without positive guard damage, gives 1 and
            // avoids dividing by zero.
            if (first == null || !(first.GuardDamage > 0f)) return 1f;
            return hit.GuardDamage / first.GuardDamage;
        }

        /// <summary>The moveset of the swing under way, or the player's own.</summary>
        public static ErSim.Moveset SwingMoveset(ErSim.Player p)
        {
            if (p.AirAttackState is { } air) return air.Moveset;
            if (p.State == ErSim.StateKind.Act && p.Act.Id.IsAttack)
            {
                var moveset = p.Act.Id.Moveset;
                // A move whose moveset has no Light1 is measured against a new moveset for the
                // same weapon, built with false.
                return moveset.Has(ErSim.AttackKind.Light1) ? moveset : new ErSim.Moveset(moveset.Weapon, false);
            }
            // Outside a swing, the player's current moveset.
            return p.Moveset();
        }

        /// <summary>Tracks when a new swing begins, and plays each window's swing sounds and trail as it comes up.</summary>
        public void Swings(Player vp, ErSim.Player p, Blade swing, Blade second = null, bool remote = false)
        {
            bool air = p.AirAttackState.HasValue;
            bool acting = p.State == ErSim.StateKind.Act;
            // Outside an action, act is the default ID, which counts as a different move from any
            // attack.
            var act = acting ? p.Act.Id : default;
            // Air attacks use their own frame counter, and -1 means no swing.
            float f = air ? p.AirAttackState.Value.F : acting ? p.Act.F : -1f;
            // The same swing means the same air or action, with a frame that has not gone
            // backwards.
            bool same = air == _lastAir && (air || acting && act == _lastAct) && f >= _lastF;
            // An air attack that lands into its ground move carries the swing on.
            bool landed = _lastAir && !air && acting && act.IsAttack && ErSim.Player.IsJumpLanding(act.Kind) && !p.Act.NewStrike;
            bool resumed = air && p.AirAttackState.Value.Resumed && !_lastAir && _lastAct.IsAttack && ErSim.Player.IsJumpLanding(_lastAct.Kind);
            // A resumed air attack keeps the serial, so AfterTick keeps the struck tables and
            // merges them into the landing windows.
            if (resumed)
            {
                _resumedSwing = true;
            }
            else if (!same)
            {
                // Read before the increment: were trails running for the swing that just ended?
                bool trailing = _trailUntil >= 0f && _trailSerial == _actSerial;
                _actSerial++;
                // A landing that goes on from the air frame, allowing half a frame of slack, keeps
                // _lastF, so windows already opened are not reopened, and keeps running trails on
                // the new serial.
                if (landed && f >= _lastF - 0.5f)
                {
                    if (trailing) _trailSerial = _actSerial;
                }
                else
                {
                    _lastF = -1f;
                    // A landing that starts over clears its sounds here; the clear further down
                    // skips landings.
                    if (landed) _sounded.Clear();
                }
            }
            // The previous frame is kept, so the window-opening test below can see a From frame
            // being crossed.
            float lastF = _lastF;
            _lastAct = act;
            _lastAir = air;
            _lastF = f;

            float[] from = null, to = null;
            if (air)
            {
                var def = p.AirAttackState.Value.Def;
                int later = ErSim.Player.LaterBlow(p.AirAttackState.Value, out var landing);
                // Without a later blow there is only window 0, the air attack's own.
                int count = later >= 0 ? landing.Hits.Length : 1;
                from = new float[count];
                to = new float[count];
                for (int w = 0; w < count; w++)
                {
                    bool blow = later >= 0 && w >= later && w > 0;
                    // Window 0 uses the air def's frames and later blows use the landing's; other
                    // windows get MaxValue, so they never open and their sounds wait forever.
                    from[w] = w == 0 ? def.From : blow ? landing.Hits[w].From : float.MaxValue;
                    to[w] = w == 0 ? def.To : blow ? landing.Hits[w].To : float.MaxValue;
                }
            }
            else if (acting && act.IsAttack)
            {
                var hits = act.Def().Hits;
                from = new float[hits.Length];
                to = new float[hits.Length];
                for (int w = 0; w < hits.Length; w++)
                {
                    from[w] = hits[w].From;
                    to[w] = hits[w].To;
                }
            }

            // Landed and resumed swings keep their played sounds, so the landing does not replay
            // them.
            if (!same && !landed && !resumed) _sounded.Clear();

            if (from != null)
            {
                bool charged = !air && act.IsAttack && (act.Kind == ErSim.AttackKind.Heavy1Charge || act.Kind == ErSim.AttackKind.Heavy2Charge);
                // A charged heavy holds its swing sounds until the charge ends at ChargeTo.
                float earliest = charged && act.Def().HasCharge ? act.Def().ChargeTo : 0f;
                for (int w = 0; w < from.Length; w++)
                {
                    // Sounds are asked for on every window that has not closed; SwingSounds itself
                    // waits for the right moment.
                    if (f < to[w])
                    {
                        // Before a window opens, the blade is guessed from the window's starting
                        // pose.
                        var owner = second == null ? swing : EarlyOwner(p, air, act, w, swing, second);
                        SwingSounds(vp, Item(vp, owner), w, from[w], f, earliest, charged, remote, IsThrow(p, w));
                    }
                    // A window opens on the frame that crosses its From; example: lastF 9.5 and f
                    // 10.2 open a window at 10.
                    if (lastF < from[w] && f >= from[w])
                    {
                        var striker = swing;
                        if (second != null)
                        {
                            var hit = air ? (w == 0 ? p.ActiveHitNow() : p.AirBlowHit(w)) : p.WindowHit(w);
                            // Without an active hit, the first blade given is used.
                            striker = hit != null ? OwnerOf(hit, Swinging.Both, swing, second) : swing;
                        }
                        SwingLog = $"swing: {(air ? "air attack" : act.ToString())} at frame {f:0.0}, window {from[w]:0.#}-{to[w]:0.#} ({Item(vp, striker)?.m_shared.m_name})";
                        if (Settings.SwingTrails.Value)
                        {
                            Trails(striker, true);
                            if (striker != null && !_trailed.Contains(striker)) _trailed.Add(striker);
                        }
                        // Trails run until 4 frames after the window closes; a later window in the
                        // same swing can only extend them.
                        _trailUntil = Mathf.Max(_trailSerial == _actSerial ? _trailUntil : -1f, to[w] + 4f);
                        _trailSerial = _actSerial;
                    }
                }
            }

            // Trails stop when a new swing begins or their end frame is reached.
            if (_trailUntil >= 0f && (_trailSerial != _actSerial || f >= _trailUntil))
            {
                _trailUntil = -1f;
                StopTrails();
            }
        }

        public void StopTrails()
        {
            foreach (var b in _trailed) Trails(b, false);
            // The list is emptied after switching off, so each blade is switched off once.
            _trailed.Clear();
        }

        static void Trails(Blade b, bool on)
        {
            // A blade with no shown object has no trail to switch.
            if (b?.Instance == null) return;
            // The swordspear has no trail of its own: it borrows the iron sword's.
            if (on && b.Valid && b.Item?.m_shared.m_skillType == Skills.SkillType.Spears
                && b.Instance.GetComponentInChildren<MeleeWeaponTrail>(true) == null
                && Controller.MovesetClass(b.Item) == "Guardian's Swordspear")
                AddTrail(b);
            // Inactive trails are included in the search.
            foreach (var trail in b.Instance.GetComponentsInChildren<MeleeWeaponTrail>(true))
                trail.Emit = on;
        }

        static void AddTrail(Blade b)
        {
            // Without the iron sword or its trail, no trail is added and the swordspear swings
            // without one.
            var sword = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SwordIron") : null;
            var look = sword != null ? sword.GetComponentInChildren<MeleeWeaponTrail>(true) : null;
            if (look == null) return;

            var parent = b.Instance.transform;
            var trailBase = new GameObject("EldenheimTrailBase").transform;
            var trailTip = new GameObject("EldenheimTrailTip").transform;
            trailBase.SetParent(parent, false);
            trailTip.SetParent(parent, false);
            // The trail runs from 60% of the way along the blade to its tip.
            trailBase.position = Vector3.Lerp(b.A, b.B, 0.6f);
            trailTip.position = b.B;

            // The component goes on the tip object, and the copied fields give it the sword
            // trail's look.
            var trail = trailTip.gameObject.AddComponent<MeleeWeaponTrail>();
            foreach (var field in TrailLooks)
            {
                var info = AccessTools.Field(typeof(MeleeWeaponTrail), field);
                info.SetValue(trail, info.GetValue(look));
            }
            // Base and tip are set through reflection, since the fields are private.
            AccessTools.Field(typeof(MeleeWeaponTrail), "_base").SetValue(trail, trailBase);
            AccessTools.Field(typeof(MeleeWeaponTrail), "_tip").SetValue(trail, trailTip);
            // It starts off; Trails switches it on right after adding it.
            trail.Emit = false;
        }

        /// <summary>The effects a weapon's swing plays, lower and louder when charged, borrowing a sound from a like weapon where it has none.</summary>
        static List<SwingPart> PartsOf(ItemDrop.ItemData weapon, bool charged, bool thrown = false)
        {
            var parts = new List<SwingPart>();
            bool harpoon = IsHarpoon(weapon);
            // Drop prefabs whose names start with "Tankard" take the iron sword's effects when
            // that sword exists.
            if (weapon?.m_dropPrefab != null && weapon.m_dropPrefab.name.StartsWith("Tankard") && Donor("SwordIron") is { } sword)
                weapon = sword;
            // An unthrown harpoon swings with the flint spear's effects.
            if (harpoon && !thrown)
            {
                var spear = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SpearFlint") : null;
                weapon = spear != null ? spear.GetComponent<ItemDrop>().m_itemData : weapon;
            }
            // A thrown harpoon plays only its own start effects at normal pitch and volume.
            if (harpoon && thrown && weapon.m_shared.m_startEffect?.m_effectPrefabs != null)
            {
                foreach (var e in weapon.m_shared.m_startEffect.m_effectPrefabs)
                    if (e != null && e.m_enabled && e.m_prefab != null)
                        parts.Add(new SwingPart { Effect = e, Pitch = 1f, Volume = 1f });
                return parts;
            }

            bool slams = Slams(weapon);
            var swingLists = new List<EffectList> { weapon.m_shared.m_triggerEffect, weapon.m_shared.m_trailStartEffect };
            var attack = weapon.m_shared.m_attack;
            if (attack != null)
            {
                swingLists.Add(attack.m_triggerEffect);
                swingLists.Add(attack.m_trailStartEffect);
            }
            var startLists = new List<EffectList> { weapon.m_shared.m_startEffect };
            if (attack != null) startLists.Add(attack.m_startEffect);
            // For unarmed weapons, the start effect is treated as a swing list.
            if (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
            {
                swingLists.Add(weapon.m_shared.m_startEffect);
                startLists.RemoveAt(0);
            }

            var seen = new HashSet<GameObject>();
            foreach (var list in swingLists)
            {
                if (list?.m_effectPrefabs == null) continue;
                foreach (var e in list.m_effectPrefabs)
                {
                    if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                    // A slamming weapon's trigger effects are left out here, except swing sounds.
                    if (slams && IsShockwave(list, weapon, e)) continue;   // a slam's shockwave plays where it lands
                    // seen removes duplicates of the same prefab across all the lists.
                    if (!seen.Add(e.m_prefab)) continue;
                    // Charged swings play at 0.8 pitch and 1.6 volume; a sounding prefab also gets
                    // a second copy at 0.5 pitch.
                    parts.Add(new SwingPart { Effect = e, Pitch = charged ? 0.8f : 1f, Volume = charged ? 1.6f : 1f });
                    if (charged && Sounding(e.m_prefab))
                        parts.Add(new SwingPart { Effect = e, Pitch = 0.5f, Volume = 1.6f });
                }
            }
            foreach (var list in startLists)
            {
                if (list?.m_effectPrefabs == null) continue;
                foreach (var e in list.m_effectPrefabs)
                {
                    // Start lists contribute sounds only, and only prefabs not already taken from
                    // the swing lists.
                    if (e == null || !e.m_enabled || e.m_prefab == null || !Sounding(e.m_prefab) || !seen.Add(e.m_prefab)) continue;
                    parts.Add(new SwingPart { Effect = e, Pitch = charged ? 0.8f : 1f, Volume = charged ? 1.6f : 1f });
                    if (charged)
                        parts.Add(new SwingPart { Effect = e, Pitch = 0.5f, Volume = 1.6f });
                }
            }

            // A weapon with no swing sound borrows the donor's sounds; throws never borrow.
            if (!thrown && !parts.Exists(x => Sounding(x.Effect.m_prefab)))
            {
                var donor = DonorFor(weapon);
                // The recursive call is not thrown, and a weapon never borrows from itself.
                if (donor != null && donor != weapon)
                    foreach (var part in PartsOf(donor, charged))
                        if (Sounding(part.Effect.m_prefab)) parts.Add(part);
            }
            return parts;
        }

        static ItemDrop.ItemData DonorFor(ItemDrop.ItemData weapon)
        {
            bool twoHanded = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            switch (weapon.m_shared.m_skillType)
            {
                // Donors follow the weapon's skill and, for swords, axes and clubs, whether it is
                // two-handed; other skills get none.
                case Skills.SkillType.Swords: return Donor(twoHanded ? "THSwordKrom" : "SwordIron");
                case Skills.SkillType.Axes: return Donor(twoHanded ? "Battleaxe" : "AxeIron");
                case Skills.SkillType.Clubs: return Donor(twoHanded ? "SledgeIron" : "MaceIron");
                case Skills.SkillType.Polearms: return Donor("AtgeirIron");
                case Skills.SkillType.Spears: return Donor("SpearFlint");
                case Skills.SkillType.Knives: return Donor("KnifeFlint");
                default: return null;
            }
        }

        static ItemDrop.ItemData Donor(string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
        }

        /// <summary>Plays each swing sound of a window so that its loudest moment falls on the window's opening, once per window.</summary>
        void SwingSounds(Player vp, ItemDrop.ItemData weapon, int window, float open, float f, float earliest, bool charged, bool remote, bool thrown)
        {
            if (weapon == null) return;
            var parts = PartsOf(weapon, charged, thrown);
            for (int i = 0; i < parts.Count; i++)
            {
                // The key allows 64 parts per window without clashing with the next window's keys.
                int key = window * 64 + i;
                // Starts early enough for the peak to fall on the window's opening, at 30 frames a
                // second; example: opening 12, peak 0.2 s, pitch 0.8, gives 0.25 s, or 7.5 frames,
                // so the start is 4.5.
                float start = open - Peak(parts[i].Effect.m_prefab) / parts[i].Pitch * 30f;
                // Not before the sound's own start nor before the charge ends.
                if (_sounded.Contains(key) || f < Mathf.Max(start, earliest)) continue;
                if (remote && !parts[i].Changed) continue;   // the game plays the plain ones for remote players
                _sounded.Add(key);
                if (i == 0 && !remote)
                    Plugin.Trace($"swing sound: window {window} from {weapon.m_shared.m_name} (right {Controller.Local?.Right?.m_shared.m_name ?? "-"}, left {Controller.Local?.Left?.m_shared.m_name ?? "-"})");
                // When the frame has passed the start, late is how far behind the sound is, in
                // seconds.
                Play(vp, parts[i], (f - start) / 30f);
            }
        }

        static void Play(Player vp, SwingPart part, float late = 0f)
        {
            var t = vp.transform;
            var rot = Quaternion.LookRotation(t.forward);
            // Sounds play 1.2 m above the player's feet, facing the player's way, attached to the
            // player's transform.
            var at = t.position + Vector3.up * 1.2f;
            var list = new EffectList { m_effectPrefabs = new[] { part.Effect } };
            GameObject[] made;
            // A changed sound stays local, so it is not sent on unchanged.
            ZNetView.m_forceDisableInit = part.Changed;
            try
            {
                made = list.Create(at, rot, t, 1f, -1, vp.GetZDOID());
            }
            finally
            {
                // Reset in finally, so a failed Create does not leave network init disabled for
                // later objects.
                ZNetView.m_forceDisableInit = false;
            }
            if (made != null && part.Changed)
                foreach (var go in made) Deepen(go, part.Volume, part.Pitch);
            // Sounds less than 30 ms late play from their start.
            if (made != null && late > 0.03f)
                foreach (var go in made) SkipInto(go, late, part.Pitch);
        }

        /// <summary>Starts a sound already some way in, for a swing that began before its sound was played.</summary>
        static void SkipInto(GameObject go, float late, float pitch)
        {
            if (go == null) return;
            foreach (var sfx in go.GetComponentsInChildren<ZSFX>())
            {
                // Late time is counted in clip time, multiplied by the pitch, minus the sound's
                // own delay.
                float skip = late * pitch - Mathf.Max(sfx.m_minDelay, 0f);
                if (skip <= 0.03f) continue;
                // The sound is replayed with the delay turned off.
                Delay(sfx) = -1f;
                sfx.Play();
                var source = sfx.GetComponent<AudioSource>();
                // The offset is set only when the clip is loaded, playing and longer than the
                // skip.
                if (source != null && source.isPlaying && source.clip != null && source.clip.loadState == AudioDataLoadState.Loaded && skip < source.clip.length)
                    source.time = skip;
            }
        }

        public static void SwingEffects(Player vp, ItemDrop.ItemData weapon, float strength = 1f)
        {
            if (weapon == null) return;
            // A strength above 1 plays the charged versions.
            foreach (var part in PartsOf(weapon, strength > 1f))
                Play(vp, part);
        }

        public static void Sounds(Player vp, EffectList list, float volume, float pitch)
        {
            // Only sounding prefabs play, and nothing plays at zero volume.
            if (list?.m_effectPrefabs == null || volume <= 0f) return;
            foreach (var e in list.m_effectPrefabs)
                if (e != null && e.m_enabled && e.m_prefab != null && Sounding(e.m_prefab))
                    Play(vp, new SwingPart { Effect = e, Pitch = pitch, Volume = volume });
        }

        /// <summary>
        /// Inactive children are included in the search.
        /// </summary>
        static bool Sounding(GameObject prefab) => prefab.GetComponentInChildren<ZSFX>(true) != null;

        /// <summary>Seconds from a sound's start to its loudest moment, averaged over its recordings.</summary>
        static float Peak(GameObject prefab)
        {
            if (PeakOf.TryGetValue(prefab, out var peak)) return peak;
            var sfx = prefab.GetComponentInChildren<ZSFX>(true);
            // Prefabs without clips are cached at 0.
            if (sfx == null || sfx.m_audioClips == null || sfx.m_audioClips.Length == 0) return PeakOf[prefab] = 0f;

            float sum = 0f;
            int count = 0;
            foreach (var clip in sfx.m_audioClips)
            {
                float at = ClipPeakTime(clip);
                // One clip that is still loading stops the whole average, and nothing is cached.
                if (at < 0f) return 0f;   // still loading: asked again next time
                sum += at;
                count++;
            }
            // Example: peaks of 0.10 s and 0.20 s with a 0.05 s minimum delay give 0.20 s.
            peak = (count > 0 ? sum / count : 0f) + Mathf.Max(sfx.m_minDelay, 0f);
            Plugin.Trace($"swing sound {prefab.name}: peak {peak * 1000f:0} ms after its start ({count} recordings)");
            return PeakOf[prefab] = peak;
        }

        /// <summary>The loudest 20 ms of a clip's first second, in seconds from its start; -1 while it is loading.</summary>
        static float ClipPeakTime(AudioClip clip)
        {
            if (clip == null) return 0f;
            if (ClipPeak.TryGetValue(clip, out var peak)) return peak;
            // Audio data is started loading on demand; any state other than Failed is reported as
            // still loading.
            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                if (clip.loadState != AudioDataLoadState.Failed) return -1f;
                return ClipPeak[clip] = 0f;
            }
            // Only clips decompressed on load are read; the rest count as peaking at 0.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad) return ClipPeak[clip] = 0f;

            int channels = Mathf.Max(clip.channels, 1);
            int rate = Mathf.Max(clip.frequency, 1);
            // Only the first second, at most, is scanned.
            int frames = Mathf.Min(clip.samples, rate);
            // The whole clip is read, but only the first frames are scanned.
            var data = new float[clip.samples * channels];
            float at = 0f;
            try
            {
                if (frames > 0 && GetData?.Invoke(clip, new object[] { data, 0 }) is bool read && read)
                {
                    // A 20 ms window moving in steps of half a window; at 44100 Hz that is 882
                    // frames, stepped by 441.
                    int span = Mathf.Max(rate / 50, 1);
                    float loudest = -1f;
                    for (int start = 0; start + span <= frames; start += Mathf.Max(span / 2, 1))
                    {
                        float energy = 0f;
                        for (int i = start * channels; i < (start + span) * channels; i++)
                            energy += data[i] * data[i];
                        if (energy > loudest)
                        {
                            loudest = energy;
                            // The peak time is the middle of the loudest window; example: a start
                            // of 4410 at 44100 Hz gives 0.11 s.
                            at = (start + span * 0.5f) / rate;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failed read counts as peaking at 0, and that is cached.
                at = 0f;
            }
            return ClipPeak[clip] = at;
        }

        /// <summary>Which of two blades a window will strike with, before it opens: from where the blade starts.</summary>
        static Blade EarlyOwner(ErSim.Player p, bool air, ErSim.ActionId act, int window, Blade right, Blade left)
        {
            if (left == null || !left.Valid) return right;
            if (right == null || !right.Valid) return left;
            // Ground moves read the window's blade data, air window 0 reads the air def's, and
            // later blows read the landing's.
            float[][] blade = !air ? act.Def().Hits[window].Blade
                : window == 0 ? p.AirAttackState.Value.Def.Blade
                : ErSim.Player.LaterBlow(p.AirAttackState.Value, out var landing) >= 0 && window < landing.Hits.Length ? landing.Hits[window].Blade
                : null;
            if (blade == null || blade.Length == 0) return right;
            // The first entry's values at index 0 and index 3 decide: a positive sum picks the
            // left blade.
            return blade[0][0] + blade[0][3] > 0f ? left : right;
        }

        static void Deepen(GameObject go, float volume, float pitch)
        {
            if (go == null) return;
            foreach (var sfx in go.GetComponentsInChildren<ZSFX>())
            {
                // The factors multiply into the existing modifiers instead of replacing them.
                VolumeModifier(sfx) *= volume;
                PitchModifier(sfx) *= pitch;
            }
        }

        /// <summary>A weapon's effect lists, for the log.</summary>
        public static string DescribeEffects(ItemDrop.ItemData weapon)
        {
            // Each list shows its prefab names, with disabled ones marked "(off)" and missing
            // prefabs shown as "null".
            string Names(EffectList e) => e?.m_effectPrefabs != null
                ? string.Join(",", Array.ConvertAll(e.m_effectPrefabs, fx => fx.m_prefab != null ? fx.m_prefab.name + (fx.m_enabled ? "" : "(off)") : "null"))
                : "-";

            if (weapon == null) return "no weapon";
            var a = weapon.m_shared.m_attack;
            return weapon.m_shared.m_name
                + ": shared trigger[" + Names(weapon.m_shared.m_triggerEffect)
                + "] trailStart[" + Names(weapon.m_shared.m_trailStartEffect)
                + "] start[" + Names(weapon.m_shared.m_startEffect)
                + "] hit[" + Names(weapon.m_shared.m_hitEffect)
                + "]; attack '" + a?.m_attackAnimation
                + "' trigger[" + Names(a?.m_triggerEffect)
                + "] trailStart[" + Names(a?.m_trailStartEffect)
                + "] start[" + Names(a?.m_startEffect)
                + "] hit[" + Names(a?.m_hitEffect) + "]";
        }
    }
}
