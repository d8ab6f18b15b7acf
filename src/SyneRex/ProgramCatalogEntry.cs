/*
 * Catalog record holding owner, kind, identifiers, names, an optional slot index, timestamp,
 * description and data flag.
 */
using System;

namespace SyneRex;

internal sealed record ProgramCatalogEntry(Guid OwnerId, string Kind, string ProgramId, string Name,
    string MachineName, string McuUid, int? SlotIndex, DateTimeOffset UpdatedAtUtc, string Description,
    bool HasData);
