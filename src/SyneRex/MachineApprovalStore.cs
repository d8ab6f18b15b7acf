/*
 * Forwards machine approval, lookup, command logging, rename, removal and UART-binding calls to
 * one machine-farm repository, which every method shares. Two methods add logic of their own.
 * Approve sends Bluetooth LE approvals that carry an MCU id to channel reassignment, and all other
 * approvals to plain channel approval. TryRestoreApprovedLocalCom rebinds a LocalCom device to a
 * machine that is already approved.
 */
namespace SyneRex
{
    internal sealed class MachineApprovalStore
    {
        private readonly IMachineFarmStore _repository;

        /// <summary>
        /// When no repository is passed, one is built by MachineDataStoreFactory, so every call
        /// goes to that store.
        /// </summary>
        internal MachineApprovalStore(IMachineFarmStore? repository = null) => _repository = repository ?? MachineDataStoreFactory.CreateMachineFarmStore();
        internal bool TryGet(string channelType, string deviceId, out ApprovedMachineRecord record) => _repository.TryGetApprovedChannel(channelType, deviceId, out record);
        internal bool TryFindMachineByUid(string mcuUniqueId, out FarmMachineRecord record) => _repository.TryFindApprovedMachineByUid(mcuUniqueId, out record);
        internal void RecordCommand(Guid requestId, Guid machineId, Guid? channelId, string source, string commandType, DateTime sentAt, DateTime completedAt, string result) => _repository.RecordCommand(requestId, machineId, channelId, source, commandType, sentAt, completedAt, result);
        /// <summary>
        /// A BluetoothLe channel (matched case-insensitively) with a non-blank MCU id goes through
        /// ReassignChannel, which takes no peerMacAddress. Any other channel type, or a blank id,
        /// goes through ApproveChannel.
        /// </summary>
        internal ApprovedMachineRecord Approve(string channelType, string deviceId, string displayName, string mcuUniqueId, string? peerMacAddress = null)
            => string.Equals(channelType, "BluetoothLe", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mcuUniqueId)
                ? _repository.ReassignChannel(channelType, deviceId, displayName, mcuUniqueId)
                : _repository.ApproveChannel(channelType, deviceId, displayName, mcuUniqueId, peerMacAddress);
        internal ApprovedMachineRecord Reassign(string channelType, string deviceId, string displayName, string mcuUniqueId) => _repository.ReassignChannel(channelType, deviceId, displayName, mcuUniqueId);
        /// <summary>
        /// Returns false, with both outputs null, only when no approved machine has this MCU id;
        /// otherwise it returns true.
        /// </summary>
        internal bool TryRestoreApprovedLocalCom(string deviceId, string mcuUniqueId, out ApprovedMachineRecord? approved, out string? previousMcuUniqueId)
        {
            approved = null;
            previousMcuUniqueId = null;
            if (!_repository.TryFindApprovedMachineByUid(mcuUniqueId, out var existing)) return false;
            if (_repository.TryGetApprovedChannel("LocalCom", deviceId, out var existingLocal))
            {
                // This is set whenever a LocalCom channel exists for the device, even when the ids
                // match, so callers can see what was bound there before.
                previousMcuUniqueId = existingLocal.McuUniqueId;
                // If the channel is already bound to the same MCU, the stored record is returned
                // unchanged and nothing is written.
                if (MachineIdentityComparer.SameMcu(existingLocal.McuUniqueId, mcuUniqueId))
                {
                    approved = existingLocal;
                    return true;
                }
            }
            // Reached when no LocalCom channel exists or it holds a different MCU. The channel is
            // reassigned under the existing machine's display name.
            approved = _repository.ReassignChannel("LocalCom", deviceId, existing.DisplayName, mcuUniqueId);
            return true;
        }
        internal ApprovedMachineRecord ApproveMachine(string displayName, string mcuUniqueId) => _repository.ApproveMachine(displayName, mcuUniqueId);
        internal void Remove(string channelType, string deviceId) => _repository.RemoveChannelTrust(channelType, deviceId);
        internal void RemoveMachine(Guid machineId) => _repository.RemoveMachineApproval(machineId);
        internal void RenameMachine(Guid machineId, string displayName) => _repository.RenameMachine(machineId, displayName);
        internal IReadOnlyList<FarmMachineRecord> LoadApprovedMachines() => _repository.LoadApprovedMachines();
        internal void SaveUartBindings(Guid machineId, Guid? observedViaChannelId, IReadOnlyList<MCU_UART_BINDING> bindings) => _repository.SaveUartBindings(machineId, observedViaChannelId, bindings);
        internal IReadOnlyDictionary<Guid, IReadOnlyList<MachineUartBindingRecord>> LoadUartBindings() => _repository.LoadUartBindings();
    }
}
