/*
 * Moves project components in and out of one JSON object: a name "Slot:N" addresses the Programs
 * entry whose ProgramIndex is N, and any other name is a top-level property. Merge and Split work
 * as rough inverses of each other, and the comparison methods treat objects as equal regardless of
 * property order.
 */
namespace SyneRex;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Merges, splits and compares project JSON components.</summary>
internal static class ProgramMirrorData {
    internal static JsonNode? Component(JsonObject project, string component) {
        if (!component.StartsWith("Slot:", StringComparison.Ordinal)) return project[component];
        if (project["Programs"] is not JsonArray programs) return null;
        // For "Slot:3" the text after the five-character prefix parses to 3; a non-numeric suffix
        // makes int.Parse throw.
        return programs.FirstOrDefault(p => p?["ProgramIndex"]?.GetValue<int>() == int.Parse(component[5..]));
    }
    internal static void Merge(JsonObject project, string component, string json) {
        JsonNode? node = JsonNode.Parse(json);
        if (component.StartsWith("Slot:", StringComparison.Ordinal)) {
            if (project["Programs"] is not JsonArray programs) project["Programs"] = programs = [];
            // A replaced slot is removed and the new node appended, so it moves to the end of the
            // array.
            if (Component(project, component) is { } old) programs.Remove(old);
            programs.Add(node);
        } else project[component] = node;
        project["FormatVersion"] = 9;
        if (project["BackupComponents"] is not JsonArray components) project["BackupComponents"] = components = [];
        // Each component name is recorded once in BackupComponents, however often it is merged.
        if (!components.Any(n => n?.GetValue<string>() == component)) components.Add(component);
    }
    internal static Dictionary<string, string> Split(JsonObject project) {
        Dictionary<string, string> components = [];
        // A later program with the same ProgramIndex overwrites an earlier one in the map.
        if (project["Programs"] is JsonArray programs) foreach (JsonNode? program in programs) if (program is not null) components[$"Slot:{program["ProgramIndex"]!.GetValue<int>()}"] = program.ToJsonString();
        foreach (string key in new[] { "Points", "DisplayNames", "SystemSettings" }) if (project[key] is { } node) components[key] = node.ToJsonString();
        return components;
    }
    // Arrays are compared position by position.
    internal static bool Equivalent(JsonNode? left, JsonNode? right) {
        // Objects match when they have the same keys with equivalent values, whatever the key
        // order.
        if (left is JsonObject leftObject && right is JsonObject rightObject) return leftObject.Count == rightObject.Count && leftObject.All(p => rightObject.ContainsKey(p.Key) && Equivalent(p.Value, rightObject[p.Key]));
        if (left is JsonArray leftArray && right is JsonArray rightArray) return leftArray.Count == rightArray.Count && leftArray.Zip(rightArray).All(p => Equivalent(p.First, p.Second));
        return left?.ToJsonString() == right?.ToJsonString();
    }
    internal static bool EqualJson(string? left, string? right) => Equivalent(left is null ? null : JsonNode.Parse(left), right is null ? null : JsonNode.Parse(right));
    /// <summary>
    /// No draft (null) is wanted only when no mirror is pending and both texts hold equivalent
    /// JSON; otherwise the editor text is returned.
    /// </summary>
    internal static string? DesiredDraft(string mcu, string editor, bool mirrorPending) => !mirrorPending && EqualJson(mcu, editor) ? null : editor;
}
