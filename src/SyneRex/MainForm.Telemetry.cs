/*
 * Forwards machine heartbeat counters and MCU fault events to the shared host telemetry service.
 * The fault code format depends on the heartbeat protocol. Compact-heartbeat faults are reported
 * on every call. Extended events are deduplicated by the heartbeat error sequence, so one batch is
 * sent only once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Dalbezo.Accounts;

namespace SyneRex;

public partial class MainForm
{
    private void UpdateTelemetryCounterSnapshot()
    {
        // The second value counts heartbeats since the baseline and is clamped at zero. For
        // example, a total of 100 against a baseline of 120 gives 0, not -20. Widening both values
        // to long first keeps the difference signed.
        HostTelemetry.Shared.UpdateMachineSnapshot(
            serial?.McuUniqueId,
            Math.Max(0L, (long)heartbeatTotalCount - (long)heartbeatCountFrom),
            heartbeatTotalCount);
    }

    private void ReportActiveMcuFaults(IReadOnlyCollection<HostErrorEvent> events)
    {
        // Compact events carry only a code, so each one is sent with a two-digit hex code, no
        // severity and no details, and the sequence check below is skipped.
        if (_compactErrorsAvailable)
        {
            foreach (HostErrorEvent item in events)
            {
                HostTelemetry.Shared.Report(
                    "fault",
                    GetLocalizedErrorText(item.Code),
                    $"MCU-{item.Code:X2}",
                    null,
                    new Dictionary<string, object?> { ["protocol"] = "compact_heartbeat" });
            }
            return;
        }
        // Skips a batch whose error sequence equals the last one reported, so repeated heartbeats
        // with the same events are not sent again.
        if (_hasReportedTelemetryErrorSequence && _heartbeatErrorSequence == _lastTelemetryErrorSequence)
            return;
        _lastTelemetryErrorSequence = _heartbeatErrorSequence;
        _hasReportedTelemetryErrorSequence = true;
        foreach (HostErrorEvent item in events)
        {
            // Extended events use a four-digit hex code and their severity, and a row of 0xFFFF is
            // sent as null.
            HostTelemetry.Shared.Report(
                "fault",
                GetLocalizedErrorText(item.Code),
                $"MCU-{item.Code:X4}",
                item.Severity,
                new Dictionary<string, object?>
                {
                    ["mcu_event_id"] = item.EventId,
                    ["source_type"] = item.SourceType,
                    ["source_id"] = item.SourceId,
                    ["state"] = item.State,
                    ["row"] = item.Row == 0xFFFF ? null : item.Row,
                    ["occurrence_count"] = item.OccurrenceCount,
                    ["mcu_timestamp_ms"] = item.TimestampMs
                });
        }
    }

    private void ReportLegacyMcuFault(SysErrorCode error)
    {
        // Legacy faults get a fixed severity of 2 and a separate code prefix, with the error byte
        // as two hex digits.
        HostTelemetry.Shared.Report(
            "fault",
            GetSysErrorText(error),
            $"MCU-LEGACY-{(byte)error:X2}",
            2,
            new Dictionary<string, object?> { ["protocol"] = "legacy_heartbeat" });
    }
}
