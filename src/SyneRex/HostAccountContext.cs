/*
 * Tracks the logged-in account and answers permission checks for host buttons and user-maintenance
 * windows, backed by a user account service over the data directory's database. Initialize must
 * run before anything touches Service, which throws until then. SetCurrentUser resolves the
 * account's saved language, stores the user, and takes a permission snapshot synchronously.
 * HasUiPermission answers only from that in-memory snapshot, starting at most one background
 * refresh once it falls due. A revision counter, bumped on login and invalidation, makes any
 * refresh started earlier discard its result instead of overwriting newer state.
 */
namespace SyneRex;

/// <summary>Host 运行期间保存的已登录用户服务，供权限按钮和用户维护窗口使用。</summary>
internal static class HostAccountContext {
    private sealed record UiPermissions(
        Guid UserId,
        bool Configure,
        bool Operate,
        bool SuperAdministrator);

    private static Dalbezo.Accounts.UserAccountService? _service;
    /// <summary>
    /// Null until the first SetCurrentUser; tagged with a UserId so a snapshot belonging to another
    /// user is treated as no permission.
    /// </summary>
    private static UiPermissions? _uiPermissions;
    private static DateTime _uiPermissionsRefreshAfter;
    /// <summary>
    /// A 0/1 flag claimed with CompareExchange so only one background refresh runs at a time; the
    /// refresh clears it in its finally block.
    /// </summary>
    private static int _uiPermissionsRefreshing;
    /// <summary>
    /// Each background refresh captures this value and writes its snapshot only if it is still
    /// unchanged when the read finishes.
    /// </summary>
    private static int _uiPermissionsRevision;
    internal const int UiPermissionRefreshSeconds = 60;
    internal static Dalbezo.Accounts.UserAccountService Service => _service ?? throw new InvalidOperationException("用户服务尚未初始化。");
    internal static Dalbezo.Accounts.UserAccount? CurrentUser { get; private set; }

    internal static void Initialize() {
        _service ??= new Dalbezo.Accounts.UserAccountService(System.IO.Path.Combine(AppPaths.DataDirectory, "machine_farm.db"));
    }

    internal static void SetCurrentUser(Dalbezo.Accounts.UserAccount user) {
        ArgumentNullException.ThrowIfNull(user);
        // Null means this account has never saved a language, so a default is chosen and stored
        // once.
        string? savedLanguage = Service.GetUiLanguage(user.UserId);
        if (savedLanguage is null) {
            // 每个账号独立保存语言；首次登录时内置账号沿用当前英文界面，其余账号默认中文。
            savedLanguage = user.IsBuiltIn && AppLocalization.CurrentLanguage == AppUiLanguage.English
                ? "en-US"
                : "zh-CN";
            Service.SetUiLanguage(user.UserId, savedLanguage);
        }
        CurrentUser = user;
        // Bumped before the new snapshot is stored so a refresh still running for the previous
        // user or revision cannot overwrite it.
        Interlocked.Increment(ref _uiPermissionsRevision);
        _uiPermissions = ReadUiPermissions(user.UserId);
        _uiPermissionsRefreshAfter = DateTime.UtcNow.AddSeconds(UiPermissionRefreshSeconds);
        AppLocalization.SetLanguageCode(savedLanguage, persist: true);
    }

    internal static void SaveLanguagePreference(AppUiLanguage language) {
        var user = CurrentUser;
        if (user is not null) {
            Service.SetUiLanguage(user.UserId, language == AppUiLanguage.English ? "en-US" : "zh-CN");
        }
    }

    internal static bool HasPermission(string permissionCode) =>
        CurrentUser is not null && Service.HasPermission(CurrentUser.UserId, permissionCode);

    /// <summary>后台量产按钮只读取内存中的授权快照，绝不占用 UI 线程。</summary>
    internal static bool HasUiPermission(string permissionCode) {
        var user = CurrentUser;
        if (user is null) {
            return false;
        }
        var permissions = Volatile.Read(ref _uiPermissions);
        // Once due, for example 60 seconds after login, a refresh starts but this call still
        // answers from the old snapshot; the new one is seen only by later calls.
        if (DateTime.UtcNow >= _uiPermissionsRefreshAfter &&
            Interlocked.CompareExchange(ref _uiPermissionsRefreshing, 1, 0) == 0) {
            _ = RefreshUiPermissionsAsync(user.UserId, Volatile.Read(ref _uiPermissionsRevision));
        }
        // A missing snapshot or one for a different user yields false, and so does any code other
        // than the two listed.
        if (permissions?.UserId != user.UserId) {
            return false;
        }
        return permissionCode switch {
            "MACHINE.CONFIGURE" => permissions.Configure,
            "MACHINE.OPERATE" => permissions.Operate,
            _ => false
        };
    }

    internal static bool IsUiSuperAdministrator =>
        HasUiPermission("MACHINE.CONFIGURE") &&
        (Volatile.Read(ref _uiPermissions)?.SuperAdministrator ?? false);

    internal static void InvalidateUiPermissions() {
        Interlocked.Increment(ref _uiPermissionsRevision);
        // MinValue makes the refresh due immediately, and the following call starts it unless one
        // is already running; the old snapshot stays in use until that refresh completes.
        _uiPermissionsRefreshAfter = DateTime.MinValue;
        _ = HasUiPermission("MACHINE.CONFIGURE");
    }

    private static UiPermissions ReadUiPermissions(Guid userId) =>
        new(
            userId,
            Service.HasPermission(userId, "MACHINE.CONFIGURE"),
            Service.HasPermission(userId, "MACHINE.OPERATE"),
            Service.IsSuperAdministrator(userId));

    private static async Task RefreshUiPermissionsAsync(Guid userId, int revision) {
        try {
            // The database read runs on the thread pool so the UI thread never waits for it.
            var permissions = await Task.Run(() => ReadUiPermissions(userId)).ConfigureAwait(false);
            var user = CurrentUser;
            if (user?.UserId == userId && revision == Volatile.Read(ref _uiPermissionsRevision)) {
                Volatile.Write(ref _uiPermissions, permissions);
            }
        } catch {
            // 读取用户库失败时收回界面授权快照；该后台读取不向调用方抛出异常。
            var user = CurrentUser;
            if (user?.UserId == userId && revision == Volatile.Read(ref _uiPermissionsRevision)) {
                Volatile.Write(ref _uiPermissions, new UiPermissions(userId, false, false, false));
            }
        } finally {
            // If the revision changed mid-read, the refresh time stays at MinValue so the next
            // check reads again for the newer state.
            _uiPermissionsRefreshAfter = revision == Volatile.Read(ref _uiPermissionsRevision)
                ? DateTime.UtcNow.AddSeconds(UiPermissionRefreshSeconds)
                : DateTime.MinValue;
            Volatile.Write(ref _uiPermissionsRefreshing, 0);
        }
    }
}
