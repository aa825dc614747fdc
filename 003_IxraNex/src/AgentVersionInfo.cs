using System.Reflection;

namespace IxraNex;

public static class AgentVersionInfo
{
    /// <summary>The assembly's informational version without "+metadata", e.g. 1.6.0.</summary>
    public static string Informational { get; } = (typeof(AgentVersionInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AgentVersionInfo).Assembly.GetName().Version?.ToString()
        ?? "0.0.0").Split('+')[0];
}
