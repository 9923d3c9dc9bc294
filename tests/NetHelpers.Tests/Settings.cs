using System;

namespace NetHelpers.Tests
{
    /// <summary>
    /// Hosts, ports and accounts of the local servers, from the environment that
    /// scripts/servers.sh sets.
    /// </summary>
    static class Settings
    {
        public static string Get(string name) =>
            Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException(name + " is not set: run the tests through scripts/servers.sh");
    }
}
