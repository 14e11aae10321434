// Stand-in for the author's core library (RuneheimCore): namespaces that the mod's files import and take nothing from.
namespace RuneheimCore.Access { internal static class Namespace { } }
namespace RuneheimCore.Data.SEMan { internal static class Namespace { } }
namespace RuneheimCore.StatusEffects { internal static class Namespace { } }
