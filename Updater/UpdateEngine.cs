/*
 * Replaces the installed host application with a new version from a signed Setup executable, and
 * rolls back to a backup if the install or the first start fails. RunAsync wraps RunCoreAsync,
 * which runs these steps in order: it downloads and verifies the manifest and Setup while the old
 * host still runs, waits for the old host process to exit, and moves the application into a
 * timestamped backup under a work directory beside it. It then runs Setup in update mode, checks
 * the installed version files, and starts the new host with a token that the host must acknowledge
 * by writing a file. A second group of helpers extracts a zip package and builds a full or delta
 * payload, checked against hashed file manifests; they confine every relative path to its root and
 * refuse reparse points and the top-level Data and Updates folders. Progress goes to the optional
 * IProgress sink, and text goes to a daily log file in the work directory.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneRex.Updates;

internal sealed class UpdateEngine
{
    /// <summary>
    /// Time the old host gets to quit by itself after launching the updater, before any close
    /// request is sent; 5000 ms is 5 seconds, polled every 100 ms.
    /// </summary>
    private const int HostSelfExitGraceMs = 5000;
    /// <summary>
    /// Wait after CloseMainWindow; it is also reused as the wait after killing a timed-out Setup or
    /// a new host that never confirmed startup.
    /// </summary>
    private const int HostGracefulExitTimeoutMs = 10000;
    /// <summary>
    /// Wait after the forced kill of the old host; if the process is still alive after it,
    /// WaitForHostExit throws TimeoutException.
    /// </summary>
    private const int HostForcedExitTimeoutMs = 5000;
    /// <summary>
    /// Time the new host has to write its startup-token file: 60000 ms, which is one minute, polled
    /// every 250 ms.
    /// </summary>
    private const int StartupConfirmationTimeoutMs = 60000;
    /// <summary>
    /// 10 * 60000 = 600000 ms, ten minutes, applied through a token linked to the caller's
    /// cancellation.
    /// </summary>
    private const int SetupTimeoutMs = 10 * 60000;
    /// <summary>
    /// Shared cap on zip entries, payload-manifest file entries and delta delete-list entries.
    /// </summary>
    private const int MaximumArchiveEntries = 20000;
    /// <summary>
    /// 8 * 1024 * 1024 * 1024 = 8,589,934,592 bytes, the cap on the running sum of declared
    /// uncompressed entry lengths.
    /// </summary>
    private const long MaximumExpandedBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Name that the installed-version check, the payload-shape check and the new-host start all
    /// expect at the application root.
    /// </summary>
    private const string HostExecutableFileName = "SyneRex.exe";
    /// <summary>
    /// Read only by RestartOldHost, when the current executable name is absent from the application
    /// directory.
    /// </summary>
    private const string LegacyHostExecutableFileName = "VisionPickPlaceSTM32F103.exe";

    /// <summary>
    /// Records how the backup was taken, because RestoreBackup undoes each kind differently.
    /// </summary>
    private enum BackupMode
    {
        /// <summary>
        /// No backup exists; it is also set again after a failed in-place move has been reversed.
        /// </summary>
        None,
        /// <summary>
        /// The whole application directory was renamed to the backup path, so the application path
        /// must be recreated and Data moved back into it.
        /// </summary>
        WholeDirectory,
        /// <summary>
        /// Renaming the root was denied, so its top-level entries, except Data and Updates, were
        /// moved one by one into the backup directory.
        /// </summary>
        InPlace
    }

    /// <summary>
    /// Shape of package.json in an extracted package; PreparePayloadAsync compares it with the
    /// options, and it treats an empty PackageType as "full".
    /// </summary>
    private sealed class PackageMetadata
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("channel")]
        public string Channel { get; set; } = string.Empty;

        [JsonPropertyName("packageType")]
        public string PackageType { get; set; } = string.Empty;

        /// <summary>
        /// Version that a delta applies on top of; it is compared only when the options carry a
        /// BaseVersion.
        /// </summary>
        [JsonPropertyName("fromVersion")]
        public string FromVersion { get; set; } = string.Empty;
    }

    private readonly UpdaterOptions _options;
    private readonly string _appDirectory;
    /// <summary>
    /// Holds the live Updates folder inside the application, where the new host drops its startup
    /// confirmation file.
    /// </summary>
    private readonly string _updatesDirectory;
    /// <summary>
    /// Sibling of the application directory, keyed by a hash of its path; it holds the log, the
    /// Setup download, the result files, Backups and Failed-* copies.
    /// </summary>
    private readonly string _workDirectory;
    private readonly string _backupsDirectory;
    /// <summary>
    /// One file per local date, fixed at construction, so a run that crosses midnight keeps writing
    /// to the first day's file.
    /// </summary>
    private readonly string _logPath;
    private readonly IProgress<UpdateProgress>? _progress;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when the manifests
    /// are read.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Computes every path once. GetWorkDirectory throws when the application directory has no
    /// parent, such as a drive root. Nothing is created on disk until RunCoreAsync runs.
    /// </summary>
    internal UpdateEngine(
        UpdaterOptions options,
        IProgress<UpdateProgress>? progress = null)
    {
        _options = options;
        _progress = progress;
        _appDirectory = options.ApplicationDirectory;
        _updatesDirectory = Path.Combine(_appDirectory, "Updates");
        _workDirectory = GetWorkDirectory(_appDirectory);
        _backupsDirectory = Path.Combine(_workDirectory, "Backups");
        _logPath = Path.Combine(
            _workDirectory,
            $"updater-{DateTime.Now:yyyyMMdd}.log");
    }

    /// <summary>
    /// Reports Failed with zero counts and logs the message, then rethrows the original exception
    /// unchanged, so cancellation and timeouts still reach the caller with their own types.
    /// </summary>
    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RunCoreAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Report(new UpdateProgress(UpdateStage.Failed, 0, 0, ex.Message));
            Log($"Update failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// The order matters. Setup is fetched and verified while the old host still runs, so a
    /// download failure changes nothing on disk. The host must have exited before its files are
    /// moved. The backup must exist before Setup writes into the application directory.
    /// </summary>
    private async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        // Backups sit inside the work directory, which is outside the application directory, so
        // the whole application directory can be moved into a path under it.
        Directory.CreateDirectory(_workDirectory);
        Directory.CreateDirectory(_backupsDirectory);
        Log($"Update start: app={_appDirectory}, channel={_options.Channel}, " +
            $"version={_options.Version}, package=Setup");

        // An exception here is thrown before the try below, so no restore or restart runs and the
        // old host keeps running.
        string setupCopy = await DownloadAndValidateSetupAsync(
            cancellationToken);

        Report(new UpdateProgress(UpdateStage.ClosingHost));
        // This call returns once the host process is gone, or throws TimeoutException; that throw
        // is also outside the try, so nothing is moved or restored.
        WaitForHostExit();

        string? backupDirectory = null;
        BackupMode backupMode = BackupMode.None;
        try
        {
            Report(new UpdateProgress(UpdateStage.BackingUp));
            // The name comes from current-version.txt, so it must be built before anything is
            // moved out of the application directory.
            backupDirectory = CreateBackupPath();
            if (!Directory.Exists(_appDirectory))
            {
                throw new DirectoryNotFoundException(
                    $"Application directory not found: {_appDirectory}");
            }

            try
            {
                // One rename moves everything, Data and Updates included. Other failures of this
                // move, such as IOException, reach the outer catch while the backup path does not
                // exist, so only the old host is restarted.
                Directory.Move(_appDirectory, backupDirectory);
                backupMode = BackupMode.WholeDirectory;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only UnauthorizedAccessException leads to the in-place path; Data and Updates
                // are left where they are, so this mode never needs MovePreservedData.
                Log("The application root could not be renamed; falling back " +
                    $"to an in-place update. {ex.Message}");
                backupMode = BackupMode.InPlace;
                Directory.CreateDirectory(backupDirectory);
                try
                {
                    MoveProgramEntries(
                        _appDirectory,
                        backupDirectory,
                        skipProtectedRootDirectories: true);
                }
                catch
                {
                    // A partial move is undone by moving everything in the backup back. Clearing
                    // backupDirectory and the mode afterwards makes the outer catch skip a second
                    // restore and only restart the old host.
                    MoveProgramEntries(
                        backupDirectory,
                        _appDirectory,
                        skipProtectedRootDirectories: false);
                    TryDeleteDirectory(backupDirectory);
                    backupDirectory = null;
                    backupMode = BackupMode.None;
                    throw;
                }
            }

            try
            {
                // After a whole-directory rename the application path no longer exists. It is
                // recreated empty, and the user's Data folder is brought back from the backup so
                // Setup installs around it.
                if (backupMode == BackupMode.WholeDirectory)
                {
                    Directory.CreateDirectory(_appDirectory);
                    MovePreservedData(backupDirectory, _appDirectory);
                }
                await RunSetupAsync(setupCopy, cancellationToken);
                // Catches a Setup that reported success but left the host executable, the root
                // marker file or a matching current-version.txt missing.
                ValidateInstalledVersion();
                // The new host writes its confirmation file into Updates, so the folder must
                // exist; after a whole-directory rename it stayed in the backup, because
                // MovePreservedData moves only Data.
                Directory.CreateDirectory(_updatesDirectory);
            }
            catch
            {
                // The failed install copy is discarded. After this restore the backup directory
                // has normally gone, so the outer catch only restarts the old host.
                RestoreBackup(backupDirectory, backupMode, keepFailedVersion: false);
                throw;
            }

            bool startupOk;
            // This test switch skips starting the new host, so the rollback after a good install
            // can be exercised without a failing build.
            if (_options.ForceStartupFailureForTest)
            {
                Log("Local rollback test requested a simulated startup confirmation failure.");
                startupOk = false;
            }
            else
            {
                Report(new UpdateProgress(UpdateStage.ConfirmingStartup));
                startupOk = await StartAndConfirmNewHostAsync(cancellationToken);
            }
            // keepFailedVersion true keeps the rejected install as a Failed-* folder in the work
            // directory. The exception thrown next reaches the outer catch, which finds the backup
            // gone and restarts the old host.
            if (!startupOk)
            {
                RestoreBackup(backupDirectory, backupMode, keepFailedVersion: true);
                throw new InvalidOperationException(
                    "The new Dalbezo MotionPLC did not confirm startup; the previous version was restored.");
            }

            Log("New Dalbezo MotionPLC startup confirmed.");
            Report(new UpdateProgress(UpdateStage.Completed));
            // Keeps the backup just made plus the newest older one; every other App-* backup is
            // deleted.
            CleanupOldBackups(backupDirectory);
        }
        catch
        {
            // The outer catch restores only when a backup still exists. If one of the restores
            // above already moved the backup back, it no longer exists, and only the old host is
            // restarted.
            if (backupDirectory != null && Directory.Exists(backupDirectory))
            {
                // This branch is reached when the backup still exists, for example when
                // StartAndConfirmNewHostAsync itself throws because the process could not start or
                // the run was cancelled.
                RestoreBackup(backupDirectory, backupMode, keepFailedVersion: true);
                RestartOldHost();
            }
            else
            {
                RestartOldHost();
            }
            // Rethrows to RunAsync, which reports the Failed stage.
            throw;
        }
        finally
        {
            // The verified Setup is removed on success too. The next run must download and verify
            // again unless DownloadAndValidateSetupAsync's early return finds a matching file.
            TryDeleteFile(setupCopy);
        }
    }

    /// <summary>
    /// The signature is checked over the exact manifest bytes before parsing. The manifest must
    /// authorize this host version, and the channel's Setup package supplies the signed URL, size
    /// and SHA-256. A cached file that still verifies is reused. Otherwise the Setup is downloaded
    /// or resumed into a .partial file, checked and renamed. Returns the path of the verified file.
    /// </summary>
    private async Task<string> DownloadAndValidateSetupAsync(
        CancellationToken cancellationToken)
    {
        Report(new UpdateProgress(UpdateStage.CheckingManifest));
        Uri manifestUri = RequireHttpsUri(_options.ManifestUrl, "manifest URL");
        string canonicalManifestUrl = manifestUri.AbsoluteUri;
        // The signature URL is the canonical manifest URL with ".sig" appended, so a manifest at
        // .../manifest.json is paired with .../manifest.json.sig.
        Uri signatureUri = new(
            canonicalManifestUrl + ".sig");

        using HttpClient client = new()
        {
            Timeout = TimeSpan.FromMinutes(20)
        };

        Log($"Downloading signed manifest: {manifestUri}");
        byte[] manifestBytes = await client.GetByteArrayAsync(
            manifestUri,
            cancellationToken);
        string signature = await client.GetStringAsync(
            signatureUri,
            cancellationToken);
        // Nothing from the manifest is parsed or used unless its signature verifies.
        if (!UpdateSecurity.VerifyManifestSignature(
            manifestBytes,
            signature))
        {
            throw new InvalidDataException(
                "The update manifest signature is invalid.");
        }

        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(
            manifestBytes,
            _jsonOptions) ?? throw new InvalidDataException(
            "The update manifest is empty.");
        // The target is lowered first, so "Host" and "BOTH" are accepted the same as "host" and
        // "both".
        string target = manifest.UpdateTarget.ToLowerInvariant();
        // Accepts only schema 4, a target of host or both, and a host version equivalent to the
        // one this run was asked to install.
        if (manifest.SchemaVersion != 4 ||
            (target != "host" && target != "both") ||
            !UpdateVersion.AreEquivalent(
                manifest.HostVersion,
                _options.Version))
        {
            throw new InvalidDataException(
                "The signed manifest does not authorize the requested Host update.");
        }

        UpdatePackage package = manifest.GetSetupPackage(_options.Channel);
        Uri setupUri = RequireHttpsUri(package.Url, "Setup URL");
        // Requires a positive size, a hash that normalizes to 64 hex characters, and a URL path
        // ending in .exe. AbsolutePath excludes the query string, so "...?x.exe" does not pass.
        if (package.SizeBytes <= 0 ||
            UpdateSecurity.NormalizeSha256(package.Sha256).Length != 64 ||
            !setupUri.AbsolutePath.EndsWith(
                ".exe",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The signed Setup metadata is invalid.");
        }

        // Version 2.1.0 on channel stable gives Setup-2.1.0-stable.exe, so a retry of the same
        // update can find an earlier download.
        string setupPath = Path.Combine(
            _workDirectory,
            $"Setup-{_options.Version}-{_options.Channel}.exe");
        // A cached file is reused only after its size and hash are checked again. A file that
        // fails is deleted and downloaded afresh.
        if (File.Exists(setupPath) &&
            await VerifySetupAsync(setupPath, package, cancellationToken))
        {
            Report(new UpdateProgress(
                UpdateStage.Downloading,
                package.SizeBytes,
                package.SizeBytes));
            Log("Using the previously verified Setup download.");
            return setupPath;
        }
        TryDeleteFile(setupPath);

        string partialPath = setupPath + ".partial";
        // Example: the signed size is 1000 and 400 bytes remain from an earlier attempt, so a
        // range request from byte 400 is sent and counting starts at 400. A .partial file of 1000
        // or 1200 bytes is deleted and the download restarts at 0.
        long existingLength = File.Exists(partialPath)
            ? new FileInfo(partialPath).Length
            : 0L;
        // A .partial file at or beyond the signed size leaves nothing to resume, so the
        // download starts over.
        if (existingLength < 0 || existingLength >= package.SizeBytes)
        {
            TryDeleteFile(partialPath);
            existingLength = 0;
        }

        using HttpRequestMessage request = new(HttpMethod.Get, setupUri);
        if (existingLength > 0)
        {
            // An open-ended range, from existingLength to the end of the file.
            request.Headers.Range = new RangeHeaderValue(existingLength, null);
        }

        using HttpResponseMessage response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // Only a 206 reply is appended. A server that ignores Range answers 200 with the full
        // body, so the file is recreated and counting restarts at 0.
        bool append = existingLength > 0 &&
            response.StatusCode == HttpStatusCode.PartialContent;
        if (!append)
        {
            existingLength = 0;
        }

        using Stream source = await response.Content.ReadAsStreamAsync(
            cancellationToken);
        using FileStream destination = new(
            partialPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The resumed length is passed in, so the signed-size limit covers the whole file and not
        // just the newly fetched part.
        await CopySetupAsync(
            source,
            destination,
            package.SizeBytes,
            existingLength,
            cancellationToken);
        // The stream is flushed and closed before verification, because it was opened with
        // FileShare.None and VerifySetupAsync must reopen the file to hash it.
        await destination.FlushAsync(cancellationToken);
        destination.Close();

        Report(new UpdateProgress(UpdateStage.Verifying));
        // A hash or size mismatch deletes the .partial file, so the next run downloads from zero
        // and does not resume corrupt data.
        if (!await VerifySetupAsync(partialPath, package, cancellationToken))
        {
            TryDeleteFile(partialPath);
            throw new InvalidDataException(
                "The Setup size or SHA-256 verification failed.");
        }

        // The .exe name is reached only by a file that passed both checks, which is what the cache
        // lookup above relies on.
        File.Move(partialPath, setupPath, overwrite: true);
        Log("Setup download and SHA-256 verification succeeded.");
        return setupPath;
    }

    /// <summary>
    /// Copies in 1 MB chunks, counting from existingLength. It reports at the start, then at most
    /// every 200 ms and once on reaching the expected size. Example: expected 1000 and existing
    /// 400; 600 more bytes give a total of 1000, which is reported and accepted. If the server
    /// sends 700 instead, the total of 1100 throws after that chunk was written, and the next run
    /// deletes the oversized .partial file.
    /// </summary>
    internal async Task CopySetupAsync(
        Stream source,
        Stream destination,
        long expectedBytes,
        long existingLength,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[1024 * 1024];
        long total = existingLength;
        Report(new UpdateProgress(
            UpdateStage.Downloading,
            total,
            expectedBytes));
        Stopwatch progressClock = Stopwatch.StartNew();
        while (true)
        {
            int count = await source.ReadAsync(
                buffer.AsMemory(0, buffer.Length),
                cancellationToken);
            if (count == 0)
            {
                break;
            }
            await destination.WriteAsync(
                buffer.AsMemory(0, count),
                cancellationToken);
            total += count;
            // The check runs after the write, so excess bytes from the chunk are already in the
            // file when this throws.
            if (total > expectedBytes)
            {
                throw new InvalidDataException(
                    "The Setup download exceeded its signed size.");
            }
            // Throttles progress to about five reports a second, but the final byte count is
            // always reported.
            if (progressClock.ElapsedMilliseconds >= 200 ||
                total == expectedBytes)
            {
                Report(new UpdateProgress(
                    UpdateStage.Downloading,
                    total,
                    expectedBytes));
                progressClock.Restart();
            }
        }
        // A stream that ends early throws, and the shorter .partial file stays behind, so the next
        // run resumes from its length.
        if (total != expectedBytes)
        {
            throw new InvalidDataException(
                "The Setup download ended before its signed size.");
        }
    }

    /// <summary>
    /// The size check is cheap and runs first, so a file of the wrong length is rejected without
    /// being hashed.
    /// </summary>
    private static async Task<bool> VerifySetupAsync(
        string path,
        UpdatePackage package,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path) ||
            new FileInfo(path).Length != package.SizeBytes)
        {
            return false;
        }
        string actual = await UpdateSecurity.ComputeSha256Async(
            path,
            cancellationToken);
        return UpdateSecurity.Sha256Equals(actual, package.Sha256);
    }

    /// <summary>
    /// Rejects relative or malformed strings and any scheme other than https; the scheme is
    /// compared without regard to case.
    /// </summary>
    private static Uri RequireHttpsUri(string value, string description)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(
                uri.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The {description} must be absolute HTTPS.");
        }
        return uri;
    }

    /// <summary>
    /// Passes the mode, install directory, version and result-file path to Setup through
    /// environment variables. Success needs both exit code 0 and a line "result=0" in the result
    /// file. Throws TimeoutException after ten minutes, or rethrows cancellation.
    /// </summary>
    private async Task RunSetupAsync(
        string setupPath,
        CancellationToken cancellationToken)
    {
        Report(new UpdateProgress(UpdateStage.Installing));
        string resultPath = Path.Combine(
            _workDirectory,
            $"setup-result-{Guid.NewGuid():N}.txt");
        // The GUID in the name makes each run's result file unique, so this only clears a leftover
        // with the same name.
        TryDeleteFile(resultPath);
        ProcessStartInfo startInfo = new()
        {
            FileName = setupPath,
            WorkingDirectory = Path.GetDirectoryName(setupPath) ?? _workDirectory,
            UseShellExecute = false
        };
        // Environment variables reach the child process only with UseShellExecute false, which the
        // start info sets above.
        startInfo.Environment["SYNEREX_SETUP_MODE"] = "update";
        startInfo.Environment["SYNEREX_SETUP_INSTALL_DIR"] =
            _appDirectory;
        startInfo.Environment["SYNEREX_SETUP_VERSION"] =
            _options.Version;
        startInfo.Environment["SYNEREX_SETUP_RESULT_PATH"] = resultPath;
        Log("Starting the verified Setup in update mode.");
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(
                "The verified Setup could not be started.");
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the wait on either the caller's cancellation or the ten-minute
        // limit.
        timeout.CancelAfter(SetupTimeoutMs);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed, so any processes Setup started are ended with it.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(HostGracefulExitTimeoutMs);
            }
            // Caller cancellation is rethrown as is; any other cancellation here came from the
            // timeout and becomes TimeoutException.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            throw new TimeoutException(
                "Setup did not finish within the allowed time.");
        }

        string result;
        // The result file gets up to 10 seconds after exit to appear, polled every 100 ms. If it
        // is still missing, the text is empty, has no "result=0" line, and the install fails.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(resultPath) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100, cancellationToken);
        }
        result = File.Exists(resultPath)
            ? await File.ReadAllTextAsync(resultPath, cancellationToken)
            : string.Empty;
        TryDeleteFile(resultPath);
        // Splitting on both CR and LF with empty entries removed accepts CRLF and LF files alike.
        // A line must equal "result=0" apart from letter case, so surrounding spaces would not
        // match.
        string[] resultLines = result.Split(
            new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        if (process.ExitCode != 0 ||
            !resultLines.Any(line => string.Equals(
                line,
                "result=0",
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Setup did not report a successful installation. " +
                $"ExitCode={process.ExitCode}.");
        }
        Log("Setup completed successfully.");
    }

    /// <summary>
    /// The version file is trimmed before it is compared, so a trailing newline from Setup does not
    /// cause a failure.
    /// </summary>
    private void ValidateInstalledVersion()
    {
        string hostPath = Path.Combine(
            _appDirectory,
            HostExecutableFileName);
        string rootPath = Path.Combine(
            _appDirectory,
            "synerex.root");
        string currentVersionPath = Path.Combine(
            _appDirectory,
            "current-version.txt");
        if (!File.Exists(hostPath) ||
            !File.Exists(rootPath) ||
            !File.Exists(currentVersionPath) ||
            !UpdateVersion.AreEquivalent(
                File.ReadAllText(currentVersionPath).Trim(),
                _options.Version))
        {
            throw new InvalidDataException(
                "Setup completed but the installed Host version is invalid.");
        }
    }

    /// <summary>
    /// Escalates in three stages: 5 s for the host to exit by itself, then CloseMainWindow and 10 s
    /// more, then a tree kill and 5 s more, after which it throws. GetProcessById throws
    /// ArgumentException when no process has the recorded id, and that ends the wait as done.
    /// </summary>
    private void WaitForHostExit()
    {
        try
        {
            using Process process = Process.GetProcessById(
                _options.HostProcessId);
            if (WaitForHostExit(process, HostSelfExitGraceMs))
            {
                Log("Dalbezo MotionPLC exited normally.");
                return;
            }

            Log("Dalbezo MotionPLC did not exit after launching Updater; " +
                "requesting a graceful close.");
            try
            {
                // CloseMainWindow throws InvalidOperationException when the process has already
                // exited, which also counts as done.
                process.CloseMainWindow();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            if (WaitForHostExit(process, HostGracefulExitTimeoutMs))
            {
                Log("Dalbezo MotionPLC exited after the graceful close request.");
                return;
            }

            Log("Dalbezo MotionPLC still did not exit; terminating the old " +
                "process before replacing application files.");
            try
            {
                if (!process.HasExited)
                {
                    // HasExited is checked first, and an InvalidOperationException from Kill is
                    // ignored; the wait that follows decides the outcome either way.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }
            if (!WaitForHostExit(process, HostForcedExitTimeoutMs))
            {
                throw new TimeoutException(
                    "The old Dalbezo MotionPLC process could not be terminated.");
            }
            Log("The old Dalbezo MotionPLC process was terminated.");
        }
        catch (ArgumentException)
        {
            // The exact process has already exited.
        }
    }

    /// <summary>
    /// Polls instead of Process.WaitForExit(ms), which returns at once under Mono for a process
    /// it did not start, so the waits above would otherwise be skipped.
    /// </summary>
    private static bool WaitForHostExit(Process process, int timeoutMs)
    {
        // Returns true as soon as the process has exited, or false after timeoutMs; it can
        // overshoot by about one 100 ms sleep. Thread.Sleep blocks the calling thread for the
        // whole wait.
        Stopwatch clock = Stopwatch.StartNew();
        while (!process.HasExited && clock.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(100);
        }
        return process.HasExited;
    }

    /// <summary>
    /// Extracts a zip package into destination entry by entry. It limits the entry count and the
    /// summed declared sizes, and requires every resolved path to stay under destination.
    /// </summary>
    private void ExtractPackageSafely(string packagePath, string destination)
    {
        string destinationFull = Path.GetFullPath(destination)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator stops a sibling such as ...\Stage2 from matching the prefix
        // ...\Stage. An entry "../x" resolves outside the prefix and is rejected.
        string destinationPrefix = destinationFull + Path.DirectorySeparatorChar;
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count == 0 ||
            archive.Entries.Count > MaximumArchiveEntries)
        {
            throw new InvalidDataException(
                "The update archive entry count is invalid.");
        }
        long expandedBytes = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Uses each entry's declared uncompressed length. checked turns an overflowing sum
            // into OverflowException instead of wrapping to a small value.
            checked { expandedBytes += entry.Length; }
            if (expandedBytes > MaximumExpandedBytes)
            {
                throw new InvalidDataException(
                    "The expanded update archive is too large.");
            }
            string destinationPath = Path.GetFullPath(
                Path.Combine(destination, entry.FullName));
            if (!destinationPath.StartsWith(
                destinationPrefix,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The update archive contains an unsafe path.");
            }

            // Entries with an empty Name are directory entries, whose full names end in a slash,
            // so only the folder is created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            string? parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }
            // overwrite false makes a second entry with the same path throw, so a later entry
            // cannot replace an earlier file.
            entry.ExtractToFile(destinationPath, overwrite: false);
        }
    }

    /// <summary>
    /// Reads package.json from the staging directory and checks that its version, channel and type
    /// match this run. The full case returns the Payload folder after checking its shape and every
    /// file hash; the delta case builds the payload from the installed files.
    /// </summary>
    private async Task<string> PreparePayloadAsync(
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        byte[] metadataBytes = await File.ReadAllBytesAsync(
            Path.Combine(stagingDirectory, "package.json"),
            cancellationToken);
        PackageMetadata package = JsonSerializer.Deserialize<PackageMetadata>(
            metadataBytes,
            _jsonOptions)
            ?? throw new InvalidDataException("The package metadata is missing.");
        // Delta mode is chosen by whether the options name a base version, not by the package
        // itself; the package type then has to agree.
        bool isDelta = !string.IsNullOrWhiteSpace(_options.BaseVersion);
        string expectedPackageType = isDelta ? "delta" : "full";
        // Example: with BaseVersion "1.0" the expected type is "delta", and a package with no type
        // counts as "full", so the check below throws.
        string actualPackageType = string.IsNullOrWhiteSpace(
            package.PackageType)
            ? "full"
            : package.PackageType;
        // Version and channel are compared as plain text ignoring case, so they must match the
        // requested strings exactly apart from case. FromVersion is compared through
        // UpdateVersion.AreEquivalent.
        if (!string.Equals(
                package.Version,
                _options.Version,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                package.Channel,
                _options.Channel,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                actualPackageType,
                expectedPackageType,
                StringComparison.OrdinalIgnoreCase) ||
            (isDelta &&
                !UpdateVersion.AreEquivalent(
                    package.FromVersion,
                    _options.BaseVersion)))
        {
            throw new InvalidDataException(
                "The extracted package metadata does not match.");
        }

        if (isDelta)
        {
            return await BuildDeltaPayloadAsync(
                stagingDirectory,
                cancellationToken);
        }

        string payloadDirectory = Path.Combine(
            stagingDirectory,
            "Payload");
        EnsurePayloadShape(payloadDirectory);
        PayloadFileManifest manifest = ReadPayloadManifest(
            Path.Combine(stagingDirectory, "payload-manifest.json"),
            _options.Version);
        await VerifyPayloadAsync(
            payloadDirectory,
            manifest,
            cancellationToken);
        return payloadDirectory;
    }

    /// <summary>
    /// Steps in order: verify the installed files against the base manifest, copy them into
    /// Payload, apply the delete list, overlay the Changed folder, and verify the result against
    /// the target manifest. All changes happen inside the staging directory, so a failure leaves
    /// the application untouched.
    /// </summary>
    private async Task<string> BuildDeltaPayloadAsync(
        string stagingDirectory,
        CancellationToken cancellationToken)
    {
        PayloadFileManifest baseManifest = ReadPayloadManifest(
            Path.Combine(stagingDirectory, "base-manifest.json"),
            _options.BaseVersion);
        PayloadFileManifest targetManifest = ReadPayloadManifest(
            Path.Combine(stagingDirectory, "target-manifest.json"),
            _options.Version);
        // The installed files must match the base exactly, apart from Data and Updates, which the
        // walk skips, so a delta is applied only to a known starting state.
        await VerifyPayloadAsync(
            _appDirectory,
            baseManifest,
            cancellationToken);

        string payloadDirectory = Path.Combine(
            stagingDirectory,
            "Payload");
        Directory.CreateDirectory(payloadDirectory);
        // Copying uses overwrite false, so Payload must start empty; any existing file with the
        // same path throws IOException.
        CopyProgramFiles(_appDirectory, payloadDirectory);

        string deletePath = Path.Combine(stagingDirectory, "delete-list.json");
        byte[] deleteBytes = await File.ReadAllBytesAsync(
            deletePath,
            cancellationToken);
        // A JSON null, or an empty file that fails to parse, throws here; an empty array means
        // nothing is deleted.
        List<string> deletedPaths = JsonSerializer.Deserialize<List<string>>(
            deleteBytes,
            _jsonOptions)
            ?? throw new InvalidDataException(
            "The delta delete list is missing.");
        if (deletedPaths.Count > MaximumArchiveEntries)
        {
            throw new InvalidDataException(
                "The delta delete list is too large.");
        }
        // A repeated path, in any letter case, or a path under Data or Updates throws. Only files
        // are deleted: a path that names a folder, or that does not exist, is left alone.
        HashSet<string> seenDeletes = new(StringComparer.OrdinalIgnoreCase);
        foreach (string deletedPath in deletedPaths)
        {
            string relative = NormalizeRelativePath(
                payloadDirectory,
                deletedPath);
            if (!seenDeletes.Add(relative) ||
                IsProtectedRelativePath(relative))
            {
                throw new InvalidDataException(
                    "The delta delete list contains an invalid path.");
            }
            string fullPath = GetSafePath(payloadDirectory, relative);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        string changedRoot = Path.Combine(stagingDirectory, "Changed");
        if (!Directory.Exists(changedRoot))
        {
            throw new InvalidDataException(
                "The delta Changed directory is missing.");
        }
        // The path of each file under Changed becomes its path in Payload. Existing copies are
        // overwritten, and new folders are created as needed.
        foreach (string source in EnumerateFilesSafe(
            changedRoot,
            skipProtectedRootDirectories: false))
        {
            string relative = NormalizeRelativePath(
                changedRoot,
                Path.GetRelativePath(changedRoot, source));
            if (IsProtectedRelativePath(relative))
            {
                throw new InvalidDataException(
                    "The delta attempts to replace protected data.");
            }
            string destination = GetSafePath(payloadDirectory, relative);
            string? destinationParent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }
            File.Copy(source, destination, overwrite: true);
        }

        // The result must contain the host executable, must not contain Data or Updates, and must
        // match the target manifest file for file.
        EnsurePayloadShape(payloadDirectory);
        await VerifyPayloadAsync(
            payloadDirectory,
            targetManifest,
            cancellationToken);
        return payloadDirectory;
    }

    /// <summary>
    /// Checks only the header: schema 1, a version equivalent to expectedVersion, the same channel
    /// ignoring case, and between 1 and 20000 file entries.
    /// </summary>
    private PayloadFileManifest ReadPayloadManifest(
        string path,
        string expectedVersion)
    {
        byte[] bytes = File.ReadAllBytes(path);
        PayloadFileManifest manifest = JsonSerializer.Deserialize<PayloadFileManifest>(
            bytes,
            _jsonOptions)
            ?? throw new InvalidDataException(
            "The payload file manifest is missing.");
        if (manifest.SchemaVersion != 1 ||
            !UpdateVersion.AreEquivalent(
                manifest.Version,
                expectedVersion) ||
            !string.Equals(
                manifest.Channel,
                _options.Channel,
                StringComparison.OrdinalIgnoreCase) ||
            manifest.Files.Count == 0 ||
            manifest.Files.Count > MaximumArchiveEntries)
        {
            throw new InvalidDataException(
                "The payload file manifest header is invalid.");
        }
        return manifest;
    }

    /// <summary>
    /// Builds a lookup of normalized manifest paths. It then requires that the files on disk,
    /// skipping top-level Data and Updates, match it in number, name, size and SHA-256.
    /// </summary>
    private async Task VerifyPayloadAsync(
        string rootDirectory,
        PayloadFileManifest manifest,
        CancellationToken cancellationToken)
    {
        // The key comparer ignores case, so "Bin\App.dll" and "bin/app.dll" normalize to keys that
        // collide and count as a duplicate entry.
        Dictionary<string, PayloadFileEntry> expected = new(
            StringComparer.OrdinalIgnoreCase);
        foreach (PayloadFileEntry entry in manifest.Files)
        {
            string relative = NormalizeRelativePath(
                rootDirectory,
                entry.Path);
            if (IsProtectedRelativePath(relative) ||
                entry.SizeBytes < 0 ||
                UpdateSecurity.NormalizeSha256(entry.Sha256).Length != 64 ||
                !expected.TryAdd(relative, entry))
            {
                throw new InvalidDataException(
                    "The payload file manifest contains an invalid entry.");
            }
        }

        List<string> actualFiles = EnumerateFilesSafe(
            rootDirectory,
            skipProtectedRootDirectories: true).ToList();
        // The loop below walks only files present on disk, so this count check is what catches a
        // manifest entry whose file is missing.
        if (actualFiles.Count != expected.Count)
        {
            throw new InvalidDataException(
                "The payload file count does not match its manifest.");
        }
        foreach (string filePath in actualFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = NormalizeRelativePath(
                rootDirectory,
                Path.GetRelativePath(rootDirectory, filePath));
            if (!expected.TryGetValue(
                relativePath,
                out PayloadFileEntry? expectedFile))
            {
                throw new InvalidDataException(
                    "Unexpected payload file: " + relativePath);
            }
            FileInfo info = new(filePath);
            // Size is compared before hashing, so a file of the wrong length fails without being
            // read.
            if (info.Length != expectedFile.SizeBytes)
            {
                throw new InvalidDataException(
                    "Payload file size mismatch: " + relativePath);
            }
            string actualHash = await UpdateSecurity.ComputeSha256Async(
                filePath,
                cancellationToken);
            if (!UpdateSecurity.Sha256Equals(
                actualHash,
                expectedFile.Sha256))
            {
                throw new InvalidDataException(
                    "Payload file hash mismatch: " + relativePath);
            }
        }
    }

    /// <summary>
    /// The host executable must exist at the root. Data and Updates must not exist there as either
    /// a file or a folder, so a payload can never replace user data or the updates folder.
    /// </summary>
    private static void EnsurePayloadShape(string payloadDirectory)
    {
        if (!File.Exists(Path.Combine(
                payloadDirectory,
                HostExecutableFileName)))
        {
            throw new InvalidDataException(
                "The extracted package does not contain the Dalbezo MotionPLC executable.");
        }

        foreach (string protectedDirectoryName in new[] { "Data", "Updates" })
        {
            string path = Path.Combine(payloadDirectory, protectedDirectoryName);
            if (Directory.Exists(path) || File.Exists(path))
            {
                throw new InvalidDataException(
                    $"The update payload must not contain {protectedDirectoryName}.");
            }
        }
    }

    /// <summary>
    /// Copies every file under the source, skipping top-level Data and Updates (the second
    /// argument), and keeps relative paths. overwrite false makes an existing destination file
    /// throw.
    /// </summary>
    private static void CopyProgramFiles(
        string sourceDirectory,
        string destinationDirectory)
    {
        foreach (string filePath in EnumerateFilesSafe(
            sourceDirectory,
            true))
        {
            string relative = NormalizeRelativePath(
                sourceDirectory,
                Path.GetRelativePath(sourceDirectory, filePath));
            string destination = GetSafePath(destinationDirectory, relative);
            string? destinationParent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(destinationParent))
            {
                Directory.CreateDirectory(destinationParent);
            }
            File.Copy(filePath, destination, overwrite: false);
        }
    }

    /// <summary>
    /// The result is a lazy iterator, so a reparse-point exception is raised while the caller
    /// enumerates, not when this method is called. VerifyPayloadAsync calls ToList to walk
    /// everything before counting.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(
        string rootDirectory,
        bool skipProtectedRootDirectories)
    {
        return EnumerateFilesSafeRecursive(
            rootDirectory,
            rootDirectory,
            skipProtectedRootDirectories);
    }

    /// <summary>
    /// Yields the files of currentDirectory before recursing into its subdirectories. A symbolic
    /// link or junction throws instead of being followed, so enumeration cannot leave the root
    /// through a link.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafeRecursive(
        string rootDirectory,
        string currentDirectory,
        bool skipProtectedRootDirectories)
    {
        foreach (string filePath in Directory.EnumerateFiles(
            currentDirectory,
            "*",
            SearchOption.TopDirectoryOnly))
        {
            // Files themselves are never skipped as protected; only directories are tested against
            // the protected names below.
            FileAttributes fileAttributes = File.GetAttributes(filePath);
            if ((fileAttributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The payload contains a file reparse point.");
            }
            yield return filePath;
        }

        foreach (string subdirectory in Directory.EnumerateDirectories(
            currentDirectory,
            "*",
            SearchOption.TopDirectoryOnly))
        {
            FileAttributes attributes = File.GetAttributes(subdirectory);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The payload contains a directory reparse point.");
            }
            string relative = NormalizeRelativePath(
                rootDirectory,
                Path.GetRelativePath(rootDirectory, subdirectory));
            // The test uses the path relative to the root, so only top-level Data and Updates are
            // skipped; a nested Sub/Data has first segment Sub and is walked.
            if (skipProtectedRootDirectories &&
                IsProtectedRelativePath(relative))
            {
                continue;
            }
            foreach (string file in EnumerateFilesSafeRecursive(
                rootDirectory,
                subdirectory,
                skipProtectedRootDirectories))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Expects forward slashes, as produced by NormalizeRelativePath, or a bare name. A backslash
    /// path such as Data\x would not be recognized. An empty string gives no segment and returns
    /// false.
    /// </summary>
    private static bool IsProtectedRelativePath(string relativePath)
    {
        // Splitting into at most two parts isolates the first segment cheaply: "Data/x/y" gives
        // "Data".
        string first = relativePath.Split(
            '/',
            2,
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        return string.Equals(first, "Data", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(first, "Updates", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts separators to '/' and trims trailing slashes. "Bin\App.dll\" becomes "Bin/App.dll".
    /// </summary>
    private static string NormalizeRelativePath(
        string rootDirectory,
        string value)
    {
        string normalized = value
            .Replace('\\', '/')
            .TrimEnd('/');
        // Rejects an empty path, a leading slash, a rooted form such as "C:/x", and any empty, "."
        // or ".." segment; for example "a//b" has an empty segment.
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.StartsWith("/", StringComparison.Ordinal) ||
            Path.IsPathRooted(normalized) ||
            normalized.Split('/').Any(part =>
                string.IsNullOrWhiteSpace(part) ||
                part == "." ||
                part == ".."))
        {
            throw new InvalidDataException(
                "The payload contains an unsafe relative path.");
        }
        // Called only for the exception it throws when the path resolves outside the root; the
        // resolved path it returns is discarded.
        GetSafePath(rootDirectory, normalized);
        return normalized;
    }

    /// <summary>
    /// Resolves relativePath under rootDirectory and returns the full path, throwing if the result
    /// is not strictly inside the root.
    /// </summary>
    private static string GetSafePath(
        string rootDirectory,
        string relativePath)
    {
        string rootFull = Path.GetFullPath(rootDirectory)
            .TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        string candidateFull = Path.GetFullPath(Path.Combine(
            rootFull,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The root plus a separator is the required prefix, so the root itself and a sibling with
        // a longer name both fail; "x/../../y" under C:\P resolves to C:\y and is rejected.
        string prefix = rootFull + Path.DirectorySeparatorChar;
        if (!candidateFull.StartsWith(
            prefix,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The payload path escaped its root directory.");
        }
        return candidateFull;
    }

    /// <summary>
    /// Starts the new host with a fresh token and returns true once the file
    /// startup-&lt;token&gt;.ok appears in Updates. It returns false if the host exits first, or
    /// after one minute, in which case the process tree is killed.
    /// </summary>
    private async Task<bool> StartAndConfirmNewHostAsync(
        CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits with no dashes, safe to place in both a file name and
        // an argument.
        string token = Guid.NewGuid().ToString("N");
        string confirmationPath = Path.Combine(
            _updatesDirectory,
            "startup-" + token + ".ok");
        TryDeleteFile(confirmationPath);
        ProcessStartInfo startInfo = new()
        {
            FileName = Path.Combine(
                _appDirectory,
                HostExecutableFileName),
            WorkingDirectory = _appDirectory,
            UseShellExecute = true
        };
        startInfo.ArgumentList.Add("--post-update-token");
        startInfo.ArgumentList.Add(token);
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(
                "The new Dalbezo MotionPLC process could not be started.");

        DateTime deadline = DateTime.UtcNow.AddMilliseconds(
            StartupConfirmationTimeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file is checked before HasExited, so a host that writes the file and then exits
            // still counts as confirmed.
            if (File.Exists(confirmationPath))
            {
                TryDeleteFile(confirmationPath);
                return true;
            }
            // Exiting before confirming means failure, and the caller rolls back.
            if (process.HasExited)
            {
                return false;
            }
            await Task.Delay(250, cancellationToken);
        }

        // On timeout the unconfirmed host is killed, so RestoreBackup can move its files.
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(HostGracefulExitTimeoutMs);
        }
        return false;
    }

    /// <summary>
    /// Puts the previous version back at the application path. The installed version is moved aside
    /// to Failed-&lt;version&gt;-&lt;UTC yyyyMMddHHmmss&gt; in the work directory and deleted again
    /// unless keepFailedVersion is set. Any mode other than InPlace takes the rename path at the
    /// end.
    /// </summary>
    private void RestoreBackup(
        string backupDirectory,
        BackupMode backupMode,
        bool keepFailedVersion)
    {
        Report(new UpdateProgress(UpdateStage.RollingBack));
        Log("Rolling back to the previous Dalbezo MotionPLC version.");

        // In place, Data and Updates never left the application directory, so only program entries
        // are swapped in each direction.
        if (backupMode == BackupMode.InPlace)
        {
            string? failedCopy = null;
            if (Directory.Exists(_appDirectory))
            {
                failedCopy = Path.Combine(
                    _workDirectory,
                    $"Failed-{_options.Version}-{DateTime.UtcNow:yyyyMMddHHmmss}");
                Directory.CreateDirectory(failedCopy);
                MoveProgramEntries(
                    _appDirectory,
                    failedCopy,
                    skipProtectedRootDirectories: true);
            }
            MoveProgramEntries(
                backupDirectory,
                _appDirectory,
                skipProtectedRootDirectories: false);
            TryDeleteDirectory(backupDirectory);
            if (!keepFailedVersion && failedCopy != null)
            {
                TryDeleteDirectory(failedCopy);
            }
            return;
        }

        string? failedDirectory = null;
        // Rename path: the current Data folder goes back into the backup first, so user data
        // written since the backup returns with the old version.
        if (Directory.Exists(_appDirectory))
        {
            // Throws if both folders hold a non-empty Data. After a whole-directory backup, Data
            // was already moved out of the backup, so it normally has none.
            MovePreservedData(_appDirectory, backupDirectory);
            failedDirectory = Path.Combine(
                _workDirectory,
                $"Failed-{_options.Version}-{DateTime.UtcNow:yyyyMMddHHmmss}");
            // Failed-* lies inside the work directory, which TryDeleteDirectory requires before it
            // will delete anything.
            Directory.Move(_appDirectory, failedDirectory);
        }
        Directory.Move(backupDirectory, _appDirectory);
        if (!keepFailedVersion && failedDirectory != null)
        {
            TryDeleteDirectory(failedDirectory);
        }
    }

    /// <summary>
    /// Moves each top-level file or folder as a unit, creating the destination first. A same-named
    /// entry already at the destination makes the move throw.
    /// </summary>
    private static void MoveProgramEntries(
        string sourceDirectory,
        string destinationDirectory,
        bool skipProtectedRootDirectories)
    {
        Directory.CreateDirectory(destinationDirectory);
        foreach (string sourcePath in Directory.GetFileSystemEntries(
            sourceDirectory,
            "*",
            SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(sourcePath);
            // Bare names match IsProtectedRelativePath directly, so top-level Data and Updates are
            // skipped when requested.
            if (skipProtectedRootDirectories &&
                IsProtectedRelativePath(name))
            {
                continue;
            }
            // A reparse point throws, possibly after earlier entries were already moved; the
            // caller in RunCoreAsync reverses that partial move.
            FileAttributes attributes = File.GetAttributes(sourcePath);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The application contains a reparse point.");
            }
            string destinationPath = Path.Combine(destinationDirectory, name);
            if (Directory.Exists(sourcePath))
            {
                Directory.Move(sourcePath, destinationPath);
            }
            else
            {
                File.Move(sourcePath, destinationPath);
            }
        }
    }

    /// <summary>
    /// Moves Data from one application folder to the other. An empty target Data is removed so the
    /// move can take its name; a non-empty one throws, so neither copy is merged or overwritten.
    /// </summary>
    private static void MovePreservedData(
        string sourceApplicationDirectory,
        string destinationApplicationDirectory)
    {
        string sourceData = Path.Combine(sourceApplicationDirectory, "Data");
        if (!Directory.Exists(sourceData))
        {
            return;
        }
        string destinationData = Path.Combine(
            destinationApplicationDirectory,
            "Data");
        if (Directory.Exists(destinationData))
        {
            bool hasEntries = Directory.EnumerateFileSystemEntries(destinationData)
                .Any();
            if (hasEntries)
            {
                throw new InvalidOperationException(
                    "Both application versions contain a non-empty Data directory.");
            }
            Directory.Delete(destinationData);
        }
        Directory.Move(sourceData, destinationData);
    }

    /// <summary>
    /// Starts whichever host executable exists, current name first, then the legacy one. It does
    /// nothing if neither exists. The process is not waited on or confirmed.
    /// </summary>
    private void RestartOldHost()
    {
        string startupPath = Path.Combine(_appDirectory, HostExecutableFileName);
        if (!File.Exists(startupPath))
        {
            startupPath = Path.Combine(
                _appDirectory,
                LegacyHostExecutableFileName);
            if (!File.Exists(startupPath))
            {
                return;
            }
        }
        Process.Start(new ProcessStartInfo
        {
            FileName = startupPath,
            WorkingDirectory = _appDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Builds Backups/App-&lt;version&gt;-&lt;UTC yyyyMMddHHmmss&gt;; the "App-" prefix is what
    /// CleanupOldBackups matches.
    /// </summary>
    private string CreateBackupPath()
    {
        string currentVersionPath = Path.Combine(
            _appDirectory,
            "current-version.txt");
        string sourceVersion = File.Exists(currentVersionPath)
            ? File.ReadAllText(currentVersionPath).Trim()
            : "unknown";
        // Keeps only letters, digits, '-' and '.', so "1.2.3 (beta)" becomes "1.2.3beta"; a
        // version with none of these becomes "unknown".
        string safeSourceVersion = new(
            sourceVersion.Where(
                ch => char.IsLetterOrDigit(ch) ||
                    ch == '-' ||
                    ch == '.')
                .ToArray());
        if (string.IsNullOrWhiteSpace(safeSourceVersion))
        {
            safeSourceVersion = "unknown";
        }
        return Path.Combine(
            _backupsDirectory,
            $"App-{safeSourceVersion}-{DateTime.UtcNow:yyyyMMddHHmmss}");
    }

    /// <summary>
    /// Excludes the current backup, sorts the others by last write time, newest first, and deletes
    /// all but the first. Example: with current A and older B, C and D, where B is newest, C and D
    /// are deleted.
    /// </summary>
    private void CleanupOldBackups(string currentBackup)
    {
        DirectoryInfo root = new(_backupsDirectory);
        // ToArray takes the list before any deletion, so removing folders cannot disturb the
        // enumeration.
        foreach (DirectoryInfo directory in root.GetDirectories("App-*")
            .Where(directory => !string.Equals(
                directory.FullName,
                currentBackup,
                StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(directory => directory.LastWriteTimeUtc)
            .Skip(1)
            .ToArray())
        {
            TryDeleteDirectory(directory.FullName);
        }
    }

    /// <summary>
    /// Places the work folder in the application's parent, so it survives the application directory
    /// being renamed and is not inside the folder Setup installs into.
    /// </summary>
    private static string GetWorkDirectory(string applicationDirectory)
    {
        DirectoryInfo? parent = Directory.GetParent(applicationDirectory);
        if (parent == null)
        {
            throw new InvalidOperationException(
                "The application directory must have a parent directory.");
        }
        // Upper-casing the full path makes paths that differ only in letter case share one work
        // folder.
        string normalized = Path.GetFullPath(applicationDirectory)
            .ToUpperInvariant();
        byte[] bytes = Encoding.UTF8.GetBytes(normalized);
        // The first 12 hex characters of the SHA-256 give a fixed-length, path-safe suffix that
        // differs for different application paths.
        string hash = Convert.ToHexString(SHA256.HashData(bytes))[..12];
        return Path.Combine(parent.FullName, ".SyneRexUpdate-" + hash);
    }

    /// <summary>
    /// Deletes recursively only paths strictly inside the work directory; any other path is
    /// ignored. Failures are logged and never thrown, so cleanup cannot fail an update or a
    /// rollback.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The trailing separator stops the work directory itself, or a sibling with a longer
            // name, from passing the prefix test.
            string work = Path.GetFullPath(_workDirectory)
                .TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            if (full.StartsWith(work, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(full))
            {
                Directory.Delete(full, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Log($"Cleanup failed for {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Swallows every exception, so a file that cannot be deleted simply stays.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Does nothing when no progress sink was given.
    /// </summary>
    private void Report(UpdateProgress progress)
    {
        _progress?.Report(progress);
    }

    /// <summary>
    /// Appends one line stamped with local time to the millisecond. Any failure is swallowed, so
    /// logging can never abort an update.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            // The folder is recreated on each call, so logging works even if the work directory
            // was removed or not yet created.
            Directory.CreateDirectory(_workDirectory);
            File.AppendAllText(
                _logPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
