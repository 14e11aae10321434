// Stand-in for the game's platform layer (namespace Splatform).

namespace Splatform
{
    public static class PlatformManager { }
}
