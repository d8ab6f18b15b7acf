/*
 * Holds a locked flag with an unsigned revision number and its update timestamp.
 */
using System;

namespace SyneRex;

internal sealed record PersistedMachineAccessState(bool IsLocked, uint Revision, DateTimeOffset UpdatedAtUtc);
