/*
 * Defines immutable role and permission records and the fixed codes and identifiers of the
 * built-in roles and permissions. Both records carry IsSystem, a creation timestamp and a Revision
 * number, and roles also carry IsProtected. Each built-in entry has both a string code and a Guid
 * that is the same on every run because it is parsed from a literal.
 */
using System;

namespace Dalbezo.Accounts;

/// <summary>
/// Positional records compare by value, so two instances are equal only when every property
/// matches, Revision and CreatedAtUtc included.
/// </summary>
public sealed record AccountRole(
    Guid RoleId,
    string Code,
    string Name,
    bool IsSystem,
    bool IsProtected,
    DateTimeOffset CreatedAtUtc,
    long Revision);

public sealed record AccountPermission(
    Guid PermissionId,
    string Code,
    string Name,
    string Description,
    bool IsSystem,
    DateTimeOffset CreatedAtUtc,
    long Revision);

public static class BuiltInAccountRoles
{
    public const string SuperAdministratorCode = "SUPER_ADMINISTRATOR";
    public const string AdministratorCode = "ADMINISTRATOR";
    public const string OperatorCode = "OPERATOR";

    /// <summary>
    /// Guid.Parse runs once, in the static initializer, so each field holds one value for the life
    /// of the process.
    /// </summary>
    public static readonly Guid SuperAdministratorRoleId =
        Guid.Parse("00000000-0000-0000-0000-000000000101");

    public static readonly Guid AdministratorRoleId =
        Guid.Parse("00000000-0000-0000-0000-000000000102");

    public static readonly Guid OperatorRoleId =
        Guid.Parse("00000000-0000-0000-0000-000000000103");
}

public static class BuiltInAccountPermissions
{
    public const string MachineOperateCode = "MACHINE.OPERATE";
    public const string MachineConfigureCode = "MACHINE.CONFIGURE";
    public const string UserManageCode = "USER.MANAGE";
    public const string RoleManageCode = "ROLE.MANAGE";
    public const string AccountStatusCode = "ACCOUNT.STATUS";

    public static readonly Guid MachineOperatePermissionId =
        Guid.Parse("00000000-0000-0000-0000-000000000201");

    public static readonly Guid MachineConfigurePermissionId =
        Guid.Parse("00000000-0000-0000-0000-000000000202");

    public static readonly Guid UserManagePermissionId =
        Guid.Parse("00000000-0000-0000-0000-000000000203");

    public static readonly Guid RoleManagePermissionId =
        Guid.Parse("00000000-0000-0000-0000-000000000204");

    public static readonly Guid AccountStatusPermissionId =
        Guid.Parse("00000000-0000-0000-0000-000000000205");
}
