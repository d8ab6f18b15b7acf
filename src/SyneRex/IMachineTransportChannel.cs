namespace SyneRex;

/// <summary>Byte channel to one MCU, as SerialPortManager uses it.</summary>
internal interface IMachineTransportChannel
{
    MachineTransportKind Kind { get; }

    string DisplayName { get; }

    bool IsOpen { get; }

    event Action<byte[]>? BytesReceived;

    event Action<Exception>? Faulted;

    void Write(ReadOnlySpan<byte> data);

    void Close();
}

/// <summary>A local serial port chosen by name.</summary>
internal interface ISelectableSerialTransportChannel : IMachineTransportChannel
{
    IReadOnlyList<string> GetAvailableEndpoints();

    void Open(string endpoint, bool assertControlLines);

    void DiscardBuffers();
}

/// <summary>A channel whose received bytes are handed in from outside (TCP, BLE).</summary>
internal interface IExternallyFedTransportChannel : IMachineTransportChannel
{
    void Feed(ReadOnlySpan<byte> data);
}
