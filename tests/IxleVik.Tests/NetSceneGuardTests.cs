using UnityEngine;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The networked scene in the booted game, when an object is destroyed behind its back.</summary>
    [Collection("Host")]
    public class NetSceneGuardTests
    {
        public NetSceneGuardTests(BootedGame game) { }

        /// <summary>A networked object destroyed without the scene's Destroy has its ZDO released at the scene's next pass.</summary>
        [Fact]
        public void ObjectDestroyedBehindTheScene_ItsZdoIsReleased()
        {
            Character skeleton = Play.Spawn("Skeleton");
            ZDO zdo = skeleton.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.IsValid());
            Object.Destroy(skeleton.gameObject);
            Host.Game.Run("wait 0.05");
            Assert.False(zdo.IsValid());
            Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
        }
    }
}
