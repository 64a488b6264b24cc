/*
 * Enumerations for the project feature: dialog modes, field kinds, permission levels, project
 * source, roles and where a role came from. The first member of each is its default value.
 */
namespace Sofa.ProjectHub
{
    internal enum PhDialogMode { Create, Adopt, Edit }

    internal enum PhFieldKind { Text, Multiline, Date, User, List }

    internal enum PhPermissionLevel { None, View, Work, Admin }

    internal enum PhProjectSource { Auto, Sql, Vault }

    internal enum PhRole { None, Viewer, Designer, ProjectManager, Admin }

    internal enum PhRoleSource { VaultAdmin, User, Group, Default }
}
