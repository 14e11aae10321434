// Stand-in for the game's platform layer (namespace Splatform): the distribution platform and its local user.
// There is no platform here: the local user is this machine's user.
using System;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID = new PlatformUserID("None", Environment.UserName);
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}
