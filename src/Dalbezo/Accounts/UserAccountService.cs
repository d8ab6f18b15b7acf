/*
 * Signs users in against hashed credentials held by SqliteUserAccountStore, records the outcome of
 * each attempt, and checks the acting user's permission before any role, user or status change is
 * passed to the store. The constructor initializes the store, seeds the built-in Administrator
 * when its fixed id is missing, and restores that account's enabled state and super-administrator
 * role on every start. User names are looked up through Normalize, which trims and upper-cases
 * them, so " alice" and "ALICE" reach the same account. The store is the only state this class
 * holds.
 */
namespace Dalbezo.Accounts;

/// <summary>
/// The host's account service over the local SQLite store: sign-in, UI language, roles,
/// permissions and users. Every change made on behalf of a user names that user as the actor.
/// </summary>
public sealed class UserAccountService
{
    /// <summary>
    /// Fixed id, so the constructor finds the built-in account on later starts even if its name
    /// were changed.
    /// </summary>
    public static readonly Guid BuiltInAdministratorId =
        Guid.Parse("00000000-0000-0000-0000-000000000001");

    public const string BuiltInAdministratorName = "Administrator";

    /// <summary>The password the built-in Administrator gets when the database is first created.</summary>
    public const string InitialAdministratorPassword = "admin";

    /// <summary>
    /// The only state; each public method is a single pass through this store, with nothing cached
    /// here.
    /// </summary>
    private readonly SqliteUserAccountStore _store;

    public UserAccountService(string databasePath)
    {
        _store = new SqliteUserAccountStore(databasePath);
        // Runs before the FindById lookup below, which depends on the store being ready.
        _store.Initialize();
        // The built-in Administrator is created only once; later starts only restore its
        // built-in, enabled and super-administrator state.
        if (_store.FindById(BuiltInAdministratorId) is null)
        {
            // The fifth argument is true only here and false in CreateUser; the result of
            // TryInsert is not checked.
            _store.TryInsert(BuiltInAdministratorId, BuiltInAdministratorName,
                Normalize(BuiltInAdministratorName), PasswordHasher.Hash(InitialAdministratorPassword),
                true, DateTimeOffset.UtcNow);
        }

        _store.EnsureBuiltInEnabled(BuiltInAdministratorId);
        _store.EnsureUserRole(BuiltInAdministratorId, BuiltInAccountRoles.SuperAdministratorRoleId);
    }

    /// <summary>
    /// Unknown names and wrong passwords give the same InvalidCredentials result. The password is
    /// verified before the enabled flag, so Disabled is reported only when the password matched.
    /// For example, "  bob " is trimmed to "bob" and looked up as "BOB".
    /// </summary>
    public AuthenticationResult Authenticate(string userName, string password)
    {
        string name = (userName ?? string.Empty).Trim();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A blank name skips the lookup but is still logged below as a failed attempt.
        StoredUserAccount? stored = name.Length == 0 ? null : _store.FindByName(Normalize(name));
        if (stored is null || !PasswordHasher.Verify(password ?? string.Empty, stored.Credential))
        {
            // The user id is null for an unknown name, so the log keeps only the text that was
            // typed.
            _store.RecordFailedLogin(stored?.Account.UserId, name, now);
            return new AuthenticationResult(AuthenticationStatus.InvalidCredentials, null);
        }

        if (!stored.Account.IsEnabled)
        {
            _store.RecordLoginAttempt(stored.Account.UserId, name, now, AuthenticationStatus.Disabled);
            return new AuthenticationResult(AuthenticationStatus.Disabled, null);
        }

        // A success logs the stored user name, not the typed one. The account is then re-read by
        // id, so the caller gets the row as it stands after the login was recorded, or null if it
        // has gone.
        _store.RecordLogin(stored.Account.UserId, stored.Account.UserName, now);
        return new AuthenticationResult(AuthenticationStatus.Success,
            _store.FindById(stored.Account.UserId)?.Account);
    }

    public string? GetUiLanguage(Guid userId) => _store.GetUiLanguage(userId);

    public void SetUiLanguage(Guid userId, string language) => _store.SetUiLanguage(userId, language);

    public bool HasPermission(Guid userId, string permissionCode) =>
        _store.HasPermission(userId, permissionCode);

    /// <summary>
    /// Checks role membership, not a permission code, so it holds for the built-in role whatever
    /// permissions it has.
    /// </summary>
    public bool IsSuperAdministrator(Guid userId) =>
        _store.ListRolesForUser(userId).Any(role => role.RoleId == BuiltInAccountRoles.SuperAdministratorRoleId);

