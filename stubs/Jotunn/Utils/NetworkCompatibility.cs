// Stand-in for Jotunn.Utils: the attribute that tells how a mod must match on a server.
using System;

namespace Jotunn.Utils
{
    /// <summary>Who must have the mod installed to play together.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod,
    }

    /// <summary>How much of the version must match.</summary>
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch,
    }

    /// <summary>Declares the mod's network compatibility; the stand-in keeps it for anyone who reads it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
