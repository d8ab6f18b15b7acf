namespace Dalbezo.Accounts;

using System.Globalization;
using Dalbezo.Data;
using Microsoft.Data.Sqlite;

internal sealed class SqliteUserAccountStore
{
    /// <summary>
    /// The column order is a contract with ReadStored, which reads these columns by ordinal 0 to
    /// 14. Moving or inserting a column here shifts every ordinal there. Callers append their own
    /// WHERE, ORDER BY or LIMIT clause after this text.
    /// </summary>
    private const string SelectColumns =
        """
        SELECT UserId,UserName,NormalizedUserName,PasswordAlgorithm,
               PasswordIterations,PasswordSalt,PasswordHash,IsBuiltIn,
               IsEnabled,FailedLoginCount,LockedUntilUtc,CreatedAtUtc,
               PasswordChangedAtUtc,LastLoginAtUtc,Revision
        FROM Users
        """;
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so Initialize can run this script on each start without
    /// error. For the same reason, an existing table, index or trigger keeps its old definition
    /// even if the text here changes. The triggers use RAISE(ABORT), which makes the offending
    /// statement fail with an SQLite error that reaches the calling method. The last trigger pins
    /// one fixed UserId/RoleId pair whose UserRoles row can never be deleted. LoginLogs uses ON
    /// DELETE SET NULL, so log rows outlive a deleted user and keep the user name in their own
    /// column.
    /// </summary>
    private const string SchemaSql =
        """
        PRAGMA journal_mode=WAL;
        CREATE TABLE IF NOT EXISTS Users (
            UserId TEXT PRIMARY KEY,
            UserName TEXT NOT NULL,
            NormalizedUserName TEXT NOT NULL UNIQUE,
            PasswordAlgorithm TEXT NOT NULL,
            PasswordIterations INTEGER NOT NULL,
            PasswordSalt BLOB NOT NULL,
            PasswordHash BLOB NOT NULL,
            IsBuiltIn INTEGER NOT NULL DEFAULT 0 CHECK(IsBuiltIn IN (0,1)),
            IsEnabled INTEGER NOT NULL DEFAULT 1 CHECK(IsEnabled IN (0,1)),
            FailedLoginCount INTEGER NOT NULL DEFAULT 0,
            LockedUntilUtc TEXT,
            CreatedAtUtc TEXT NOT NULL,
            PasswordChangedAtUtc TEXT NOT NULL,
            LastLoginAtUtc TEXT,
            Revision INTEGER NOT NULL DEFAULT 1);
        CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_NormalizedUserName
            ON Users(NormalizedUserName);
        CREATE TABLE IF NOT EXISTS UserUiPreferences (
            UserId TEXT PRIMARY KEY REFERENCES Users(UserId) ON DELETE CASCADE,
            UiLanguage TEXT NOT NULL CHECK(UiLanguage IN ('zh-CN','en-US')));
        CREATE TABLE IF NOT EXISTS LoginLogs (
            LoginLogId INTEGER PRIMARY KEY AUTOINCREMENT,
            UserId TEXT REFERENCES Users(UserId) ON DELETE SET NULL,
            UserName TEXT NOT NULL,
            LoginAtUtc TEXT NOT NULL,
            Result TEXT NOT NULL CHECK(Result IN
                ('Success','InvalidCredentials','Disabled')));
        CREATE INDEX IF NOT EXISTS IX_LoginLogs_LoginAtUtc
            ON LoginLogs(LoginAtUtc DESC);
        CREATE INDEX IF NOT EXISTS IX_LoginLogs_UserId
            ON LoginLogs(UserId,LoginAtUtc DESC);
        CREATE TABLE IF NOT EXISTS Roles (
            RoleId TEXT PRIMARY KEY,
            RoleCode TEXT NOT NULL UNIQUE,
            RoleName TEXT NOT NULL,
            IsSystem INTEGER NOT NULL DEFAULT 0 CHECK(IsSystem IN (0,1)),
            IsProtected INTEGER NOT NULL DEFAULT 0 CHECK(IsProtected IN (0,1)),
            CreatedAtUtc TEXT NOT NULL,
            Revision INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS Permissions (
            PermissionId TEXT PRIMARY KEY,
            PermissionCode TEXT NOT NULL UNIQUE,
            PermissionName TEXT NOT NULL,
            Description TEXT NOT NULL DEFAULT '',
            IsSystem INTEGER NOT NULL DEFAULT 0 CHECK(IsSystem IN (0,1)),
            CreatedAtUtc TEXT NOT NULL,
            Revision INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS RolePermissions (
            RoleId TEXT NOT NULL REFERENCES Roles(RoleId) ON DELETE CASCADE,
            PermissionId TEXT NOT NULL REFERENCES Permissions(PermissionId) ON DELETE CASCADE,
            GrantedAtUtc TEXT NOT NULL,
            PRIMARY KEY(RoleId,PermissionId));
        CREATE TABLE IF NOT EXISTS UserRoles (
            UserId TEXT NOT NULL REFERENCES Users(UserId) ON DELETE CASCADE,
            RoleId TEXT NOT NULL REFERENCES Roles(RoleId) ON DELETE CASCADE,
            AssignedAtUtc TEXT NOT NULL,
            PRIMARY KEY(UserId,RoleId));
        CREATE INDEX IF NOT EXISTS IX_UserRoles_RoleId ON UserRoles(RoleId);
        CREATE INDEX IF NOT EXISTS IX_RolePermissions_PermissionId
            ON RolePermissions(PermissionId);
        CREATE TRIGGER IF NOT EXISTS TR_Users_ProtectBuiltInDelete
        BEFORE DELETE ON Users
        WHEN OLD.IsBuiltIn=1
        BEGIN
            SELECT RAISE(ABORT,'内置 Administrator 禁止删除');
        END;
        CREATE TRIGGER IF NOT EXISTS TR_Users_ProtectBuiltInState
        BEFORE UPDATE OF IsBuiltIn,IsEnabled ON Users
        WHEN OLD.IsBuiltIn=1 AND (NEW.IsBuiltIn!=1 OR NEW.IsEnabled!=1)
        BEGIN
            SELECT RAISE(ABORT,'内置 Administrator 禁止停用或取消内置属性');
        END;
        CREATE TRIGGER IF NOT EXISTS TR_Roles_ProtectSuperAdministratorDelete
        BEFORE DELETE ON Roles
        WHEN OLD.RoleCode='SUPER_ADMINISTRATOR' OR OLD.IsProtected=1
        BEGIN
            SELECT RAISE(ABORT,'超级管理员角色禁止删除');
        END;
        CREATE TRIGGER IF NOT EXISTS TR_Roles_ProtectSuperAdministratorIdentity
        BEFORE UPDATE OF RoleCode,IsProtected ON Roles
        WHEN OLD.RoleCode='SUPER_ADMINISTRATOR'
             AND (NEW.RoleCode!='SUPER_ADMINISTRATOR' OR NEW.IsProtected!=1)
        BEGIN
            SELECT RAISE(ABORT,'超级管理员角色属性禁止修改');
        END;
        CREATE TRIGGER IF NOT EXISTS TR_UserRoles_ProtectBuiltInSuperAdministrator
        BEFORE DELETE ON UserRoles
        WHEN OLD.UserId='00000000-0000-0000-0000-000000000001'
             AND OLD.RoleId='00000000-0000-0000-0000-000000000101'
        BEGIN
            SELECT RAISE(ABORT,'内置超级管理员的角色禁止移除');
        END;
        """;

