using System.Linq;
using RuneheimCore;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The weapon effects' rows on the IxleVik settings page, in the booted game.</summary>
    [Collection("Host")]
    public class MeshFxSettingsTests
    {
        public MeshFxSettingsTests(BootedGame game) { }

        /// <summary>
        /// A slider changes all effects; with one effect chosen in "Edit effect" it changes that effect alone, and
        /// "Reset to All" makes it follow all effects again.
        /// </summary>
        [Fact]
        public void EditEffectRows_ChangeAllEffectsOrTheChosenOne()
        {
            RhSettings.Row[] rows = Play.Page("rs_systems").Rows.ToArray();
            RhSettings.Row edit = rows.Single(r => r.Title == "Edit effect");
            RhSettings.Row reset = rows.Single(r => r.Title == "Reset to All");
            RhSettings.Row amount = rows.Single(r => r.Title == "Particle amount");
            MeshFxSettings.Variant one = MeshFxSettings.Variants[0];
            float all = MeshFxSettings.Get(MeshFxSettings.S.Amount, null);
            try
            {
                edit.SetI(0);
                amount.SetF(1.5f);
                Assert.Equal(1.5f, MeshFxSettings.Get(MeshFxSettings.S.Amount, null));
                Assert.Equal(1.5f, MeshFxSettings.Get(MeshFxSettings.S.Amount, one));

                edit.SetI(1);
                Assert.Equal(one.Name, MeshFxSettings.Editing.Value);
                Assert.Equal(1.5f, amount.GetF());
                amount.SetF(0.25f);
                Assert.Equal(0.25f, MeshFxSettings.Get(MeshFxSettings.S.Amount, one));
                Assert.Equal(1.5f, MeshFxSettings.Get(MeshFxSettings.S.Amount, null));
                Assert.True(reset.Active());
                reset.Click();
                Assert.Equal(1.5f, MeshFxSettings.Get(MeshFxSettings.S.Amount, one));
            }
            finally
            {
                reset.Click();
                edit.SetI(0);
                amount.SetF(all);
            }
        }
    }
}
