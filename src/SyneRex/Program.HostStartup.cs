/*
 * Starts the host. It prepares runtime folders, quits if the database connection fails, loads
 * localization and stored passwords, and sends unhandled exceptions to telemetry. It then
 * initializes accounts, requires a successful login and runs the machine management window on the
 * message loop. A well-formed --post-update-token argument makes the login form write a
 * confirmation file once it is shown.
 */
#nullable enable

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRex;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        AppPaths.EnsureRuntimeDirectories();

        var connection = DatabaseConnectionStartup.EnsureConnected();
        if (!connection) return;

        AppLocalization.Initialize();
        HostCentralDatabase.RemoveMigratedConfigurationFile(Path.Combine(AppPaths.DataDirectory, "configuration_password.json"));
        Velnetra.EspProvisioningTool.WifiPasswordStore.Load();
        using var telemetry = HostTelemetry.Shared;
        // The handler captures telemetry, which the using declaration disposes when Main ends.
        // ExceptionObject need not be an Exception, so the message falls back to fixed text and
        // the type to null.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            telemetry.ReportAndFlush(
                "fault",
                (eventArgs.ExceptionObject as Exception)?.Message ?? "Unhandled non-Exception fault",
                "HOST-UNHANDLED",
                3,
                new Dictionary<string, object?>
                {
                    ["exception_type"] = (eventArgs.ExceptionObject as Exception)?.GetType().FullName,
                    ["is_terminating"] = eventArgs.IsTerminating
                });
        telemetry.Report("host_opened");
        try
        {
            // 认证界面必须使用本地数据库中的同一账户体系。
            try
            {
                HostAccountContext.Initialize();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(
                    "用户数据库初始化失败：" + ex.Message,
                    "Host 登录",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Returning here still runs the finally block, so host_closed is reported even when
            // login fails or is cancelled.
            if (!AuthenticateLocalHost(TryGetPostUpdateToken(args))) return;

            using var machineManagementForm = new MachineManagementForm(); // <- 全程使用这个入口
            AppLocalization.Apply(machineManagementForm);
            Application.Run(machineManagementForm);                      // <- 进入消息循环
        }
        finally
        {
            telemetry.ReportAndFlush("host_closed");
        }
    }

    private static bool AuthenticateLocalHost(string? postUpdateToken)
    {
        using var loginForm = new UserLoginForm(HostAccountContext.Service);
        AppLocalization.Apply(loginForm);
        // The confirmation is written as soon as the login window appears, before any login result
        // is known.
        if (postUpdateToken is not null)
            loginForm.Shown += (_, _) => WritePostUpdateConfirmation(postUpdateToken);

        var dialogResult = loginForm.ShowDialog();
        // Cancel, closing the dialog, or OK without an authenticated user all end startup.
        if (dialogResult != DialogResult.OK || loginForm.AuthenticatedUser is null) return false;

        try
        {
            HostAccountContext.SetCurrentUser(loginForm.AuthenticatedUser);
            return true;
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                "登录失败：" + ex.Message,
                "Host 登录",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
    }

    private static string? TryGetPostUpdateToken(string[] args)
    {
        // The loop stops one short of the end so args[index + 1] always exists. The first matching
        // flag decides: 32 hex characters such as "ABCD…" give the lowercase token, and anything
        // else gives null.
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (!string.Equals(args[index], "--post-update-token", StringComparison.OrdinalIgnoreCase))
                continue;
            return args[index + 1].Length == 32 &&
                   args[index + 1].All(Uri.IsHexDigit)
                ? args[index + 1].ToLowerInvariant()
                : null;
        }

        return null;
    }

    private static void WritePostUpdateConfirmation(string token)
    {
        try
        {
            var path = AppPaths.GetUpdatePath($"startup-{token}.ok");
            // Writing to a uniquely named temp file and then moving it over the target means the
            // .ok file only ever appears with its full content; any failure is ignored.
            var temporary = path + $".{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temporary, "Dalbezo MotionPLC V" + Application.ProductVersion + " started");
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
        }
    }
}
