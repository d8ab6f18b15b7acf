/*
 * Bundles the machine records with their UART binding lists, which are keyed by machine
 * identifier.
 */
using System;
using System.Collections.Generic;

namespace SyneRex;

internal sealed record MachineFarmMetadata(
    IReadOnlyDictionary<Guid, IReadOnlyList<MachineUartBindingRecord>> UartBindings,
    FarmMachineRecord[] Machines);
