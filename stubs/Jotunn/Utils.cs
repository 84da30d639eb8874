// Stand-in for Jötunn's NetworkCompatibility attribute and the global ConfigurationManagerAttributes
// that Jötunn ships.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2
    }

    public enum VersionStrictness
    {
        Minor = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
