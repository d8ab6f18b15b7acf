/*
 * Keeps a local SQLite store of approved machines, their communication channels, UART port
 * bindings, an approval audit trail and a command journal. The constructor resolves the data
 * directory, builds a connection string and creates or updates the schema, so later calls can
 * assume the tables exist. Public methods that touch the database take the shared lock and open a
 * fresh connection. Approval changes run in one transaction together with their ApprovalAudit row.
 * Machines are keyed by a generated GUID and identified by a normalized 24-hex-digit MCU UID.
 * Channels are keyed by type plus a normalized hardware key and point at one machine, and Wi-Fi
 * channels are never stored as trusted.
 */
using System.Globalization;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Dalbezo.Data;

namespace SyneRex;

/// <summary>
/// All database work inside an instance, including the constructor's schema setup, is serialized
/// through _sync, so calls on the same instance never interleave statements or transactions.
/// </summary>
internal sealed class MachineFarmRepository : IMachineFarmStore
{
    /// <summary>
    /// Written to Machines.ApprovalState. Revocation writes 0, and every approved-only query
    /// filters on this value.
    /// </summary>
    private const int ApprovalApproved = 1;
    /// <summary>
    /// Written to MachineChannels.TrustState. Removing trust writes 0, and channel lookups require
    /// this value together with Enabled = 1.
    /// </summary>
    private const int TrustTrusted = 1;
    /// <summary>
    /// The channel type strings are written verbatim to MachineChannels.ChannelType. The C# checks
    /// compare them ignoring case, while the SQL lookups match the stored text exactly.
    /// </summary>
    internal const string WifiChannelType = "WifiTcp";
    internal const string BluetoothChannelType = "BluetoothLe";
    internal const string LocalComChannelType = "LocalCom";
    /// <summary>
    /// Absolute directory that holds machine_farm.db, fixed at construction.
    /// </summary>
    private readonly string _dataDirectory;
    private readonly string _databasePath;
    private readonly string _connectionString;
    private readonly object _sync = new();

    internal MachineFarmRepository(string? dataDirectory = null)
    {
        // A null argument falls back to AppPaths.DataDirectory, and a relative path becomes
        // absolute. The directory is created before SQLite tries to open a file inside it.
        _dataDirectory = Path.GetFullPath(dataDirectory ?? AppPaths.DataDirectory);
        _databasePath = Path.Combine(_dataDirectory, "machine_farm.db");
        Directory.CreateDirectory(_dataDirectory);

        // ReadWriteCreate lets the first open create the file. ForeignKeys enforces the REFERENCES
        // clauses, so a channel or UART binding row cannot point at a missing machine.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        }.ToString();

        // Schema setup runs synchronously here, so a failure to open or upgrade the database
        // surfaces as a constructor exception.
        InitializeSchema();
    }

    public bool TryGetApprovedChannel(
        string channelType,
        string hardwareIdentity,
        out ApprovedMachineRecord? record)
    {
        // Wi-Fi rows are disabled on every start and never written as trusted, so a Wi-Fi lookup
        // fails here without touching the database.
        if (string.Equals(channelType, WifiChannelType, StringComparison.OrdinalIgnoreCase))
        {
            record = null;
            return false;
        }

        // The identity is normalized the same way as at approval, so 'com-3' matches a stored
        // 'COM3'. An identity with no letters or digits throws ArgumentException before the lock
        // is taken.
        var normalizedHardwareKey = NormalizeHardwareKey(hardwareIdentity);
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // A hit needs a trusted, enabled channel whose owning machine is approved. A forgotten
            // channel or a revoked machine both make the method return false.
            command.CommandText =
                """
                SELECT m.MachineId, c.ChannelId, c.HardwareKey,
                       m.McuUid, m.DisplayName
                FROM MachineChannels c
                JOIN Machines m ON m.MachineId = c.MachineId
                WHERE c.ChannelType = $type
                  AND c.HardwareKey = $key
                  AND c.TrustState = $trusted
                  AND c.Enabled = 1
                  AND m.ApprovalState = $approved
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$type", channelType);
            command.Parameters.AddWithValue("$key", normalizedHardwareKey);
            command.Parameters.AddWithValue("$trusted", TrustTrusted);
            command.Parameters.AddWithValue("$approved", ApprovalApproved);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                record = null;
                return false;
            }

            // The SELECT column order must match the ordinal reads in ReadApprovedRecord.
            record = ReadApprovedRecord(reader);
            return true;
        }
    }

    public bool TryFindApprovedMachineByUid(
        string mcuUniqueId,
        out FarmMachineRecord? record)
    {
        // Anything that does not reduce to exactly 24 hex digits counts as no UID, so the method
        // returns false without querying.
        var normalizedUid = NormalizeMcuUid(mcuUniqueId);
        if (normalizedUid is null)
        {
            record = null;
            return false;
        }

        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // The LEFT JOIN keeps machines with no enabled channels, and their channel list
            // becomes an empty string. The scalar subquery returns the GatewayMac of the most
            // recently seen trusted, enabled BLE channel, or NULL if there is none. For example,
            // enabled LocalCom and BluetoothLe rows give a list such as 'LocalCom + BluetoothLe',
            // in no guaranteed order.
            command.CommandText =
                """
                SELECT m.MachineId, m.McuUid, m.DisplayName,
                       m.FirstSeenAt, m.LastSeenAt,
                       COALESCE(GROUP_CONCAT(c.ChannelType, ' + '), ''),
                       (SELECT bc.GatewayMac
                        FROM MachineChannels bc
                        WHERE bc.MachineId = m.MachineId
                          AND bc.ChannelType = $bluetoothType
                          AND bc.TrustState = $trusted
                          AND bc.Enabled = 1
                        ORDER BY bc.LastSeenAt DESC
                        LIMIT 1)
                FROM Machines m
                LEFT JOIN MachineChannels c
                    ON c.MachineId = m.MachineId AND c.Enabled = 1
                WHERE m.McuUid = $uid AND m.ApprovalState = $approved
                GROUP BY m.MachineId
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$uid", normalizedUid);
            command.Parameters.AddWithValue("$approved", ApprovalApproved);
            command.Parameters.AddWithValue("$bluetoothType", BluetoothChannelType);
            command.Parameters.AddWithValue("$trusted", TrustTrusted);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                record = null;
                return false;
            }