    public IReadOnlyList<AccountRole> ListRoles() => _store.ListRoles();

    public IReadOnlyList<AccountPermission> ListPermissions() => _store.ListPermissions();

    public IReadOnlyList<AccountPermission> ListRolePermissions(Guid roleId) =>
        _store.ListPermissionsForRole(roleId);

    public AccountRole CreateRole(Guid actorUserId, string code, string name)
    {
        // The permission check comes before input validation, so an unauthorized actor gets
        // UnauthorizedAccessException even for blank text.
        RequirePermission(actorUserId, BuiltInAccountPermissions.RoleManageCode);
        return _store.CreateRole(RequireText(code, "角色代码"), RequireText(name, "角色名称"));
    }

    public void UpdateRoleName(Guid actorUserId, Guid roleId, string name)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.RoleManageCode);
        _store.UpdateRoleName(roleId, RequireText(name, "角色名称"));
    }

    public void DeleteRole(Guid actorUserId, Guid roleId)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.RoleManageCode);
        _store.DeleteRole(roleId);
    }

    public void SetRolePermission(Guid actorUserId, Guid roleId, Guid permissionId, bool granted)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.RoleManageCode);
        _store.SetRolePermission(roleId, permissionId, granted);
    }

    public IReadOnlyList<UserAccount> ListUsers() => _store.List();

    public IReadOnlyList<AccountRole> ListRolesForUser(Guid userId) => _store.ListRolesForUser(userId);

    public UserAccount CreateUser(Guid actorUserId, string userName, string password, IEnumerable<Guid> roleIds)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.UserManageCode);
        string name = RequireText(userName, "用户名");
        Guid userId = Guid.NewGuid();
        // A false result from TryInsert is reported as a duplicate user name; roles are added only
        // after the insert succeeds.
        if (!_store.TryInsert(userId, name, Normalize(name), PasswordHasher.Hash(RequirePassword(password)),
                false, DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException("用户名已存在。");
        }

        foreach (Guid roleId in roleIds)
        {
            _store.EnsureUserRole(userId, roleId);
        }

        // Re-read from the store; the null-forgiving operator relies on the insert above having
        // succeeded.
        return _store.FindById(userId)!.Account;
    }

    public void ChangePassword(Guid actorUserId, Guid userId, string password)
    {
        // Users may change their own password without the user-management permission.
        if (actorUserId != userId)
        {
            RequirePermission(actorUserId, BuiltInAccountPermissions.UserManageCode);
        }

        // The password is not trimmed; it only has to be non-empty.
        _store.ChangePassword(userId, PasswordHasher.Hash(RequirePassword(password)), DateTimeOffset.UtcNow);
    }

    public void SetEnabled(Guid actorUserId, Guid userId, bool enabled)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.AccountStatusCode);
        _store.SetEnabled(userId, enabled);
    }

    public void DeleteUser(Guid actorUserId, Guid userId)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.UserManageCode);
        _store.Delete(userId);
    }

    public void AssignRole(Guid actorUserId, Guid userId, Guid roleId)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.UserManageCode);
        _store.EnsureUserRole(userId, roleId);
    }

    public void RemoveRole(Guid actorUserId, Guid userId, Guid roleId)
    {
        RequirePermission(actorUserId, BuiltInAccountPermissions.UserManageCode);
        _store.RemoveUserRole(userId, roleId);
    }

    public IReadOnlyList<UserLoginLog> ListLoginLogs(int maximumCount) => _store.ListLoginLogs(maximumCount);

    private void RequirePermission(Guid actorUserId, string permissionCode)
    {
        // Shared guard for every method that changes roles, users or status.
        if (!_store.HasPermission(actorUserId, permissionCode))
        {
            throw new UnauthorizedAccessException("当前用户没有此操作的权限。");
        }
    }

    /// <summary>
    /// Returns the trimmed text; what is the field label put in front of the error message.
    /// </summary>
    private static string RequireText(string value, string what)
    {
        string text = (value ?? string.Empty).Trim();
        return text.Length == 0 ? throw new ArgumentException(what + "不能为空。") : text;
    }

    private static string RequirePassword(string password) =>
        string.IsNullOrEmpty(password) ? throw new ArgumentException("密码不能为空。") : password;

    /// <summary>
    /// Used both for lookups and for the normalized name stored by TryInsert.
    /// </summary>
    private static string Normalize(string userName) =>
        userName.Trim().ToUpperInvariant();
}
