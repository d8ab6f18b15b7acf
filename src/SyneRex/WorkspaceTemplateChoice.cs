/*
 * Immutable record holding a template's id, name, scope, creation time, description and optional
 * section.
 */
using System;

namespace SyneRex;

internal sealed record WorkspaceTemplateChoice(
    Guid Id,
    string Name,
    string Scope,
    DateTimeOffset CreatedAtUtc,
    string Description,
    string? Section = null) {
    /// <summary>
    /// Settable only at creation, via an initializer or `with`; otherwise stays empty.
    /// </summary>
    public string PublicId { get; init; } = "";
}
