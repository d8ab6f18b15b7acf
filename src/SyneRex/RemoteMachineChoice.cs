/*
 * Value-compared choice entry holding a machine identifier, display name and online flag.
 */
using System;

namespace SyneRex;

internal sealed record RemoteMachineChoice(Guid MachineId, string DisplayName, bool Online);