            // The seven selected columns are parsed in order by ReadFarmMachine.
            record = ReadFarmMachine(reader);
            return true;
        }
    }

    public ApprovedMachineRecord ApproveMachine(string displayName, string mcuUniqueId)
    {
        // A missing or malformed UID throws before any database work, so this method never creates
        // a Machines row without a UID.
        var normalizedUid = NormalizeMcuUid(mcuUniqueId)
            ?? throw new ArgumentException("MCU UID 不能为空。", nameof(mcuUniqueId));
        // A blank display name falls back to the normalized UID.
        var normalizedName = string.IsNullOrWhiteSpace(displayName)
            ? normalizedUid
            : displayName.Trim();
        // One round-trip timestamp is shared by the machine row and its audit entry.
        var now = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // FindMachineByUid ignores ApprovalState, so a machine revoked earlier is found again
            // and re-approved under its old MachineId, keeping its channels, bindings and audit
            // history linked.
            var machineId = FindMachineByUid(connection, transaction, normalizedUid) ?? Guid.NewGuid();
            // An id found by UID always exists, so the insert branch runs only when a new GUID was
            // generated.
            if (!MachineExists(connection, transaction, machineId))
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO Machines
                        (MachineId, McuUid, DisplayName, ApprovalState,
                         FirstSeenAt, LastSeenAt, RowVersion)
                    VALUES
                        ($id, $uid, $name, $approved, $now, $now, 1);
                    """;
                command.Parameters.AddWithValue("$id", machineId.ToString("D"));
                command.Parameters.AddWithValue("$uid", normalizedUid);
                command.Parameters.AddWithValue("$name", normalizedName);
                command.Parameters.AddWithValue("$approved", ApprovalApproved);
                command.Parameters.AddWithValue("$now", now);
                command.ExecuteNonQuery();
            }
            else
            {
                // This branch renames and re-approves the machine, and bumps RowVersion on every
                // approval even when nothing else changed.
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    UPDATE Machines
                    SET DisplayName = $name,
                        ApprovalState = $approved,
                        LastSeenAt = $now,
                        RowVersion = RowVersion + 1
                    WHERE MachineId = $id;
                    """;
                command.Parameters.AddWithValue("$name", normalizedName);
                command.Parameters.AddWithValue("$approved", ApprovalApproved);
                command.Parameters.AddWithValue("$now", now);
                command.Parameters.AddWithValue("$id", machineId.ToString("D"));
                command.ExecuteNonQuery();
            }

            // The audit row is written in the same transaction, so a failed insert also discards
            // the approval. ChannelId is null because no channel is involved.
            InsertAudit(connection, transaction, machineId, null, "Approve", "批准 MCU UID；ESP 仅作为可更换通信通道", now);
            transaction.Commit();
            // The returned record has no channel id, and its hardware-key slot holds 'MCU:'
            // followed by the UID, so UID U gives 'MCU:U'.
            return new ApprovedMachineRecord(machineId, null, "MCU:" + normalizedUid, normalizedUid, normalizedName);
        }
    }

    public ApprovedMachineRecord ApproveChannel(
        string channelType,
        string hardwareIdentity,
        string displayName,
        string? mcuUniqueId,
        string? peerMacAddress = null)
    {
        // Plain approval throws instead of moving a channel that is already bound to a machine
        // with a different UID.
        return ApproveChannelCore(channelType, hardwareIdentity, displayName, mcuUniqueId, false, peerMacAddress);
    }

    public ApprovedMachineRecord ReassignChannel(
        string channelType,
        string hardwareIdentity,
        string displayName,
        string mcuUniqueId)
    {
        // Only LocalCom and BluetoothLe, compared case-insensitively, may be reassigned. Any other
        // type throws before the store is touched.
        if (!string.Equals(channelType, LocalComChannelType, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(channelType, BluetoothChannelType, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("仅 HOST 直连串口或 BLE 通道允许重新绑定到当前 MCU。");
        }
        // Passing true makes ApproveChannelCore move the channel instead of throwing on an
        // identity conflict. If mcuUniqueId does not normalize to 24 hex digits, no conflict can
        // be detected and the call acts like a plain approval.
        return ApproveChannelCore(channelType, hardwareIdentity, displayName, mcuUniqueId, true, null);
    }

    private ApprovedMachineRecord ApproveChannelCore(
        string channelType,
        string hardwareIdentity,
        string displayName,
        string? mcuUniqueId,
        bool allowChannelReassignment,
        string? peerMacAddress)
    {
        // Wi-Fi approval becomes a UID-only machine approval: hardwareIdentity and peerMacAddress
        // are ignored and no channel row is written. This delegation happens before the lock is
        // taken, and ApproveMachine takes the lock itself.
        if (string.Equals(channelType, WifiChannelType, StringComparison.OrdinalIgnoreCase))
        {
            var uid = NormalizeMcuUid(mcuUniqueId)
                ?? throw new InvalidOperationException("ESP 通道必须先取得 MCU UID 才能批准机器。");
            return ApproveMachine(displayName, uid);
        }

        // An empty hardware key throws. A bad UID only becomes null, and the channel is then
        // approved without one.
        var hardwareKey = NormalizeHardwareKey(hardwareIdentity);
        var normalizedUid = NormalizeMcuUid(mcuUniqueId);
        // A blank display name falls back to the normalized hardware key.
        var normalizedName = string.IsNullOrWhiteSpace(displayName) ? hardwareKey : displayName.Trim();
        var now = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // FindChannel also matches disabled and untrusted rows, so re-approving a forgotten
            // channel reuses its ChannelId and considers its last owner.
            var existing = FindChannel(connection, transaction, channelType, hardwareKey);
            var uidMachine = normalizedUid is null
                ? null
                : FindMachineByUid(connection, transaction, normalizedUid);
            var existingMachineUid = existing.MachineId is null
                ? null
                : FindMachineUidById(connection, transaction, existing.MachineId.Value);
            // A conflict needs an existing owner and one of two cases: the UID already belongs to
            // a different machine, or the owner has a UID that differs from the new one. For
            // example, a channel on machine A with UID X and an unknown new UID Y is a conflict.
            // If A has no UID, there is no conflict and A gets Y filled in below.
            var identityConflict = existing.MachineId is not null
                && ((uidMachine is not null && existing.MachineId.Value != uidMachine.Value)
                    || (normalizedUid is not null
                        && existingMachineUid is not null
                        && !string.Equals(normalizedUid, existingMachineUid, StringComparison.OrdinalIgnoreCase)));
            if (identityConflict && !allowChannelReassignment)
            {
                throw new InvalidOperationException(
                    channelType + " 通道已绑定到另一台 MCU，不能自动改绑。请先检查身份冲突。");
            }
            // The machine is chosen in this order: the machine that already holds the UID;
            // otherwise a fresh GUID on conflict, or else the current owner; and a new GUID when
            // there is still none. In the conflict example with unknown UID Y, a new machine takes
            // Y and A keeps X.
            var machineId = uidMachine
                ?? (identityConflict ? Guid.NewGuid() : existing.MachineId)
                ?? Guid.NewGuid();
            // This insert covers brand-new channels and reassignment to a new machine. A null UID
            // is stored as NULL, which SQLite allows on many rows despite the UNIQUE constraint.
            if (!MachineExists(connection, transaction, machineId))
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText =
                    """
                    INSERT INTO Machines
                        (MachineId, McuUid, DisplayName, ApprovalState,
                         FirstSeenAt, LastSeenAt, RowVersion)
                    VALUES
                        ($id, $uid, $name, $approved, $now, $now, 1);
                    """;
                command.Parameters.AddWithValue("$id", machineId.ToString("D"));
                command.Parameters.AddWithValue("$uid", normalizedUid ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$name", normalizedName);
                command.Parameters.AddWithValue("$approved", ApprovalApproved);
                command.Parameters.AddWithValue("$now", now);
                command.ExecuteNonQuery();
            }
            else
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // COALESCE keeps an existing UID and only fills an empty one, so this path never
                // overwrites a machine's identity.
                command.CommandText =
                    """
                    UPDATE Machines
                    SET McuUid = COALESCE(McuUid, $uid),
                        DisplayName = $name,
                        ApprovalState = $approved,
                        LastSeenAt = $now,
                        RowVersion = RowVersion + 1
                    WHERE MachineId = $id;
                    """;
                command.Parameters.AddWithValue("$uid", normalizedUid ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$name", normalizedName);
                command.Parameters.AddWithValue("$approved", ApprovalApproved);
                command.Parameters.AddWithValue("$now", now);
                command.Parameters.AddWithValue("$id", machineId.ToString("D"));
                command.ExecuteNonQuery();
            }

            // Reusing the existing ChannelId matters because the upsert below never changes
            // ChannelId on conflict. A generated id is stored only when the row is new.
            var channelId = existing.ChannelId ?? Guid.NewGuid();
            // The previous owner gets its own Reassign audit entry only when the channel really
            // moves to another machine. That machine stays approved and keeps its other channels.
            if (identityConflict && existing.MachineId is not null && existing.MachineId.Value != machineId)
            {
                InsertAudit(connection, transaction, existing.MachineId.Value, channelId, "Reassign", "解除 " + channelType + " 通道；检测到新 MCU UID=" + normalizedUid, now);
            }
            // For BLE, GatewayMac holds a colon-separated MAC taken from the peer address, else
            // from the hardware identity, else the bare hardware key. Other types store the
            // hardware key. For example, peer 'aa-bb-cc-dd-ee-ff' gives 'AA:BB:CC:DD:EE:FF'.
            var peerMacKey = string.Equals(channelType, BluetoothChannelType, StringComparison.OrdinalIgnoreCase)
                ? NormalizeBluetoothMac(peerMacAddress) ?? NormalizeBluetoothMac(hardwareIdentity) ?? hardwareKey
                : hardwareKey;
            if (string.Equals(channelType, BluetoothChannelType, StringComparison.OrdinalIgnoreCase))
            {
                // Disables the machine's other enabled BLE channels. After this call, the one
                // being approved is its only enabled BLE channel, so the GatewayMac subqueries in
                // the load queries can only return its address.
                using var revokePeers = connection.CreateCommand();
                revokePeers.Transaction = transaction;
                revokePeers.CommandText =
                    """
                    UPDATE MachineChannels
                    SET TrustState = 0,
                        Enabled = 0,
                        LastSeenAt = $now
                    WHERE MachineId = $machineId
                      AND ChannelType = $type
                      AND HardwareKey <> $key
                      AND Enabled = 1;
                    """;
                revokePeers.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
                revokePeers.Parameters.AddWithValue("$type", BluetoothChannelType);
                revokePeers.Parameters.AddWithValue("$key", hardwareKey);
                revokePeers.Parameters.AddWithValue("$now", now);
                revokePeers.ExecuteNonQuery();
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The upsert on the unique (ChannelType, HardwareKey) pair re-enables and
                // re-trusts an existing row and moves it to machineId. It keeps ChannelId,
                // Priority and FirstSeenAt from the first insert.
                command.CommandText =
                    """
                    INSERT INTO MachineChannels
                        (ChannelId, MachineId, ChannelType, HardwareKey,
                         GatewayMac, McuUartRole, Priority, TrustState, Enabled,
                         FirstSeenAt, LastSeenAt)
                    VALUES
                        ($channelId, $machineId, $type, $key,
                         $mac, $role, $priority, $trusted, 1, $now, $now)
                    ON CONFLICT(ChannelType, HardwareKey) DO UPDATE SET
                        MachineId = excluded.MachineId,
                        GatewayMac = excluded.GatewayMac,
                        McuUartRole = excluded.McuUartRole,
                        TrustState = excluded.TrustState,
                        Enabled = 1,
                        LastSeenAt = excluded.LastSeenAt;
                    """;
                command.Parameters.AddWithValue("$channelId", channelId.ToString("D"));
                command.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
                command.Parameters.AddWithValue("$type", channelType);
                command.Parameters.AddWithValue("$key", hardwareKey);
                command.Parameters.AddWithValue("$mac", peerMacKey);
                // The role label is picked by an exact, case-sensitive comparison with the
                // constants. Any spelling other than the two named types gets 'HostDirectSerial'.
                command.Parameters.AddWithValue("$role", channelType == WifiChannelType
                    ? "EspUart"
                    : channelType == BluetoothChannelType ? "BleUart" : "HostDirectSerial");
                // Priority takes effect only when the row is first inserted: 190 for BluetoothLe,
                // 200 for anything else.
                command.Parameters.AddWithValue("$priority", channelType == BluetoothChannelType ? 190 : 200);
                command.Parameters.AddWithValue("$trusted", TrustTrusted);
                command.Parameters.AddWithValue("$now", now);
                command.ExecuteNonQuery();
            }

            // The owner's audit row says Reassign on conflict and Approve otherwise, with the same
            // timestamp as the row changes.
            InsertAudit(
                connection,
                transaction,
                machineId,
                channelId,
                identityConflict ? "Reassign" : "Approve",
                identityConflict ? "批准新 MCU 并重新绑定 " + channelType + " 通道"
                    : ("批准 " + channelType + " 通道"),
                now);
            transaction.Commit();
            // The returned UID is the normalized argument. It can be null even when the stored
            // machine already has a UID kept by COALESCE.
            return new ApprovedMachineRecord(machineId, channelId, hardwareKey, normalizedUid, normalizedName);
        }
    }

    public void RemoveChannelTrust(string channelType, string hardwareIdentity)
    {
        // Normalizing first lets the same spelling variants accepted at approval find the row
        // here, and an identity with no letters or digits throws.
        var hardwareKey = NormalizeHardwareKey(hardwareIdentity);
        var now = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            var (channelId, machineId) = FindChannel(connection, transaction, channelType, hardwareKey);
            // An unknown channel is a silent no-op, and the rollback means no audit row is
            // written. FindChannel returns both ids or neither.
            if (channelId is null || machineId is null)
            {
                transaction.Rollback();
                return;
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The row is kept but disabled, so a later approval of the same hardware reuses this
            // ChannelId. The owning machine stays approved.
            command.CommandText =
                """
                UPDATE MachineChannels
                SET TrustState = 0, Enabled = 0, LastSeenAt = $now
                WHERE ChannelId = $id;
                """;
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$id", channelId.Value.ToString("D"));
            command.ExecuteNonQuery();
            InsertAudit(connection, transaction, machineId.Value, channelId.Value, "Forget", "取消 " + channelType + " 通道信任", now);
            transaction.Commit();
        }
    }

    public void RemoveMachineApproval(Guid machineId)
    {
        var now = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // Channels are revoked before the machine. If the machine update then matches no row,
            // the rollback also undoes these channel updates.
            using (var revokeChannels = connection.CreateCommand())
            {
                revokeChannels.Transaction = transaction;
                revokeChannels.CommandText =
                    """
                    UPDATE MachineChannels
                    SET TrustState = 0, Enabled = 0, LastSeenAt = $now
                    WHERE MachineId = $machineId;
                    """;
                revokeChannels.Parameters.AddWithValue("$now", now);
                revokeChannels.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
                revokeChannels.ExecuteNonQuery();
            }

            using var revokeMachine = connection.CreateCommand();
            revokeMachine.Transaction = transaction;
            // The row is kept with PreferredChannelId cleared, so a later approval by the same UID
            // revives this MachineId.
            revokeMachine.CommandText =
                """
                UPDATE Machines
                SET ApprovalState = 0,
                    PreferredChannelId = NULL,
                    LastSeenAt = $now,
                    RowVersion = RowVersion + 1
                WHERE MachineId = $machineId;
                """;
            revokeMachine.Parameters.AddWithValue("$now", now);
            revokeMachine.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
            // Zero affected rows means the id is unknown: nothing is written and no audit row is
            // added.
            if (revokeMachine.ExecuteNonQuery() == 0)
            {
                transaction.Rollback();
                return;
            }

            InsertAudit(connection, transaction, machineId, null, "Delete", "删除机器并取消全部通道信任", now);
            transaction.Commit();
        }
    }

    public void RenameMachine(Guid machineId, string displayName)
    {
        // Trimming happens before the length checks, so '  x  ' counts as one character. Accepted
        // names are 1 to 100 characters long.
        var normalizedName = displayName.Trim();
        if (normalizedName.Length == 0)
        {
            throw new ArgumentException("设备名称不能为空。", nameof(displayName));
        }

        if (normalizedName.Length > 100)
        {
            throw new ArgumentException("设备名称不能超过 100 个字符。", nameof(displayName));
        }

        var now = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            string? oldName;
            using (var query = connection.CreateCommand())
            {
                query.Transaction = transaction;
                // The lookup ignores ApprovalState, so revoked machines can be renamed too.
                // DisplayName is NOT NULL, so a null scalar means no machine has this id.
                query.CommandText = "SELECT DisplayName FROM Machines WHERE MachineId = $id LIMIT 1;";
                query.Parameters.AddWithValue("$id", machineId.ToString("D"));
                oldName = query.ExecuteScalar() as string;
            }

            if (oldName is null)
            {
                transaction.Rollback();
                throw new InvalidOperationException("找不到要重命名的机器。");
            }
            // An exactly equal name ends without bumping RowVersion or writing an audit row.
            // Because the comparison is case-sensitive, a change of letter case still counts as a
            // rename.
            if (string.Equals(oldName, normalizedName, StringComparison.Ordinal))
            {
                transaction.Rollback();
                return;
            }

            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText =
                    """
                    UPDATE Machines
                    SET DisplayName = $name,
                        RowVersion = RowVersion + 1
                    WHERE MachineId = $id;
                    """;
                update.Parameters.AddWithValue("$name", normalizedName);
                update.Parameters.AddWithValue("$id", machineId.ToString("D"));
                update.ExecuteNonQuery();
            }

            // The audit reason records both the old and the new name, in one transaction with the
            // update.
            InsertAudit(
                connection,
                transaction,
                machineId,
                null,
                "Rename",
                "设备名称：" + oldName + " -> " + normalizedName,
                now);
            transaction.Commit();
        }
    }

    public IReadOnlyList<FarmMachineRecord> LoadApprovedMachines()
    {
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Uses the same column layout as TryFindApprovedMachineByUid, for every approved
            // machine. Rows are ordered by display name with SQLite NOCASE, which folds only ASCII
            // letters, and an empty store yields an empty list.
            command.CommandText =
                """
                SELECT m.MachineId, m.McuUid, m.DisplayName,
                       m.FirstSeenAt, m.LastSeenAt,
                       COALESCE(GROUP_CONCAT(c.ChannelType, ' + '), ''),
                       (SELECT bc.GatewayMac
                        FROM MachineChannels bc
                        WHERE bc.MachineId = m.MachineId
                          AND bc.ChannelType = $bluetoothType
                          AND bc.TrustState = $trusted
                          AND bc.Enabled = 1
                        ORDER BY bc.LastSeenAt DESC
                        LIMIT 1)
                FROM Machines m
                LEFT JOIN MachineChannels c
                    ON c.MachineId = m.MachineId AND c.Enabled = 1
                WHERE m.ApprovalState = $approved
                GROUP BY m.MachineId
                ORDER BY m.DisplayName COLLATE NOCASE;
                """;
            command.Parameters.AddWithValue("$approved", ApprovalApproved);
            command.Parameters.AddWithValue("$bluetoothType", BluetoothChannelType);
            command.Parameters.AddWithValue("$trusted", TrustTrusted);
            using var reader = command.ExecuteReader();
            var records = new List<FarmMachineRecord>();
            while (reader.Read())
            {
                records.Add(ReadFarmMachine(reader));
            }

            return records;
        }
    }

    public void RecordCommand(
        Guid requestId,
        Guid machineId,
        Guid? channelId,
        string source,
        string commandType,
        DateTime sentAt,
        DateTime completedAt,
        string result)
    {
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // RequestId is the primary key, so recording the same request twice throws a
            // constraint error rather than overwriting. SessionEpoch is always stored as NULL
            // here.
            command.CommandText =
                """
                INSERT INTO CommandJournal
                    (RequestId, MachineId, ChannelId, SessionEpoch, Source,
                     CommandType, SentAt, CompletedAt, Result)
                VALUES
                    ($requestId, $machineId, $channelId, NULL, $source,
                     $commandType, $sentAt, $completedAt, $result);
                """;
            command.Parameters.AddWithValue("$requestId", requestId.ToString("D"));
            command.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
            command.Parameters.AddWithValue("$channelId", channelId?.ToString("D") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$source", source);
            command.Parameters.AddWithValue("$commandType", commandType);
            // Times are stored in round-trip format as given. The text carries the value's kind:
            // 'Z' for UTC, an offset for Local, and nothing for Unspecified.
            command.Parameters.AddWithValue("$sentAt", sentAt.ToString("O"));
            command.Parameters.AddWithValue("$completedAt", completedAt.ToString("O"));
            command.Parameters.AddWithValue("$result", result);
            command.ExecuteNonQuery();
        }
    }

    public void SaveUartBindings(
        Guid machineId,
        Guid? observedViaChannelId,
        IReadOnlyList<MCU_UART_BINDING> bindings)
    {
        // An empty snapshot changes nothing, not even LastSnapshotAt on existing rows.
        if (bindings.Count == 0)
        {
            return;
        }

        var snapshotAt = DateTime.UtcNow.ToString("O");
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // Only PortId values below 5 are kept, and for a repeated PortId only the last entry
            // in the list counts. For example, entries for port 2 with roles R1 then R2 store R2
            // only.
            foreach (var binding in bindings
                         .Where(item => item.PortId < 5)
                         .GroupBy(item => item.PortId)
                         .Select(group => group.Last()))
            {
                // An unknown role marks an existing port row absent but keeps its last Role and
                // RoleLastSeenAt. No row is created for a port that was never stored.
                if (binding.Role == MCU_UART_ROLE.MCU_UART_ROLE_UNKNOWN)
                {
                    using var missing = connection.CreateCommand();
                    missing.Transaction = transaction;
                    missing.CommandText =
                        """
                        UPDATE MachineUartBindings
                        SET IsPresent = 0,
                            LastSnapshotAt = $snapshot,
                            ObservedViaChannelId = $channel
                        WHERE MachineId = $machineId AND PortId = $portId;
                        """;
                    missing.Parameters.AddWithValue("$snapshot", snapshotAt);
                    missing.Parameters.AddWithValue("$channel", observedViaChannelId?.ToString("D") ?? (object)DBNull.Value);
                    missing.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
                    missing.Parameters.AddWithValue("$portId", binding.PortId);
                    missing.ExecuteNonQuery();
                    continue;
                }

                // The reported age is clamped to 254 seconds before it is subtracted from now. For
                // example, age 30 gives now minus 30 s, and age 255 gives now minus 254 s.
                var roleLastSeen = DateTime.UtcNow.AddSeconds(-Math.Min(binding.AgeSeconds, (byte)254));
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The upsert on (MachineId, PortId) keeps one row per port. MachineId must exist
                // in Machines, or the foreign key fails and the transaction is not committed.
                command.CommandText =
                    """
                    INSERT INTO MachineUartBindings
                        (MachineId, PortId, Role, IsPresent, RoleLastSeenAt,
                         LastSnapshotAt, ObservedViaChannelId)
                    VALUES
                        ($machineId, $portId, $role, 1, $lastSeen,
                         $snapshot, $channel)
                    ON CONFLICT(MachineId, PortId) DO UPDATE SET
                        Role = excluded.Role,
                        IsPresent = 1,
                        RoleLastSeenAt = excluded.RoleLastSeenAt,
                        LastSnapshotAt = excluded.LastSnapshotAt,
                        ObservedViaChannelId = excluded.ObservedViaChannelId;
                    """;
                command.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
                command.Parameters.AddWithValue("$portId", binding.PortId);
                // Role is stored as its byte value, and LoadUartBindings skips stored values above
                // 4.
                command.Parameters.AddWithValue("$role", (byte)binding.Role);
                command.Parameters.AddWithValue("$lastSeen", roleLastSeen.ToString("O"));
                command.Parameters.AddWithValue("$snapshot", snapshotAt);
                command.Parameters.AddWithValue("$channel", observedViaChannelId?.ToString("D") ?? (object)DBNull.Value);
                command.ExecuteNonQuery();
            }

            // All ports in the snapshot share one snapshot time and commit together.
            transaction.Commit();
        }
    }

    public IReadOnlyDictionary<Guid, IReadOnlyList<MachineUartBindingRecord>> LoadUartBindings()
    {
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT MachineId, PortId, Role, IsPresent,
                       RoleLastSeenAt, LastSnapshotAt
                FROM MachineUartBindings
                ORDER BY MachineId, PortId;
                """;
            using var reader = command.ExecuteReader();
            // Rows arrive sorted by MachineId then PortId, so each machine's list comes out in
            // port order. Machines with no rows are absent from the result.
            Dictionary<Guid, List<MachineUartBindingRecord>> result = [];
            while (reader.Read())
            {
                var machineId = Guid.Parse(reader.GetString(0));
                // The checked casts throw OverflowException for values outside 0–255. Roles from 5
                // to 255 are skipped silently.
                var role = checked((byte)reader.GetInt32(2));
                if (role > 4)
                {
                    continue;
                }

                if (!result.TryGetValue(machineId, out var bindings))
                {
                    bindings = [];
                    result[machineId] = bindings;
                }

                bindings.Add(new MachineUartBindingRecord(
                    machineId,
                    checked((byte)reader.GetInt32(1)),
                    (MCU_UART_ROLE)role,
                    reader.GetInt32(3) != 0,
                    DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                    DateTime.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind)));
            }

            // Builds a new dictionary typed for the read-only interface around the same list
            // objects. An empty table yields an empty dictionary.
            return result.ToDictionary(
                static pair => pair.Key,
                static pair => (IReadOnlyList<MachineUartBindingRecord>)pair.Value);
        }
    }

    private void InitializeSchema()
    {
        lock (_sync)
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Every statement is written to be repeatable, so this runs on each start. Tables are
            // created only if missing, and Wi-Fi channel rows are disabled again. schema_version
            // ends as '4' whether the row was absent (it is inserted as '1' and then overwritten)
            // or held an older value.
            command.CommandText =
                """
                PRAGMA journal_mode=WAL;
                PRAGMA foreign_keys=ON;

                CREATE TABLE IF NOT EXISTS SchemaInfo (
                    Key TEXT PRIMARY KEY,
                    Value TEXT NOT NULL
                );
                INSERT INTO SchemaInfo(Key, Value) VALUES('schema_version', '1')
                    ON CONFLICT(Key) DO NOTHING;

                CREATE TABLE IF NOT EXISTS HostInstances (
                    HostId TEXT PRIMARY KEY,
                    HostName TEXT NOT NULL,
                    DisplayName TEXT NOT NULL,
                    FirstStartedAt TEXT NOT NULL,
                    LastStartedAt TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS HostNetworkInterfaces (
                    InterfaceId TEXT PRIMARY KEY,
                    HostId TEXT NOT NULL REFERENCES HostInstances(HostId),
                    InterfaceName TEXT NOT NULL,
                    MacAddress TEXT,
                    IpAddress TEXT,
                    PrefixLength INTEGER,
                    ListenPort INTEGER,
                    LastSeenAt TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS Machines (
                    MachineId TEXT PRIMARY KEY,
                    McuUid TEXT UNIQUE,
                    DisplayName TEXT NOT NULL,
                    Model TEXT,
                    AssetNumber TEXT,
                    ApprovalState INTEGER NOT NULL,
                    PreferredChannelId TEXT,
                    FirstSeenAt TEXT NOT NULL,
                    LastSeenAt TEXT NOT NULL,
                    Notes TEXT,
                    RowVersion INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS MachineChannels (
                    ChannelId TEXT PRIMARY KEY,
                    MachineId TEXT NOT NULL REFERENCES Machines(MachineId),
                    ChannelType TEXT NOT NULL,
                    HardwareKey TEXT NOT NULL,
                    GatewayMac TEXT,
                    McuUartRole TEXT,
                    Priority INTEGER NOT NULL DEFAULT 0,
                    TrustState INTEGER NOT NULL,
                    Enabled INTEGER NOT NULL DEFAULT 1,
                    FirstSeenAt TEXT NOT NULL,
                    LastSeenAt TEXT NOT NULL,
                    UNIQUE(ChannelType, HardwareKey)
                );

                CREATE TABLE IF NOT EXISTS MachineUartBindings (
                    MachineId TEXT NOT NULL REFERENCES Machines(MachineId),
                    PortId INTEGER NOT NULL,
                    Role INTEGER NOT NULL,
                    IsPresent INTEGER NOT NULL DEFAULT 1,
                    RoleLastSeenAt TEXT NOT NULL,
                    LastSnapshotAt TEXT NOT NULL,
                    ObservedViaChannelId TEXT,
                    PRIMARY KEY(MachineId, PortId)
                );

                CREATE TABLE IF NOT EXISTS ConnectionSessions (
                    SessionId TEXT PRIMARY KEY,
                    SessionEpoch INTEGER NOT NULL,
                    HostId TEXT,
                    MachineId TEXT,
                    ChannelId TEXT,
                    State TEXT NOT NULL,
                    LocalEndpoint TEXT,
                    RemoteEndpoint TEXT,
                    CurrentComName TEXT,
                    PeerIp TEXT,
                    PeerMac TEXT,
                    WifiSsid TEXT,
                    WifiBssid TEXT,
                    Rssi INTEGER,
                    ConnectedAt TEXT NOT NULL,
                    LastHeartbeatAt TEXT,
                    DisconnectedAt TEXT,
                    RxBytes INTEGER NOT NULL DEFAULT 0,
                    TxBytes INTEGER NOT NULL DEFAULT 0,
                    DisconnectReason TEXT
                );

                CREATE TABLE IF NOT EXISTS ApprovalAudit (
                    ApprovalId TEXT PRIMARY KEY,
                    MachineId TEXT NOT NULL,
                    ChannelId TEXT,
                    Decision TEXT NOT NULL,
                    Operator TEXT NOT NULL,
                    DecidedAt TEXT NOT NULL,
                    Reason TEXT
                );

                CREATE TABLE IF NOT EXISTS MachineEvents (
                    EventId TEXT PRIMARY KEY,
                    MachineId TEXT,
                    ChannelId TEXT,
                    EventType TEXT NOT NULL,
                    Severity INTEGER NOT NULL DEFAULT 0,
                    OccurredAt TEXT NOT NULL,
                    Detail TEXT
                );

                CREATE TABLE IF NOT EXISTS CommandJournal (
                    RequestId TEXT PRIMARY KEY,
                    MachineId TEXT NOT NULL,
                    ChannelId TEXT,
                    SessionEpoch INTEGER,
                    Source TEXT NOT NULL,
                    CommandType TEXT NOT NULL,
                    SentAt TEXT NOT NULL,
                    CompletedAt TEXT,
                    Result TEXT
                );

                -- ESP MAC is a replaceable transport, never machine identity.
                -- Retire legacy Wi-Fi-to-machine trust rows; MCU UID approval
                -- remains in Machines and every ESP route is resolved live.
                UPDATE MachineChannels
                SET TrustState = 0, Enabled = 0
                WHERE ChannelType = 'WifiTcp'
                  AND (TrustState <> 0 OR Enabled <> 0);

                CREATE TABLE IF NOT EXISTS FarmPrograms (
                    ProgramId TEXT PRIMARY KEY,
                    Name TEXT NOT NULL,
                    Enabled INTEGER NOT NULL DEFAULT 0,
                    Version INTEGER NOT NULL,
                    ProgramJson TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS FarmProgramRuns (
                    RunId TEXT PRIMARY KEY,
                    ProgramId TEXT NOT NULL REFERENCES FarmPrograms(ProgramId),
                    StartedAt TEXT NOT NULL,
                    CompletedAt TEXT,
                    Result TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS FarmProgramEvents (
                    EventId TEXT PRIMARY KEY,
                    RunId TEXT NOT NULL REFERENCES FarmProgramRuns(RunId),
                    RowIndex INTEGER NOT NULL,
                    OccurredAt TEXT NOT NULL,
                    Detail TEXT NOT NULL
                );

                INSERT INTO SchemaInfo(Key, Value) VALUES('schema_version', '4')
                    ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                """;
            command.ExecuteNonQuery();
            // The host record is written on the same connection, once HostInstances is known to
            // exist.
            EnsureHostInstance(connection);
        }
    }

    /// <summary>
    /// The host id is kept in SchemaInfo under 'host_id'. A missing or blank value gets a new GUID,
    /// so once written the id stays the same across starts.
    /// </summary>
    private void EnsureHostInstance(DatabaseConnection connection)
    {
        using var read = connection.CreateCommand();
        read.CommandText = "SELECT Value FROM SchemaInfo WHERE Key = 'host_id';";
        var hostId = read.ExecuteScalar() as string;
        if (string.IsNullOrWhiteSpace(hostId))
        {
            hostId = Guid.NewGuid().ToString("D");
            using var write = connection.CreateCommand();
            write.CommandText =
                """
                INSERT INTO SchemaInfo(Key, Value) VALUES('host_id', $id)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
                """;
            write.Parameters.AddWithValue("$id", hostId);
            write.ExecuteNonQuery();
        }

        var now = DateTime.UtcNow.ToString("O");
        using var upsert = connection.CreateCommand();
        // On later starts only HostName and LastStartedAt change. DisplayName and FirstStartedAt
        // keep their first values.
        upsert.CommandText =
            """
            INSERT INTO HostInstances
                (HostId, HostName, DisplayName, FirstStartedAt, LastStartedAt)
            VALUES ($id, $name, $name, $now, $now)
            ON CONFLICT(HostId) DO UPDATE SET
                HostName = excluded.HostName,
                LastStartedAt = excluded.LastStartedAt;
            """;
        upsert.Parameters.AddWithValue("$id", hostId);
        upsert.Parameters.AddWithValue("$name", Environment.MachineName);
        upsert.Parameters.AddWithValue("$now", now);
        upsert.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an opened connection that the caller must dispose. Each operation opens its own
    /// connection while holding _sync.
    /// </summary>
    private DatabaseConnection OpenConnection()
    {
        var connection = new DatabaseConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Reads the five columns of the TryGetApprovedChannel SELECT by ordinal. Only the UID column
    /// may be NULL.
    /// </summary>
    private static ApprovedMachineRecord ReadApprovedRecord(DbDataReader reader)
    {
        return new ApprovedMachineRecord(
            Guid.Parse(reader.GetString(0)),
            Guid.Parse(reader.GetString(1)),
            reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.GetString(4));
    }

    /// <summary>
    /// Reads the seven columns of the machine queries by ordinal. Dates are parsed with
    /// RoundtripKind to restore the UTC kind written by the 'O' format.
    /// </summary>
    private static FarmMachineRecord ReadFarmMachine(DbDataReader reader)
    {
        return new FarmMachineRecord(
            Guid.Parse(reader.GetString(0)),
            reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.GetString(2),
            DateTime.Parse(reader.GetString(3), null, DateTimeStyles.RoundtripKind),
            DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
            reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// Returns a MAC as six upper-case hex pairs joined by colons, or null unless exactly 12 hex
    /// digits remain.
    /// </summary>
    internal static string? NormalizeBluetoothMac(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var raw = value.Trim();
        // The prefixes are stripped first because some of their letters are hex digits. Left in
        // place, 'ble-mac:' would add b, e, a and c, turning 12 digits into 16. For example,
        // 'ble-mac:aa-bb-cc-dd-ee-ff' gives 'AA:BB:CC:DD:EE:FF'.
        if (raw.StartsWith("ble-mac:", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[8..];
        }
        else if (raw.StartsWith("BLEMAC", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[6..];
        }

        // Every non-hex character is dropped, so any separator style, or none, is accepted.
        var hex = new string(raw.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12)
        {
            return null;
        }

        return string.Join(":", Enumerable.Range(0, 6)
            .Select(index => hex.Substring(index * 2, 2).ToUpperInvariant()));
    }

    /// <summary>
    /// Matches regardless of trust or enabled state, and returns both ids or neither.
    /// </summary>
    private static (Guid? ChannelId, Guid? MachineId) FindChannel(
        DatabaseConnection connection,
        DbTransaction transaction,
        string channelType,
        string hardwareKey)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT ChannelId, MachineId
            FROM MachineChannels
            WHERE ChannelType = $type AND HardwareKey = $key
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$type", channelType);
        command.Parameters.AddWithValue("$key", hardwareKey);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? (Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)))
            : (null, null);
    }

    /// <summary>
    /// Ignores ApprovalState. Because McuUid is UNIQUE, at most one machine can match.
    /// </summary>
    private static Guid? FindMachineByUid(
        DatabaseConnection connection,
        DbTransaction transaction,
        string mcuUniqueId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT MachineId FROM Machines WHERE McuUid = $uid LIMIT 1;";
        command.Parameters.AddWithValue("$uid", mcuUniqueId);
        return command.ExecuteScalar() is string machineId
            ? Guid.Parse(machineId)
            : null;
    }

    /// <summary>
    /// Returns null both when the machine is missing and when it has no UID.
    /// </summary>
    private static string? FindMachineUidById(
        DatabaseConnection connection,
        DbTransaction transaction,
        Guid machineId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT McuUid FROM Machines WHERE MachineId = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", machineId.ToString("D"));
        return command.ExecuteScalar() is string uid ? uid : null;
    }

    private static bool MachineExists(
        DatabaseConnection connection,
        DbTransaction transaction,
        Guid machineId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM Machines WHERE MachineId = $id LIMIT 1;";
        command.Parameters.AddWithValue("$id", machineId.ToString("D"));
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Uses the caller's transaction, so the audit row commits or rolls back with the change it
    /// records. Operator is the current OS user name, and each entry gets a new ApprovalId.
    /// </summary>
    private static void InsertAudit(
        DatabaseConnection connection,
        DbTransaction transaction,
        Guid machineId,
        Guid? channelId,
        string decision,
        string reason,
        string now)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO ApprovalAudit
                (ApprovalId, MachineId, ChannelId, Decision,
                 Operator, DecidedAt, Reason)
            VALUES ($id, $machineId, $channelId, $decision,
                    $operator, $now, $reason);
            """;
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        command.Parameters.AddWithValue("$machineId", machineId.ToString("D"));
        command.Parameters.AddWithValue("$channelId", channelId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$decision", decision);
        command.Parameters.AddWithValue("$operator", Environment.UserName);
        command.Parameters.AddWithValue("$now", now);
        command.Parameters.AddWithValue("$reason", reason);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased and cut to the first 80. For example, 'com-3'
    /// becomes 'COM3', and input with no letters or digits throws ArgumentException.
    /// </summary>
    private static string NormalizeHardwareKey(string value)
    {
        var normalized = new string(value.Where(character => char.IsLetterOrDigit(character))
            .Select(char.ToUpperInvariant)
            .Take(80)
            .ToArray());
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("设备硬件标识不能为空。", nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// Non-hex characters are dropped and the rest upper-cased. The result is accepted only at
    /// exactly 24 digits, so 24 hex digits split by dashes pass, while 23 or 25 give null.
    /// </summary>
    private static string? NormalizeMcuUid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = new string(value.Where(Uri.IsHexDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        return normalized.Length == 24 ? normalized : null;
    }

}