    /// <summary>
    /// Built once in the constructor and reused by Open for every connection. The store holds no
    /// other state.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Only validates the path, creates the folder and builds the connection string; no connection
    /// is opened here. A relative path is resolved against the process's current directory.
    /// ReadWriteCreate lets the first Open create the database file. ForeignKeys=true makes the
    /// cascade and SET NULL rules in the schema take effect.
    /// </summary>
    internal SqliteUserAccountStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("数据库路径不能为空。",
                nameof(databasePath));
        }

        string fullPath = Path.GetFullPath(databasePath);
        // The containing folder must exist before SQLite can create the file in it.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Roles are seeded before permissions because EnsureBuiltInPermissions inserts RolePermissions
    /// rows that point at the built-in role ids. With foreign keys on, those inserts would fail if
    /// the roles were missing. The whole sequence is idempotent and can run on every start.
    /// </summary>
    internal void Initialize()
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        // The schema text holds many statements, and a single ExecuteNonQuery runs all of them in
        // order.
        command.CommandText = SchemaSql;
        command.ExecuteNonQuery();
        EnsureBuiltInRoles(connection);
        EnsureBuiltInPermissions(connection);
    }

    /// <summary>
    /// The built-in codes come first in a fixed order, and every other role follows sorted by name
    /// without regard to case. For example, the roles OPERATOR, "beta", SUPER_ADMINISTRATOR and
    /// "Alpha" come back as SUPER_ADMINISTRATOR, OPERATOR, "Alpha", "beta".
    /// </summary>
    internal IReadOnlyList<AccountRole> ListRoles()
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT RoleId,RoleCode,RoleName,IsSystem,IsProtected,
                   CreatedAtUtc,Revision
            FROM Roles
            ORDER BY CASE RoleCode
                WHEN 'SUPER_ADMINISTRATOR' THEN 0
                WHEN 'ADMINISTRATOR' THEN 1
                WHEN 'OPERATOR' THEN 2
                ELSE 3 END, RoleName COLLATE NOCASE;
            """;
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        // An empty table gives an empty list, never null.
        List<AccountRole> roles = [];
        while (reader.Read())
        {
            roles.Add(ReadRole(reader));
        }

        return roles;
    }

    /// <summary>
    /// Returns null when the user has no preference row, because ExecuteScalar then yields null and
    /// the "as string" cast passes that through.
    /// </summary>
    internal string? GetUiLanguage(Guid userId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            "SELECT UiLanguage FROM UserUiPreferences WHERE UserId=$user";
        command.Parameters.AddWithValue("$user", userId.ToString("D"));
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// This is an upsert: the first call inserts the row and later calls only replace the language.
    /// A value outside the two codes allowed by the CHECK constraint makes SQLite reject the
    /// statement. A userId with no Users row fails the foreign key.
    /// </summary>
    internal void SetUiLanguage(Guid userId, string language)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO UserUiPreferences(UserId,UiLanguage) VALUES($user,$language)
            ON CONFLICT(UserId) DO UPDATE SET UiLanguage=excluded.UiLanguage;
            """;
        command.Parameters.AddWithValue("$user", userId.ToString("D"));
        command.Parameters.AddWithValue("$language", language);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists every permission sorted by code without regard to case. The rows are mapped by
    /// ReadPermission, so the column order must match its ordinals.
    /// </summary>
    internal IReadOnlyList<AccountPermission> ListPermissions()
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT PermissionId,PermissionCode,PermissionName,Description,
                   IsSystem,CreatedAtUtc,Revision
            FROM Permissions
            ORDER BY PermissionCode COLLATE NOCASE;
            """;
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        List<AccountPermission> permissions = [];
        while (reader.Read())
        {
            permissions.Add(ReadPermission(reader));
        }

        return permissions;
    }

    /// <summary>
    /// Lists only the permissions granted directly to this role through RolePermissions. The
    /// super-administrator bypass used by HasPermission is not applied, so that role lists just its
    /// stored grants. An unknown role id gives an empty list.
    /// </summary>
    internal IReadOnlyList<AccountPermission> ListPermissionsForRole(
        Guid roleId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT p.PermissionId,p.PermissionCode,p.PermissionName,
                   p.Description,p.IsSystem,p.CreatedAtUtc,p.Revision
            FROM RolePermissions rp
            JOIN Permissions p ON p.PermissionId=rp.PermissionId
            WHERE rp.RoleId=$role
            ORDER BY p.PermissionCode COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("$role",
            roleId.ToString("D"));
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        List<AccountPermission> permissions = [];
        while (reader.Read())
        {
            permissions.Add(ReadPermission(reader));
        }

        return permissions;
    }

    /// <summary>
    /// Creates a role that is neither system nor protected, so UpdateRoleName and DeleteRole can
    /// later act on it. The id is generated here and not taken from the caller.
    /// </summary>
    internal AccountRole CreateRole(string code, string name)
    {
        using DatabaseConnection connection = Open();
        Guid roleId = Guid.NewGuid();
        using (DatabaseCommand command = connection.CreateCommand())
        {
            command.CommandText =
                """
                INSERT INTO Roles
                    (RoleId,RoleCode,RoleName,IsSystem,IsProtected,CreatedAtUtc,Revision)
                VALUES($id,$code,$name,0,0,$now,1);
                """;
            command.Parameters.AddWithValue("$id", roleId.ToString("D"));
            command.Parameters.AddWithValue("$code", code);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$now", Format(DateTimeOffset.UtcNow));
            // Any error that DatabaseConnection.IsConstraintViolation recognises is rethrown as
            // InvalidOperationException. The original error is kept as the inner exception. Other
            // errors pass through unchanged.
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception exception) when
                (DatabaseConnection.IsConstraintViolation(exception))
            {
                throw new InvalidOperationException("角色代码已存在。",
                    exception);
            }
        }

        // Reads the new row back through ListRoles on a second connection, so the caller gets the
        // stored timestamp and revision. The row was just inserted with this id, so Single finds
        // exactly one match.
        return ListRoles().Single(role => role.RoleId == roleId);
    }

    /// <summary>
    /// The WHERE clause limits renames to roles that are neither system nor protected, and each
    /// rename increments Revision. The update count is 1 only for such a role, so an unknown id and
    /// a system role both end in the same exception.
    /// </summary>
    internal void UpdateRoleName(Guid roleId, string name)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE Roles
            SET RoleName=$name,Revision=Revision+1
            WHERE RoleId=$role AND IsSystem=0 AND IsProtected=0;
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$role",
            roleId.ToString("D"));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("系统角色不能改名。 ");
        }
    }

    /// <summary>
    /// Returns the roles assigned to the user, sorted by name without regard to case. A user with
    /// no assignments, or an unknown id, gives an empty list.
    /// </summary>
    internal IReadOnlyList<AccountRole> ListRolesForUser(Guid userId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT r.RoleId,r.RoleCode,r.RoleName,r.IsSystem,r.IsProtected,
                   r.CreatedAtUtc,r.Revision
            FROM UserRoles ur
            JOIN Roles r ON r.RoleId=ur.RoleId
            WHERE ur.UserId=$user
            ORDER BY r.RoleName COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("$user",
            userId.ToString("D"));
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        List<AccountRole> roles = [];
        while (reader.Read())
        {
            roles.Add(ReadRole(reader));
        }

        return roles;
    }

    /// <summary>
    /// Idempotent: assigning a role the user already has does nothing, and the original
    /// AssignedAtUtc is kept. Both ids must exist, or the foreign keys reject the insert.
    /// </summary>
    internal void EnsureUserRole(Guid userId, Guid roleId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO UserRoles(UserId,RoleId,AssignedAtUtc)
            VALUES($user,$role,$now)
            ON CONFLICT(UserId,RoleId) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$user", userId.ToString("D"));
        command.Parameters.AddWithValue("$role", roleId.ToString("D"));
        command.Parameters.AddWithValue("$now", Format(DateTimeOffset.UtcNow));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removing an assignment that does not exist is not an error, since the affected row count is
    /// never checked. Deleting the one pair guarded by the UserRoles trigger aborts with an SQLite
    /// error instead.
    /// </summary>
    internal void RemoveUserRole(Guid userId, Guid roleId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            "DELETE FROM UserRoles WHERE UserId=$user AND RoleId=$role;";
        command.Parameters.AddWithValue("$user", userId.ToString("D"));
        command.Parameters.AddWithValue("$role", roleId.ToString("D"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A user passes if any assigned role has the code SUPER_ADMINISTRATOR, whatever permissionCode
    /// is. Otherwise some assigned role must hold a permission whose code matches exactly, using
    /// SQLite's default case-sensitive comparison. For example, "machine.operate" does not match
    /// MACHINE.OPERATE. A user with no roles always gets false.
    /// </summary>
    internal bool HasPermission(Guid userId, string permissionCode)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT CASE WHEN EXISTS(
                SELECT 1
                FROM UserRoles ur
                JOIN Roles r ON r.RoleId=ur.RoleId
                WHERE ur.UserId=$user
                  AND (
                      r.RoleCode='SUPER_ADMINISTRATOR'
                      OR EXISTS(
                          SELECT 1
                          FROM RolePermissions rp
                          JOIN Permissions p ON p.PermissionId=rp.PermissionId
                          WHERE rp.RoleId=r.RoleId
                            AND p.PermissionCode=$permission)))
                THEN 1 ELSE 0 END;
            """;
        command.Parameters.AddWithValue("$user", userId.ToString("D"));
        command.Parameters.AddWithValue("$permission", permissionCode);
        // The CASE expression yields exactly 0 or 1, so the result is converted and compared with
        // 1.
        return Convert.ToInt32(command.ExecuteScalar(),
            CultureInfo.InvariantCulture) == 1;
    }

    /// <summary>
    /// This is an upsert keyed on PermissionCode, so registering the same code again updates its
    /// name and description instead of failing. IsSystem is sticky: a stored 1 stays 1 even when
    /// isSystem is false, while a stored 0 becomes 1 when isSystem is true. Each repeat
    /// registration increments Revision.
    /// </summary>
    internal AccountPermission RegisterPermission(
        string code,
        string name,
        string description,
        bool isSystem)
    {
        using DatabaseConnection connection = Open();
        // Used only when the code is new. On a conflict the existing row keeps its PermissionId,
        // so this Guid may never be stored.
        Guid permissionId = Guid.NewGuid();
        using (DatabaseCommand upsert = connection.CreateCommand())
        {
            upsert.CommandText =
                """
                INSERT INTO Permissions
                    (PermissionId,PermissionCode,PermissionName,Description,
                     IsSystem,CreatedAtUtc,Revision)
                VALUES($id,$code,$name,$description,$system,$now,1)
                ON CONFLICT(PermissionCode) DO UPDATE SET
                    PermissionName=excluded.PermissionName,
                    Description=excluded.Description,
                    IsSystem=CASE WHEN Permissions.IsSystem=1 THEN 1
                                  ELSE excluded.IsSystem END,
                    Revision=Permissions.Revision+1;
                """;
            upsert.Parameters.AddWithValue("$id",
                permissionId.ToString("D"));
            upsert.Parameters.AddWithValue("$code", code);
            upsert.Parameters.AddWithValue("$name", name);
            upsert.Parameters.AddWithValue("$description",
                description);
            upsert.Parameters.AddWithValue("$system",
                isSystem ? 1 : 0);
            upsert.Parameters.AddWithValue("$now",
                Format(DateTimeOffset.UtcNow));
            upsert.ExecuteNonQuery();
        }

        using DatabaseCommand query = connection.CreateCommand();
        // Reads the row back by code, not by the generated id, because after a conflict the stored
        // id differs from permissionId. This also returns the merged IsSystem and Revision values.
        query.CommandText =
            """
            SELECT PermissionId,PermissionCode,PermissionName,Description,
                   IsSystem,CreatedAtUtc,Revision
            FROM Permissions WHERE PermissionCode=$code;
            """;
        query.Parameters.AddWithValue("$code", code);
        using System.Data.Common.DbDataReader reader = query.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("权限保存失败。");
        }

        return ReadPermission(reader);
    }

    /// <summary>
    /// Granting is idempotent through DO NOTHING, and revoking a grant that does not exist deletes
    /// nothing without error. Both ids must exist for an insert, because of the foreign keys.
    /// </summary>
    internal void SetRolePermission(
        Guid roleId,
        Guid permissionId,
        bool granted)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        if (granted)
        {
            command.CommandText =
                """
                INSERT INTO RolePermissions(RoleId,PermissionId,GrantedAtUtc)
                VALUES($role,$permission,$now)
                ON CONFLICT(RoleId,PermissionId) DO NOTHING;
                """;
            // Bound only on the insert branch, because the DELETE text has no $now placeholder.
            command.Parameters.AddWithValue("$now",
                Format(DateTimeOffset.UtcNow));
        }
        else
        {
            command.CommandText =
                """
                DELETE FROM RolePermissions
                WHERE RoleId=$role AND PermissionId=$permission;
                """;
        }

        // Both branches use $role and $permission, so these are bound after the if/else.
        command.Parameters.AddWithValue("$role",
            roleId.ToString("D"));
        command.Parameters.AddWithValue("$permission",
            permissionId.ToString("D"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Only roles that are neither protected nor system can go. The SUPER_ADMINISTRATOR trigger
    /// also guards this inside SQLite. With foreign keys on, the delete cascades to that role's
    /// UserRoles and RolePermissions rows. Zero affected rows, whether from an unknown id or a
    /// system role, throws.
    /// </summary>
    internal void DeleteRole(Guid roleId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM Roles WHERE RoleId=$role AND IsProtected=0 AND IsSystem=0;
            """;
        command.Parameters.AddWithValue("$role",
            roleId.ToString("D"));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("角色不存在或该角色禁止删除。");
        }
    }

    /// <summary>
    /// The lookup is an exact comparison on the stored normalized name, so the caller must
    /// normalize the same way as when the user was inserted. Returns null when no row matches.
    /// </summary>
    internal StoredUserAccount? FindByName(string normalizedUserName)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            SelectColumns + " WHERE NormalizedUserName=$name LIMIT 1;";
        command.Parameters.AddWithValue("$name", normalizedUserName);
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadStored(reader) : null;
    }

    /// <summary>
    /// Same read path as FindByName, but keyed on the "D"-format UserId text. Returns null when no
    /// row matches.
    /// </summary>
    internal StoredUserAccount? FindById(Guid userId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            SelectColumns + " WHERE UserId=$id LIMIT 1;";
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadStored(reader) : null;
    }

    /// <summary>
    /// Built-in accounts sort first, then the rest by user name without regard to case.
    /// </summary>
    internal IReadOnlyList<UserAccount> List()
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            SelectColumns + " ORDER BY IsBuiltIn DESC, UserName COLLATE NOCASE;";
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        List<UserAccount> result = [];
        while (reader.Read())
        {
            // Only the account part is kept, so password material never leaves this method.
            result.Add(ReadStored(reader).Account);
        }

        return result;
    }

    /// <summary>
    /// Returns false, without throwing, when the normalized name is already taken, because DO
    /// NOTHING leaves zero rows affected. The conflict target covers only NormalizedUserName, so a
    /// clash on UserId still raises an error. A new user starts enabled, with zero failures, no
    /// lock, no last login and revision 1. CreatedAtUtc and PasswordChangedAtUtc are both set to
    /// now.
    /// </summary>
    internal bool TryInsert(
        Guid userId,
        string userName,
        string normalizedUserName,
        PasswordCredential credential,
        bool isBuiltIn,
        DateTimeOffset now)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO Users
                (UserId,UserName,NormalizedUserName,PasswordAlgorithm,
                 PasswordIterations,PasswordSalt,PasswordHash,IsBuiltIn,
                 IsEnabled,FailedLoginCount,LockedUntilUtc,CreatedAtUtc,
                 PasswordChangedAtUtc,LastLoginAtUtc,Revision)
            VALUES
                ($id,$name,$normalized,$algorithm,$iterations,$salt,$hash,
                 $builtIn,1,0,NULL,$now,$now,NULL,1)
            ON CONFLICT(NormalizedUserName) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        command.Parameters.AddWithValue("$name", userName);
        command.Parameters.AddWithValue("$normalized", normalizedUserName);
        AddCredentialParameters(command, credential);
        command.Parameters.AddWithValue("$builtIn", isBuiltIn ? 1 : 0);
        command.Parameters.AddWithValue("$now", Format(now));
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// The WHERE clause skips the update when both flags are already 1, so calling this on every
    /// start does not keep raising Revision. The new values are 1, so the built-in state trigger
    /// does not fire. An unknown id matches nothing and raises no error.
    /// </summary>
    internal void EnsureBuiltInEnabled(Guid userId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE Users
            SET IsBuiltIn=1,IsEnabled=1,Revision=Revision+1
            WHERE UserId=$id AND (IsBuiltIn=0 OR IsEnabled=0);
            """;
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Replacing the credential also clears the failure count and any lock. Zero affected rows
    /// means the user does not exist.
    /// </summary>
    internal void ChangePassword(
        Guid userId,
        PasswordCredential credential,
        DateTimeOffset now)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE Users
            SET PasswordAlgorithm=$algorithm,
                PasswordIterations=$iterations,
                PasswordSalt=$salt,
                PasswordHash=$hash,
                PasswordChangedAtUtc=$now,
                FailedLoginCount=0,
                LockedUntilUtc=NULL,
                Revision=Revision+1
            WHERE UserId=$id;
            """;
        AddCredentialParameters(command, credential);
        command.Parameters.AddWithValue("$now", Format(now));
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("用户不存在。");
        }
    }

    /// <summary>
    /// Disabling a built-in user is aborted by the built-in state trigger. Revision is incremented
    /// even when the flag already has the requested value.
    /// </summary>
    internal void SetEnabled(Guid userId, bool enabled)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            UPDATE Users
            SET IsEnabled=$enabled,Revision=Revision+1
            WHERE UserId=$id;
            """;
        command.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("用户不存在。");
        }
    }

    /// <summary>
    /// Deleting a built-in user is aborted by the delete trigger. The foreign keys cascade to
    /// UserRoles and UserUiPreferences, and set UserId to NULL on that user's LoginLogs rows. An
    /// unknown id matches no row and throws.
    /// </summary>
    internal void Delete(Guid userId)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Users WHERE UserId=$id;";
        command.Parameters.AddWithValue("$id", userId.ToString("D"));
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("用户不存在。");
        }
    }

    /// <summary>
    /// Counts every enabled row, built-in accounts included.
    /// </summary>
    internal int CountEnabled()
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Users WHERE IsEnabled=1;";
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The user update and the success log row are written in one transaction, so both are stored
    /// or neither is. If the user is missing, the exception leaves before Commit, and disposing the
    /// transaction rolls back.
    /// </summary>
    internal void RecordLogin(
        Guid userId,
        string userName,
        DateTimeOffset now)
    {
        using DatabaseConnection connection = Open();
        using System.Data.Common.DbTransaction transaction =
            connection.BeginTransaction();
        using (DatabaseCommand update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText =
                """
                UPDATE Users
                SET LastLoginAtUtc=$now,FailedLoginCount=0,LockedUntilUtc=NULL
                WHERE UserId=$id;
                """;
            update.Parameters.AddWithValue("$now", Format(now));
            update.Parameters.AddWithValue("$id", userId.ToString("D"));
            if (update.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("用户不存在。");
            }
        }

        // The log insert joins the same transaction. A command left without the transaction would
        // not run inside it.
        InsertLoginLog(connection, transaction, userId, userName, now,
            AuthenticationStatus.Success);
        transaction.Commit();
    }

    /// <summary>
    /// Writes a single log row outside any transaction and changes no counters. The result is
    /// stored by its enum name, and the CHECK constraint accepts only Success, InvalidCredentials
    /// and Disabled. A non-null userId without a Users row fails the foreign key.
    /// </summary>
    internal void RecordLoginAttempt(
        Guid? userId,
        string userName,
        DateTimeOffset now,
        AuthenticationStatus result)
    {
        using DatabaseConnection connection = Open();
        InsertLoginLog(connection, null, userId, userName, now, result);
    }

    internal void RecordFailedLogin(Guid? userId, string userName, DateTimeOffset now)
    {
        using DatabaseConnection connection = Open();
        using System.Data.Common.DbTransaction transaction =
            connection.BeginTransaction();
        // A known user's failure count goes up with the log row; an unknown name is only logged.
        if (userId is not null)
        {
            using DatabaseCommand update = connection.CreateCommand();
            // Enlists in the transaction so the counter change and the log row commit together.
            // The update count is not checked, so an id matching no row changes nothing here.
            update.Transaction = transaction;
            update.CommandText =
                "UPDATE Users SET FailedLoginCount=FailedLoginCount+1 WHERE UserId=$id;";
            update.Parameters.AddWithValue("$id", userId.Value.ToString("D"));
            update.ExecuteNonQuery();
        }

        // For a non-null userId with no Users row, this insert fails the foreign key, and the
        // uncommitted counter update is rolled back with it.
        InsertLoginLog(connection, transaction, userId, userName, now,
            AuthenticationStatus.InvalidCredentials);
        transaction.Commit();
    }

    /// <summary>
    /// Sorted by the autoincrement LoginLogId, that is by insertion order, not by LoginAtUtc. A
    /// count of 0 gives an empty list. SQLite treats a negative LIMIT as no limit, so -1 returns
    /// every row.
    /// </summary>
    internal IReadOnlyList<UserLoginLog> ListLoginLogs(int maximumCount)
    {
        using DatabaseConnection connection = Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT LoginLogId,UserId,UserName,LoginAtUtc,Result
            FROM LoginLogs
            ORDER BY LoginLogId DESC
            LIMIT $maximumCount;
            """;
        command.Parameters.AddWithValue("$maximumCount", maximumCount);
        using System.Data.Common.DbDataReader reader = command.ExecuteReader();
        List<UserLoginLog> logs = [];
        while (reader.Read())
        {
            // UserId is NULL for attempts logged without a user and for users deleted later. Those
            // rows get a null Guid, while the stored name is kept.
            logs.Add(new UserLoginLog(
                reader.GetInt64(0),
                reader.IsDBNull(1)
                    ? null
                    : Guid.Parse(reader.GetString(1)),
                reader.GetString(2),
                Parse(reader.GetString(3)),
                Enum.Parse<AuthenticationStatus>(reader.GetString(4))));
        }

        return logs;
    }

    /// <summary>
    /// Shared by the three login recording methods. A null transaction makes the insert commit on
    /// its own, as RecordLoginAttempt needs.
    /// </summary>
    private static void InsertLoginLog(
        DatabaseConnection connection,
        System.Data.Common.DbTransaction? transaction,
        Guid? userId,
        string userName,
        DateTimeOffset now,
        AuthenticationStatus result)
    {
        using DatabaseCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO LoginLogs(UserId,UserName,LoginAtUtc,Result)
            VALUES($user,$name,$now,$result);
            """;
        // A null Guid has to be passed as DBNull.Value for SQLite to store NULL.
        command.Parameters.AddWithValue("$user",
            userId is null ? DBNull.Value : userId.Value.ToString("D"));
        command.Parameters.AddWithValue("$name", userName);
        command.Parameters.AddWithValue("$now", Format(now));
        command.Parameters.AddWithValue("$result", result.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns and disposes the returned connection. busy_timeout and foreign_keys apply
    /// only to the connection they run on, so they are set after every open. With busy_timeout at
    /// 5000 ms, a locked database is retried for up to five seconds before the operation fails.
    /// </summary>
    private DatabaseConnection Open()
    {
        DatabaseConnection connection = new(_connectionString);
        connection.Open();
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// The ordinals follow SelectColumns. Columns 9 and 10, FailedLoginCount and LockedUntilUtc,
    /// are skipped, so neither value reaches the returned objects. A NULL in any column other than
    /// 13 makes its typed getter fail.
    /// </summary>
    private static StoredUserAccount ReadStored(System.Data.Common.DbDataReader reader)
    {
        Guid id = Guid.Parse(reader.GetString(0));
        string userName = reader.GetString(1);
        bool builtIn = reader.GetInt32(7) != 0;
        bool enabled = reader.GetInt32(8) != 0;
        DateTimeOffset created = Parse(reader.GetString(11));
        DateTimeOffset passwordChanged = Parse(reader.GetString(12));
        DateTimeOffset? lastLogin = reader.IsDBNull(13)
            ? null
            : Parse(reader.GetString(13));
        UserAccount account = new(
            id,
            userName,
            builtIn,
            enabled,
            created,
            passwordChanged,
            lastLogin,
            reader.GetInt64(14));
        // The salt and hash are BLOB columns, read through the indexer and cast to byte arrays.
        PasswordCredential credential = new(
            reader.GetString(3),
            reader.GetInt32(4),
            (byte[])reader[5],
            (byte[])reader[6]);
        return new StoredUserAccount(account, credential);
    }

    /// <summary>
    /// The ordinals match the seven-column SELECT lists in ListRoles and ListRolesForUser. Integer
    /// flags become bools by comparing with zero.
    /// </summary>
    private static AccountRole ReadRole(System.Data.Common.DbDataReader reader)
    {
        return new AccountRole(
            Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetInt32(3) != 0,
            reader.GetInt32(4) != 0,
            Parse(reader.GetString(5)),
            reader.GetInt64(6));
    }

    /// <summary>
    /// The ordinals match the seven-column SELECT lists used by the permission queries, including
    /// the read-back in RegisterPermission.
    /// </summary>
    private static AccountPermission ReadPermission(System.Data.Common.DbDataReader reader)
    {
        return new AccountPermission(
            Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetInt32(4) != 0,
            Parse(reader.GetString(5)),
            reader.GetInt64(6));
    }

    /// <summary>
    /// Upserts the three built-in roles by their fixed ids. The super-administrator row is forced
    /// back to its code, name and both flags, and its Revision rises on every run. The other two
    /// rows are reset to their code and name with IsSystem=1, leaving IsProtected and Revision as
    /// stored. If a different row already holds one of these codes, the UNIQUE RoleCode constraint
    /// fails the statement.
    /// </summary>
    private static void EnsureBuiltInRoles(DatabaseConnection connection)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using DatabaseCommand command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO Roles
                (RoleId,RoleCode,RoleName,IsSystem,IsProtected,CreatedAtUtc,Revision)
            VALUES($superId,'SUPER_ADMINISTRATOR','超级管理员',1,1,$now,1)
            ON CONFLICT(RoleId) DO UPDATE SET
                RoleCode='SUPER_ADMINISTRATOR',RoleName='超级管理员',
                IsSystem=1,IsProtected=1,Revision=Roles.Revision+1;

            INSERT INTO Roles
                (RoleId,RoleCode,RoleName,IsSystem,IsProtected,CreatedAtUtc,Revision)
            VALUES($adminId,'ADMINISTRATOR','管理员',1,0,$now,1)
            ON CONFLICT(RoleId) DO UPDATE SET
                RoleCode='ADMINISTRATOR',RoleName='管理员',IsSystem=1;

            INSERT INTO Roles
                (RoleId,RoleCode,RoleName,IsSystem,IsProtected,CreatedAtUtc,Revision)
            VALUES($operatorId,'OPERATOR','操作员',1,0,$now,1)
            ON CONFLICT(RoleId) DO UPDATE SET
                RoleCode='OPERATOR',RoleName='操作员',IsSystem=1;
            """;
        command.Parameters.AddWithValue("$superId",
            BuiltInAccountRoles.SuperAdministratorRoleId.ToString("D"));
        command.Parameters.AddWithValue("$adminId",
            BuiltInAccountRoles.AdministratorRoleId.ToString("D"));
        command.Parameters.AddWithValue("$operatorId",
            BuiltInAccountRoles.OperatorRoleId.ToString("D"));
        command.Parameters.AddWithValue("$now", Format(now));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Seeds the five built-in permissions on every start, but grants the default role permissions
    /// only on first initialization. This way, grants an administrator later revokes stay revoked
    /// after a restart.
    /// </summary>
    private static void EnsureBuiltInPermissions(DatabaseConnection connection)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool seedDefaults;
        using (DatabaseCommand count = connection.CreateCommand())
        {
            count.CommandText =
                """
                SELECT COUNT(*) FROM Permissions
                WHERE PermissionCode IN (
                    'MACHINE.OPERATE','MACHINE.CONFIGURE','USER.MANAGE',
                    'ROLE.MANAGE','ACCOUNT.STATUS');
                """;
            // seedDefaults is true only when none of the five codes exist yet. For example, a new
            // database counts 0 and gets the grants. A database that already has the permissions
            // counts 5 and skips them, even if some of those grants were later removed.
            seedDefaults = Convert.ToInt32(count.ExecuteScalar(),
                CultureInfo.InvariantCulture) == 0;
        }

        using DatabaseCommand command = connection.CreateCommand();
        // Each permission is upserted by its fixed id, and CreatedAtUtc and Revision are kept on
        // conflict. The last three inserts give OPERATOR MACHINE.OPERATE, and give ADMINISTRATOR
        // both MACHINE.OPERATE and MACHINE.CONFIGURE. Their SELECT produces no row when
        // $seedDefaults is 0, so nothing is inserted.
        command.CommandText =
            """
            INSERT INTO Permissions
                (PermissionId,PermissionCode,PermissionName,Description,
                 IsSystem,CreatedAtUtc,Revision)
            VALUES($operateId,'MACHINE.OPERATE','机器操作',
                   '运行、暂停、停止、复位及查看机器状态',1,$now,1)
            ON CONFLICT(PermissionId) DO UPDATE SET
                PermissionCode='MACHINE.OPERATE',PermissionName='机器操作',
                Description='运行、暂停、停止、复位及查看机器状态',IsSystem=1;

            INSERT INTO Permissions
                (PermissionId,PermissionCode,PermissionName,Description,
                 IsSystem,CreatedAtUtc,Revision)
            VALUES($configureId,'MACHINE.CONFIGURE','机器配置',
                   '修改程序、参数、模板、网络及机器数据库内容',1,$now,1)
            ON CONFLICT(PermissionId) DO UPDATE SET
                PermissionCode='MACHINE.CONFIGURE',PermissionName='机器配置',
                Description='修改程序、参数、模板、网络及机器数据库内容',IsSystem=1;

            INSERT INTO Permissions
                (PermissionId,PermissionCode,PermissionName,Description,
                 IsSystem,CreatedAtUtc,Revision)
            VALUES($userId,'USER.MANAGE','用户管理',
                   '新建、修改及删除用户',1,$now,1)
            ON CONFLICT(PermissionId) DO UPDATE SET
                PermissionCode='USER.MANAGE',PermissionName='用户管理',
                Description='新建、修改及删除用户',IsSystem=1;

            INSERT INTO Permissions
                (PermissionId,PermissionCode,PermissionName,Description,
                 IsSystem,CreatedAtUtc,Revision)
            VALUES($roleId,'ROLE.MANAGE','角色权限管理',
                   '新增角色并分配或撤销权限',1,$now,1)
            ON CONFLICT(PermissionId) DO UPDATE SET
                PermissionCode='ROLE.MANAGE',PermissionName='角色权限管理',
                Description='新增角色并分配或撤销权限',IsSystem=1;

            INSERT INTO Permissions
                (PermissionId,PermissionCode,PermissionName,Description,
                 IsSystem,CreatedAtUtc,Revision)
            VALUES($statusId,'ACCOUNT.STATUS','账号启用和禁止',
                   '启用或禁止账号登录，仅超级管理员可用',1,$now,1)
            ON CONFLICT(PermissionId) DO UPDATE SET
                PermissionCode='ACCOUNT.STATUS',PermissionName='账号启用和禁止',
                Description='启用或禁止账号登录，仅超级管理员可用',IsSystem=1;

            INSERT INTO RolePermissions(RoleId,PermissionId,GrantedAtUtc)
            SELECT $operatorRole,$operateId,$now WHERE $seedDefaults=1
            ON CONFLICT(RoleId,PermissionId) DO NOTHING;

            INSERT INTO RolePermissions(RoleId,PermissionId,GrantedAtUtc)
            SELECT $administratorRole,$operateId,$now WHERE $seedDefaults=1
            ON CONFLICT(RoleId,PermissionId) DO NOTHING;

            INSERT INTO RolePermissions(RoleId,PermissionId,GrantedAtUtc)
            SELECT $administratorRole,$configureId,$now WHERE $seedDefaults=1
            ON CONFLICT(RoleId,PermissionId) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$operateId",
            BuiltInAccountPermissions.MachineOperatePermissionId.ToString("D"));
        command.Parameters.AddWithValue("$configureId",
            BuiltInAccountPermissions.MachineConfigurePermissionId.ToString("D"));
        command.Parameters.AddWithValue("$userId",
            BuiltInAccountPermissions.UserManagePermissionId.ToString("D"));
        command.Parameters.AddWithValue("$roleId",
            BuiltInAccountPermissions.RoleManagePermissionId.ToString("D"));
        command.Parameters.AddWithValue("$statusId",
            BuiltInAccountPermissions.AccountStatusPermissionId.ToString("D"));
        command.Parameters.AddWithValue("$operatorRole",
            BuiltInAccountRoles.OperatorRoleId.ToString("D"));
        command.Parameters.AddWithValue("$administratorRole",
            BuiltInAccountRoles.AdministratorRoleId.ToString("D"));
        command.Parameters.AddWithValue("$seedDefaults",
            seedDefaults ? 1 : 0);
        command.Parameters.AddWithValue("$now", Format(now));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds the four credential fields under the parameter names used by both TryInsert and
    /// ChangePassword, so the SQL in both must keep these names.
    /// </summary>
    private static void AddCredentialParameters(
        DatabaseCommand command,
        PasswordCredential credential)
    {
        command.Parameters.AddWithValue("$algorithm", credential.Algorithm);
        command.Parameters.AddWithValue("$iterations", credential.Iterations);
        command.Parameters.AddWithValue("$salt", credential.Salt);
        command.Parameters.AddWithValue("$hash", credential.Hash);
    }

    /// <summary>
    /// The "O" format writes the full date and time with seven fractional digits and the UTC
    /// offset, so Parse can rebuild the same value. For equal offsets, such as the +00:00 that
    /// UtcNow produces, these strings sort in time order.
    /// </summary>
    private static string Format(DateTimeOffset value)
    {
        return value.ToString("O");
    }

    /// <summary>
    /// Reads the strings written by Format. RoundtripKind keeps the stored offset instead of
    /// converting to local time.
    /// </summary>
    private static DateTimeOffset Parse(string value)
    {
        return DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
    }
}
