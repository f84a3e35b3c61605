using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZennoZo.Agent.Maintenance;

/// <summary>Доступ к каталогу данных службы: только её учётная запись, SYSTEM и администраторы.</summary>
public static class DataDirectoryAcl
{
    /// <summary>Учётная запись службы по имени; по умолчанию LocalService.</summary>
    [SupportedOSPlatform("windows")]
    public static SecurityIdentifier ResolveAccount(string? account) =>
        string.IsNullOrWhiteSpace(account)
            ? new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null)
            : (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));

    [SupportedOSPlatform("windows")]
    public static void Apply(string directory, SecurityIdentifier account)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[]
                 {
                     account,
                     new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                 })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }

        new DirectoryInfo(directory).SetAccessControl(security);
    }
}
