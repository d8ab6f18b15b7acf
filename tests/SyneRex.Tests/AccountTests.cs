/*
 * Runs UserAccountService against a new database file in a folder made for each test instance and
 * deleted in Dispose. The tests cover sign-in with its login-log rows and failed-attempt count,
 * refusal of disabled users, and protection of the built-in super administrator. They also cover
 * permissions that reach a user only through a role, and the permission checks on role changes.
 */
using Dalbezo.Accounts;

namespace SyneRex.Tests;

public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty folder and a
    /// freshly created database.
    /// </summary>
    private readonly string _folder = TestFolders.Create();
    private readonly UserAccountService _service;
    /// <summary>
    /// The built-in administrator is the acting user for every change the tests make.
    /// </summary>
    private static readonly Guid Admin = UserAccountService.BuiltInAdministratorId;

    public AccountTests()
    {
        _service = new UserAccountService(Path.Combine(_folder, "machine_farm.db"));
    }

    public void Dispose() => TestFolders.Delete(_folder);

    [Fact]
    public void RightPasswordSignsInAndWritesALogRow()
    {
        // The name differs in case and has a trailing space, yet the assertions below expect it to
        // match the built-in account.
        AuthenticationResult result = _service.Authenticate("administrator ", "admin");

        Assert.True(result.Succeeded);
        Assert.Equal(Admin, result.User!.UserId);
        Assert.NotNull(result.User.LastLoginAtUtc);
        // The database is new, so this sign-in must be the only login-log row.
        UserLoginLog log = Assert.Single(_service.ListLoginLogs(10));
        Assert.Equal(AuthenticationStatus.Success, log.Result);
        Assert.Equal(Admin, log.UserId);
    }

    [Fact]
    public void WrongPasswordIsRefusedCountedAndLogged()
    {
        // Two wrong passwords in a row should leave two log rows and a count of 2.
        AuthenticationResult result = _service.Authenticate("Administrator", "wrong");
        _service.Authenticate("Administrator", "wrong again");

        Assert.False(result.Succeeded);
        Assert.Equal(AuthenticationStatus.InvalidCredentials, result.Status);
        Assert.All(_service.ListLoginLogs(10), log => Assert.Equal(AuthenticationStatus.InvalidCredentials, log.Result));
        // The failed count is read straight from the Users table, because the service's results
        // don't expose it.
        Assert.Equal(2L, TestFolders.Scalar(Path.Combine(_folder, "machine_farm.db"),
            "SELECT FailedLoginCount FROM Users WHERE UserName='Administrator'"));
        // A right password afterwards clears the count.
        Assert.True(_service.Authenticate("Administrator", "admin").Succeeded);
        Assert.Equal(0L, TestFolders.Scalar(Path.Combine(_folder, "machine_farm.db"),
            "SELECT FailedLoginCount FROM Users WHERE UserName='Administrator'"));
    }

    [Fact]
    public void DisabledUserIsRefusedAsDisabled()
    {
        // The acting user is the administrator, and the new user gets only the operator role.
        UserAccount user = _service.CreateUser(Admin, "op1", "secret", [BuiltInAccountRoles.OperatorRoleId]);
        _service.SetEnabled(Admin, user.UserId, false);

        // The user was created as "op1", so this lookup also ignores case.
        AuthenticationResult result = _service.Authenticate("OP1", "secret");

        Assert.Equal(AuthenticationStatus.Disabled, result.Status);
        Assert.False(result.Succeeded);
        // This is the test's only sign-in attempt, so the single row asked for must be this
        // refusal.
        Assert.Equal(AuthenticationStatus.Disabled, _service.ListLoginLogs(1)[0].Result);
    }

    [Fact]
    public void BuiltInSuperAdministratorCannotBeDeletedDisabledOrLoseItsRole()
    {
        // ThrowsAny accepts any exception type, because only the refusal matters here.
        Assert.ThrowsAny<Exception>(() => _service.DeleteUser(Admin, Admin));
        Assert.ThrowsAny<Exception>(() => _service.SetEnabled(Admin, Admin, false));
        Assert.ThrowsAny<Exception>(() => _service.RemoveRole(Admin, Admin, BuiltInAccountRoles.SuperAdministratorRoleId));

        // After the three refused calls, the account must still be super administrator and still
        // able to sign in.
        Assert.True(_service.IsSuperAdministrator(Admin));
        Assert.True(_service.Authenticate("Administrator", "admin").Succeeded);
        Assert.Throws<InvalidOperationException>(() =>
            _service.DeleteRole(Admin, BuiltInAccountRoles.SuperAdministratorRoleId));
    }

    [Fact]
    public void PermissionGrantedThroughARoleIsSeenAndGoesWithTheRole()
    {
        AccountRole role = _service.CreateRole(Admin, "QA", "质检");
        UserAccount user = _service.CreateUser(Admin, "qa1", "pw", [role.RoleId]);
        // A new role carries no permissions until one is granted.
        Assert.False(_service.HasPermission(user.UserId, BuiltInAccountPermissions.MachineConfigureCode));

        // The permission is granted by id, but HasPermission checks it by code.
        _service.SetRolePermission(Admin, role.RoleId, BuiltInAccountPermissions.MachineConfigurePermissionId, true);
        Assert.True(_service.HasPermission(user.UserId, BuiltInAccountPermissions.MachineConfigureCode));

        // Deleting the role removes both the permission it gave and the user's membership in it.
        _service.DeleteRole(Admin, role.RoleId);
        Assert.False(_service.HasPermission(user.UserId, BuiltInAccountPermissions.MachineConfigureCode));
        Assert.Empty(_service.ListRolesForUser(user.UserId));
    }

    [Fact]
    public void RoleChangesNeedTheRoleManagePermission()
    {
        // A user holding only the Administrator role is expected to lack the permission to manage
        // roles.
        UserAccount user = _service.CreateUser(Admin, "op2", "pw", [BuiltInAccountRoles.AdministratorRoleId]);

        Assert.Throws<UnauthorizedAccessException>(() => _service.CreateRole(user.UserId, "X", "x"));
        // The built-in administrator does hold the permission, so "OPERATOR" fails as a duplicate
        // name with InvalidOperationException rather than as an authorization error.
        Assert.Throws<InvalidOperationException>(() => _service.CreateRole(Admin, "OPERATOR", "dup"));
    }
}
