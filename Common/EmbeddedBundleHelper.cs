/*
 * Opens an embedded resource by its exact manifest name, or returns null when there is none.
 */
using System.Reflection;

namespace LogSentinelAgent.Common;

public static class EmbeddedBundleHelper
{
    public static Stream? GetBundleStream(Assembly assembly, string resourceName) =>
        assembly.GetManifestResourceStream(resourceName);
}
