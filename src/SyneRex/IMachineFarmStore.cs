namespace SyneRex;

/// <summary>Approved machines, their channels, UART role bindings and the command journal.</summary>
internal interface IMachineFarmStore
{
    bool TryGetApprovedChannel(string channelType, string hardwareIdentity, out ApprovedMachineRecord? record);

    bool TryFindApprovedMachineByUid(string mcuUniqueId, out FarmMachineRecord? record);

    ApprovedMachineRecord ApproveMachine(string displayName, string mcuUniqueId);

    ApprovedMachineRecord ApproveChannel(string channelType, string hardwareIdentity, string displayName,
        string? mcuUniqueId, string? peerMacAddress = null);

    ApprovedMachineRecord ReassignChannel(string channelType, string hardwareIdentity, string displayName,
        string mcuUniqueId);

    void RemoveChannelTrust(string channelType, string hardwareIdentity);

    void RemoveMachineApproval(Guid machineId);

    void RenameMachine(Guid machineId, string displayName);

    IReadOnlyList<FarmMachineRecord> LoadApprovedMachines();

    void RecordCommand(Guid requestId, Guid machineId, Guid? channelId, string source, string commandType,
        DateTime sentAt, DateTime completedAt, string result);

    void SaveUartBindings(Guid machineId, Guid? observedViaChannelId, IReadOnlyList<MCU_UART_BINDING> bindings);

    IReadOnlyDictionary<Guid, IReadOnlyList<MachineUartBindingRecord>> LoadUartBindings();
}

/// <summary>Automation programs, their runs and the events of each run.</summary>
internal interface IAutomationStore
{
    IReadOnlyList<MachineAutomationProgram> LoadPrograms();

    void Save(MachineAutomationProgram program);

    Guid BeginRun(MachineAutomationProgram program);

    void CompleteRun(Guid runId, string result);

    void RecordEvent(Guid runId, int rowIndex, string detail);
}
