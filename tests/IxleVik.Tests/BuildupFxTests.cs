using System.Linq;
using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The buildup bars' polish in the booted game, and the shock's bolt.</summary>
    [Collection("Host")]
    public class BuildupFxTests
    {
        public BuildupFxTests(BootedGame game) { }

        [Fact]
        public void PlayersFrostBar_GlidesTowardItsMeter_OrStepsWithSmoothingOff()
        {
            Player p = Player.m_localPlayer;
            Character greydwarf = Play.Spawn("Greydwarf");
            // The player's frost bar: its fill's right edge is the share shown.
            float Shown() => ((RectTransform)Object.FindObjectsOfType<BuildupFx>().Single(f => f.gameObject.activeInHierarchy && f.name == "Frostbite").transform.Find("Fill")).anchorMax.x;
            void Frost(float damage)
            {
                var hit = new HitData();
                hit.m_damage.m_frost = damage;
                hit.SetAttacker(greydwarf);
                p.Damage(hit);
            }
            try
            {
                Frost(5f);
                Host.Game.Run("wait 0.1");
                float first = Shown();
                Assert.True(first > 0f);
                Frost(5f);
                Host.Game.Run("wait 0.02");
                float gliding = Shown();
                Host.Game.Run("wait 0.5");
                float settled = Shown();
                // 0.02 s after the second hit, the bar lies strictly between its first reading and
                // where it settles, so it is gliding rather than jumping.
                Assert.InRange(gliding, first + 0.001f, settled - 0.001f);
                // With easing off, the bar must jump at once past the settled value and then hold,
                // within 3 decimals.
                BuildupFx.Ease.Value = false;
                Frost(5f);
                Host.Game.Run("wait 0.02");
                Assert.True(Shown() > settled + 0.001f);
                float stepped = Shown();
                Host.Game.Run("wait 0.1");
                Assert.Equal(stepped, Shown(), 3);
            }
            finally
            {
                BuildupFx.Ease.Value = true;
                Host.Game.Run("wait 4");        // the meter drains
                p.SetHealth(p.GetMaxHealth());
                Play.Remove(greydwarf);
            }
        }

        [Fact]
        public void ShockBolt_FadesOutWithinItsLife()
        {
            Bolt.Draw(Vector3.zero, new Vector3(0f, 0f, 5f));
            GameObject bolt = GameObject.Find("RS_ShockBolt");
            LineRenderer line = bolt.GetComponent<LineRenderer>();
            Assert.Equal(12, line.positionCount);
            Host.Game.Run("wait 0.2");
            // At 0.2 s the bolt's alpha has faded to between 0.2 and 0.5, and by 0.4 s its object
            // is gone.
            Assert.InRange(line.startColor.a, 0.2f, 0.5f);
            Host.Game.Run("wait 0.2");
            Assert.Null(GameObject.Find("RS_ShockBolt"));
        }
    }
}
