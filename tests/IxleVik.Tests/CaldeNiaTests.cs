using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CaldeNia;
using CaldeNia.Sim;
using IxleVik.ErPort;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>
    /// The Elden Ring engine in the booted game, over data the mod's own exporter and baker wrote from a made-up game,
    /// put where the engine reads it and loaded as the mod loads a fresh build.
    /// </summary>
    [Collection("Host")]
    public class CaldeNiaTests
    {
        public CaldeNiaTests(BootedGame game) { }

        private static string Dir => Path.Combine(BepInEx.Paths.CachePath, "IxleVik", "EldenRing");
        private static Player Me => Player.m_localPlayer;

        /// <summary>One of ErExtractTests' made-up game helpers, reached by name.</summary>
        private static object Made(string helper, params object[] args) =>
            typeof(ErExtractTests).GetMethod(helper, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>ErExtractTests' made-up game, with the reactions that hits play as well: the guard's block
        /// (timeline 19200) and a knockdown from the front (10300).</summary>
        private static Dictionary<string, byte[]> Game()
        {
            var files = (Dictionary<string, byte[]>)Made("Game");
            var binder = ErContainers.OpenBnd(files["chr/c0000.anibnd.dcx"]).Where(f => f.Name != "a000.tae").Select(f => (f.Name, f.Data)).ToList();
            (long, int, (int, float, float, int[])[]) Own(long id) => (id, -1, new (int, float, float, int[])[0]);
            // The roll as ErExtractTests has it, then the two reactions.
            binder.Add(("a000.tae", (byte[])Made("Tae", new object[] { new[] { (27000L, -1, new[] { (67, 0.1f, 0.4f, new int[0]) }), Own(19200), Own(10300) } })));
            binder.Add(("a000_019200.hkx", (byte[])Made("Clip", 31, 0f)));
            binder.Add(("a000_010300.hkx", (byte[])Made("Clip", 61, 0f)));
            files["chr/c0000.anibnd.dcx"] = (byte[])Made("Bnd", new object[] { binder.ToArray() });
            return files;
        }

        /// <summary>
        /// Runs the job with a sword in hand over the data exported and baked from <see cref="Game"/>, loaded as the
        /// mod loads a fresh build; then the game is put back as it booted: the sword gone, a data file that fails
        /// to load switching the engine off, and no data left behind.
        /// </summary>
        private static void WithSword(Action job)
        {
            Assert.False(Controller.Local.Active);
            var source = new ErExtract.Source(Game());
            var gathered = ErExtract.Gather(source, null);
            File.WriteAllBytes(Path.Combine(Dir, "eldenheim_data.bin"), ErExport.Export(ErExtract.Generate(source, gathered)));
            using (var anims = File.Create(Path.Combine(Dir, "eldenheim_anims_all.bin")))
                ErBake.WriteLean(source, ErBake.ClipNames(source, gathered), anims);
            var inventory = Me.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            var sword = inventory.GetAllItems().Last();
            try
            {
                Assert.True(CaldeNia.Plugin.LoadData());
                Me.EquipItem(sword);
                // Looking level: a swing follows the view's pitch, which a lock-on leaves on its last target.
                HarmonyLib.Traverse.Create(Me).Field("m_lookPitch").SetValue(0f);
                Host.Game.Run("wait 0.1");
                job();
            }
            finally
            {
                HostLoop.SetKey(KeyCode.W, false);
                HostLoop.SetKey(KeyCode.Mouse1, false);
                Me.UnequipItem(sword);
                inventory.RemoveItem(sword);
                File.WriteAllText(Path.Combine(Dir, "eldenheim_data.bin"), "not data");
                Assert.False(CaldeNia.Plugin.LoadData());
                ErData.Loaded = false;
                Controller.Clips = null;
                File.Delete(Path.Combine(Dir, "eldenheim_data.bin"));
                File.Delete(Path.Combine(Dir, "eldenheim_anims_all.bin"));
                Host.Game.Run("wait 0.1");
            }
        }

        [Fact]
        public void Controller_TakesThePlayerIntoEldenRingCombat_RollsStrikesAndGuards()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                Assert.True(me.Active, me.Why);
                Assert.Equal("Longsword", ErData.Weapons[me.Sim.Weapon].Name);

                // A roll forward: the dodge key with the move key held; it costs stamina and gives i-frames.
                float stamina = Me.GetStamina();
                HostLoop.SetKey(KeyCode.W, true);
                HostLoop.Press(KeyCode.LeftAlt);
                bool invincible = false;
                for (int i = 0; i < 20; i++) { Host.Game.Run("wait 0.02"); invincible |= Me.IsDodgeInvincible(); }
                HostLoop.SetKey(KeyCode.W, false);
                Assert.Equal((StateKind.Act, ActionId.Roll(Load.Light, CaldeNia.Sim.Dir.Front)), (me.Sim.State, me.Sim.Act.Id));
                Assert.True(invincible);
                Assert.True(Me.GetStamina() < stamina);
                Host.Game.Run("wait 1.5");
                Assert.Equal(StateKind.Ground, me.Sim.State);

                // A light attack on a greydwarf (with a body to strike). The made-up skeleton never turns its weapon
                // bone, so its sword points back: the greydwarf stands where that blade sweeps, behind, at reach.
                var foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Me.transform.position - Me.transform.forward, Quaternion.identity).GetComponent<Character>();
                try
                {
                    foe.gameObject.AddComponent<CapsuleCollider>();
                    foe.SetMaxHealth(1000f);
                    foe.SetHealth(1000f);
                    HostLoop.Press(KeyCode.Mouse0);
                    Host.Game.Run("wait 0.05");
                    Assert.Equal(AttackKind.Light1, me.Sim.Act.Id.Kind);
                    Host.Game.Run("wait 0.6");
                    Assert.True(foe.GetHealth() < 1000f);
                }
                finally { if (foe != null) UnityEngine.Object.Destroy(foe.gameObject); }
                Host.Game.Run("wait 1.5");

                // The guard, held: the game sees the player blocking.
                HostLoop.SetKey(KeyCode.Mouse1, true);
                Host.Game.Run("wait 0.2");
                Assert.True(me.Sim.GuardUp());
                Assert.True(Me.IsBlocking());
            });
        }

        /// <summary>With the two-hand key (Use) held, the light attack key takes the sword in both hands instead of
        /// swinging, and hangs the shield of the other hand on the back; the same again puts it back in one, and the
        /// shield leaves the back.</summary>
        [Fact]
        public void TwoHandKeyWithLightAttack_SwapsTheGrip_AndHangsTheShieldOnTheBack()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                ItemDrop.ItemData shield = Play.Equip("ShieldWood");
                Host.Game.Run("wait 0.1");      // the engine takes the new item up on its next step
                GameObject Back() => HarmonyLib.Traverse.Create(Me.GetComponent<VisEquipment>()).Field<GameObject>("m_leftBackItemInstance").Value;
                void TwoHandLight()
                {
                    HostLoop.SetKey(KeyCode.E, true);
                    HostLoop.Press(KeyCode.Mouse0);
                    Host.Game.Run("wait 0.05");
                    HostLoop.SetKey(KeyCode.E, false);
                    Assert.False(me.Sim.Act.Id.IsAttack && me.Sim.State == StateKind.Act);
                    Host.Game.Run("wait 1.5");
                }
                try
                {
                    TwoHandLight();
                    Assert.Equal(Grip.TwoHandRight, me.Sim.Grip);
                    Assert.Equal("ShieldWood", Back()?.name);
                    TwoHandLight();
                    Assert.Equal(Grip.OneHand, me.Sim.Grip);
                    Assert.True(Back() == null);
                }
                finally { HostLoop.SetKey(KeyCode.E, false); Play.Drop(shield); }
            });
        }

        /// <summary>With the engine's own dodge settings (sprint on the dodge key, the roll on its release): a tap rolls
        /// when the key comes up, a hold sprints and never rolls.</summary>
        [Fact]
        public void DodgeKeyOnRelease_TapRolls_HoldSprints()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                var (separate, trigger) = (CaldeNia.Settings.SeparateSprint.Value, CaldeNia.Settings.Dodge.Value);
                CaldeNia.Settings.SeparateSprint.Value = false;
                CaldeNia.Settings.Dodge.Value = DodgeTrigger.Release;
                try
                {
                    HostLoop.SetKey(KeyCode.W, true);
                    HostLoop.SetKey(KeyCode.LeftAlt, true);
                    Host.Game.Run("wait 0.05");
                    Assert.NotEqual(StateKind.Act, me.Sim.State);
                    HostLoop.SetKey(KeyCode.LeftAlt, false);
                    Host.Game.Run("wait 0.05");
                    Assert.Equal((StateKind.Act, ActionTag.Roll), (me.Sim.State, me.Sim.Act.Id.Tag));
                    Host.Game.Run("wait 1.5");

                    HostLoop.SetKey(KeyCode.LeftAlt, true);
                    Host.Game.Run("wait 0.5");
                    Assert.True(me.Sim.Sprinting);
                    HostLoop.SetKey(KeyCode.LeftAlt, false);
                    Host.Game.Run("wait 0.05");
                    Assert.NotEqual(StateKind.Act, me.Sim.State);
                }
                finally
                {
                    HostLoop.SetKey(KeyCode.LeftAlt, false);
                    CaldeNia.Settings.SeparateSprint.Value = separate;
                    CaldeNia.Settings.Dodge.Value = trigger;
                }
            });
        }

        /// <summary>A weapon's moveset, picked for it on the settings page, is the one the engine fights with at once.</summary>
        [Fact]
        public void MovesetPickedForAWeapon_IsTheOneItFightsWith()
        {
            WithSword(() =>
            {
                string own = WeaponMovesets.Own("SwordIron");
                try
                {
                    WeaponMovesets.Set("SwordIron", "Uchigatana");
                    Host.Game.Run("wait 0.05");
                    Assert.Equal("Uchigatana", ErData.Weapons[Controller.Local.Sim.Weapon].Name);
                }
                finally { WeaponMovesets.Set("SwordIron", own); }
                Host.Game.Run("wait 0.05");
                Assert.Equal("Longsword", ErData.Weapons[Controller.Local.Sim.Weapon].Name);
            });
        }

        /// <summary>Another player's body, owned by another machine, is posed by the engine from what that machine
        /// publishes in the body's ZDO (here the local player's own state, copied over as the network would): it
        /// rolls when the local player rolls.</summary>
        [Fact]
        public void AnotherMachinesPlayer_IsPosedFromItsPublishedState()
        {
            WithSword(() =>
            {
                var other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Me.transform.position + Me.transform.right * 3f, Quaternion.identity).GetComponent<Player>();
                try
                {
                    ZDO mine = Me.GetComponent<ZNetView>().GetZDO(), theirs = other.GetComponent<ZNetView>().GetZDO();
                    theirs.SetOwner(mine.GetOwner() + 1);
                    void Synced(float seconds)
                    {
                        for (float t = 0f; t < seconds; t += Host.Game.FrameTime)
                        {
                            theirs.Set("eh_pose".GetStableHashCode(), mine.GetByteArray("eh_pose".GetStableHashCode()));
                            theirs.Set("eh_data".GetStableHashCode(), mine.GetInt("eh_data".GetStableHashCode()));
                            Host.Game.Run("wait " + Host.Game.FrameTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    var body = other.GetComponent<Controller>();
                    Synced(0.1f);
                    Assert.True(body.Active);
                    Assert.Equal(StateKind.Ground, body.Sim.State);
                    HostLoop.SetKey(KeyCode.W, true);
                    HostLoop.Press(KeyCode.LeftAlt);
                    Synced(0.2f);
                    Assert.Equal((StateKind.Act, ActionId.Roll(Load.Light, CaldeNia.Sim.Dir.Front)), (body.Sim.State, body.Sim.Act.Id));
                }
                finally { UnityEngine.Object.Destroy(other.gameObject); }
            });
        }

        /// <summary>A greydwarf's blows on the player: skipped inside the roll's i-frames, taken on the raised guard
        /// (the block reaction plays), and one that takes half the player's health or more knocks the player down.</summary>
        [Fact]
        public void Blows_AreDodgedInTheRoll_BlockedOnTheGuard_AndAHardOneKnocksDown()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                var foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Me.transform.position + Me.transform.forward * 2f, Quaternion.identity).GetComponent<Character>();
                void Blow(float damage)
                {
                    var hit = new HitData { m_dodgeable = true, m_blockable = true, m_point = Me.GetCenterPoint(), m_dir = -Me.transform.forward };
                    hit.m_damage.m_blunt = damage / global::Game.m_enemyDamageRate;     // as it lands at the world's enemy damage rate
                    hit.SetAttacker(foe);
                    Me.Damage(hit);
                    Host.Game.Run("wait 0.02");
                }
                try
                {
                    float full = Me.GetMaxHealth();
                    Me.SetHealth(full);
                    HostLoop.SetKey(KeyCode.W, true);
                    HostLoop.Press(KeyCode.LeftAlt);
                    for (int i = 0; i < 20 && !Me.IsDodgeInvincible(); i++) Host.Game.Run("wait 0.02");
                    HostLoop.SetKey(KeyCode.W, false);
                    Assert.True(Me.IsDodgeInvincible());
                    Blow(full / 5f);
                    Assert.Equal(full, Me.GetHealth());
                    Host.Game.Run("wait 1.5");

                    HostLoop.SetKey(KeyCode.Mouse1, true);
                    Host.Game.Run("wait 0.4");
                    Blow(full / 5f);
                    Assert.Equal((StateKind.Act, ActionId.GuardHit), (me.Sim.State, me.Sim.Act.Id));
                    HostLoop.SetKey(KeyCode.Mouse1, false);
                    Host.Game.Run("wait 1.5");

                    // An open blow: a light one only hurts, a hard one knocks down.
                    Me.SetHealth(full);
                    Blow(full / 4f);
                    float small = full - Me.GetHealth();
                    Assert.True(small > 0f && small < full / 2f && me.Sim.State != StateKind.Act, small + " " + me.Sim.State);
                    Me.SetHealth(full);
                    Blow(full * 0.52f);
                    Assert.True(full - Me.GetHealth() >= full / 2f && !Me.IsDead());
                    Assert.Equal(ActionId.Hurt(HurtLevel.Knockdown, CaldeNia.Sim.Dir.Front), me.Sim.Act.Id);
                }
                finally
                {
                    UnityEngine.Object.Destroy(foe.gameObject);
                    Me.SetHealth(Me.GetMaxHealth());
                }
            });
        }

        /// <summary>The lock-on key locks onto the enemy nearest the middle of the view and the player turns to it; a
        /// quick mouse flick to the right moves the lock to the enemy on that side; the key again lets go.</summary>
        [Fact]
        public void LockOnKey_LocksTheEnemyInView_AFlickSwitchesIt_AndTheKeyLetsGo()
        {
            WithSword(() =>
            {
                var me = Controller.Local;
                Transform view = GameCamera.instance.transform;
                Vector3 ahead = Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized;
                // One 15 degrees to the left of the view, one 25 degrees to the right, 6 m away.
                var foes = new[] { -15f, 25f }.Select(turn => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
                    Me.transform.position + Quaternion.Euler(0f, turn, 0f) * ahead * 6f, Quaternion.identity).GetComponent<Character>()).ToArray();
                try
                {
                    HostLoop.Press(KeyCode.Q);
                    Host.Game.Run("wait 0.5");
                    Assert.Same(foes[0], me.LockTarget);
                    Assert.True(Vector3.Angle(Me.transform.forward, Vector3.ProjectOnPlane(foes[0].transform.position - Me.transform.position, Vector3.up)) < 5f);

                    HostLoop.SetMouse(Vector2.zero, new Vector2(200f, 0f), Vector2.zero);
                    Host.Game.Run("wait 0.02");
                    HostLoop.SetMouse(Vector2.zero, Vector2.zero, Vector2.zero);
                    Host.Game.Run("wait 0.02");
                    Assert.Same(foes[1], me.LockTarget);

                    HostLoop.Press(KeyCode.Q);
                    Host.Game.Run("wait 0.1");
                    Assert.Null(me.LockTarget);
                }
                finally
                {
                    HostLoop.SetMouse(Vector2.zero, Vector2.zero, Vector2.zero);
                    foreach (var foe in foes) UnityEngine.Object.Destroy(foe.gameObject);
                }
            });
        }

        /// <summary>The engine's own on/off key, once the player binds one: pressed, the Elden Ring combat goes off (the
        /// player is back on Valheim's) and says so; pressed again, it comes back.</summary>
        [Fact]
        public void ToggleKey_TurnsTheEldenRingCombatOffAndBackOn()
        {
            WithSword(() =>
            {
                CaldeNia.Settings.ToggleKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F9);
                try
                {
                    Assert.Contains("[TopLeft] Elden Ring combat off", SoulsItemsTests.Said(() => Host.Game.Run("press F9")));
                    Host.Game.Run("wait 0.05");
                    Assert.False(Controller.Local.Active);
                    Assert.Contains("[TopLeft] Elden Ring combat on", SoulsItemsTests.Said(() => Host.Game.Run("press F9")));
                    Host.Game.Run("wait 0.05");
                    Assert.True(Controller.Local.Active);
                }
                finally
                {
                    CaldeNia.Settings.ToggleKey.Value = new BepInEx.Configuration.KeyboardShortcut();
                    CaldeNia.Settings.Enabled.Value = true;
                }
            });
        }

        /// <summary>A fighter (the mimic the rs_mimic command calls, a copy of the player with the player's sword) is a
        /// player body its brain drives through the engine: with an enemy at reach, the brain picks it, and the body
        /// locks onto it and swings at it.</summary>
        [Fact]
        public void Fighter_DrivenByItsBrain_SwingsAtAnEnemyInReach()
        {
            WithSword(() =>
            {
                bool cheats = global::Console.instance.IsCheatsEnabled();
                if (!cheats) Host.Game.Run("devcommands");
                Player mimic = null;
                Character foe = null;
                try
                {
                    UnityEngine.Random.InitState(1);        // the brain's rolls, whatever the tests before rolled
                    Host.Game.Run("rs_mimic 10");
                    mimic = Player.GetAllPlayers().Single(p => Fighters.Is(p));
                    foe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), mimic.transform.position + mimic.transform.forward * 1.5f, Quaternion.identity).GetComponent<Character>();
                    var fighter = Fighters.Of(mimic);
                    bool swung = false;
                    for (int i = 0; i < 150 && !swung; i++)
                    {
                        Host.Game.Run("wait 0.02");
                        swung = fighter.Active && fighter.Sim.State == StateKind.Act && fighter.Sim.Act.Id.IsAttack;
                    }
                    Assert.True(swung);
                    Assert.Same(foe, ((FighterBrain)fighter.Brain).Target);
                    Assert.Same(foe, fighter.LockTarget);
                }
                finally
                {
                    if (mimic != null) Fighters.Despawn(mimic);
                    if (foe != null) UnityEngine.Object.Destroy(foe.gameObject);
                    if (!cheats) Host.Game.Run("devcommands");
                }
            });
        }

        /// <summary>With the engine on, the other hand keeps its item: a battleaxe taken up beside a torch leaves the torch
        /// in the left hand, and a shield taken up beside the battleaxe leaves the battleaxe in the right.</summary>
        [Fact]
        public void Equipping_KeepsTheOtherHandsItem()
        {
            var inventory = Me.GetInventory();
            var items = new[] { "Torch", "Battleaxe", "ShieldWood" }.Select(name =>
            {
                inventory.AddItem(ObjectDB.instance.GetItemPrefab(name), 1);
                return inventory.GetAllItems().Last();
            }).ToArray();
            var (torch, battleaxe, shield) = (items[0], items[1], items[2]);
            try
            {
                Me.EquipItem(torch);
                Me.EquipItem(battleaxe);
                Assert.Equal((battleaxe, torch), (Controller.Local.Right, Controller.Local.Left));
                Me.EquipItem(shield);
                Assert.Equal((battleaxe, shield), (Controller.Local.Right, Controller.Local.Left));
                Assert.False(torch.m_equipped);
            }
            finally
            {
                foreach (var item in items)
                {
                    Me.UnequipItem(item);
                    inventory.RemoveItem(item);
                }
            }
        }

        /// <summary>This machine is the server: a player who connects is sent the server's "(server)" settings once its
        /// info arrives, and an admin's change sent back through the set RPC lands on the server and goes out to
        /// everyone again.</summary>
        [Fact]
        public void ServerBalance_GoesToAConnectingPlayer_AndAnAdminsChangeToEveryone()
        {
            var knockdown = CaldeNia.Settings.KnockdownPercent;
            int was = knockdown.Value;
            var peer = new ZNetPeer(new ZSocket("friend"), false);
            var sent = new List<Dictionary<string, string>>();
            // What the player's machine receives.
            peer.m_rpc.Register<ZPackage>("Eldenheim_Balance", (rpc, pkg) =>
                sent.Add(Enumerable.Range(0, pkg.ReadInt()).Select(_ => (pkg.ReadString(), pkg.ReadString())).ToDictionary(kv => kv.Item1, kv => kv.Item2)));
            void Net(string method, object arg) => typeof(ZNet).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ZNet.instance, new[] { arg });
            try
            {
                Net("OnNewConnection", peer);
                Net("RPC_PeerInfo", peer.m_rpc);
                Assert.Equal(was.ToString(), Assert.Single(sent)["KnockdownPercent"]);
                Assert.DoesNotContain("LockOnRange", sent[0].Keys);

                peer.m_rpc.Invoke("Eldenheim_BalanceSet", "KnockdownPercent", "65");
                Assert.Equal(65, knockdown.Value);
                Assert.Equal("65", sent.Last()["KnockdownPercent"]);
            }
            finally
            {
                ZNet.instance.GetPeers().Remove(peer);
                knockdown.Value = was;
            }
        }

        /// <summary>A test run dropped in the engine's folder as commands.txt: each line runs in turn on the game's
        /// frames (a wait holds the rest back), and each answers in results.log.</summary>
        [Fact]
        public void CommandsFile_RunsItsLinesInTurnAndAnswersInResultsLog()
        {
            string results = Path.Combine(Dir, "results.log"), commands = Path.Combine(Dir, "commands.txt");
            long seen = new FileInfo(results).Length;
            File.WriteAllLines(commands, new[] { "# a test run", "give SwordIron", "equip SwordIron", "wait 0.2", "inv", "remove SwordIron", "juggle" });
            Host.Game.Run("wait 0.1");
            Assert.False(File.Exists(commands));
            Assert.Contains(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordIron" && i.m_equipped);
            Host.Game.Run("wait 0.2");
            Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordIron");
            string[] answers = File.ReadAllText(results).Substring((int)seen).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(l.IndexOf("] ") + 2).TrimEnd()).ToArray();
            Assert.Equal(new[] { "give: SwordIron ok", "equip: SwordIron ok; right SwordIron left" }, answers.Take(2));
            Assert.StartsWith("inv: SwordIron*@", answers[2]);
            Assert.Equal(new[] { "remove: SwordIron x1", "juggle: unknown command" }, answers.Skip(3));
        }
    }
}
