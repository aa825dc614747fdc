using System.Security.AccessControl;
using System.Security.Principal;

namespace IxraNex.Hosting;

public static class ProgramDataDirectoryHelper
{
    /// <summary>
    /// BUILTIN\Administrators gets Modify on the folder, inherited by subfolders and files. Off
    /// Windows, or on failure, a debug line and nothing else.
    /// </summary>
    public static bool TryGrantAdministratorsModify(string directory, ILogger? logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger?.LogDebug("ACL для {Dir} не меняется: не Windows.", directory);
            return false;
        }

        try
        {
            var info = new DirectoryInfo(directory);
            var security = info.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            info.SetAccessControl(security);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "Не удалось выдать Administrators Modify на {Dir}.", directory);
            return false;
        }
    }
}
