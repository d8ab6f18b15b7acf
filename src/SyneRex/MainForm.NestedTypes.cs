/*
 * Declares the nested helper types the main form uses: plain data models for program functions,
 * mode-compatibility issues, UI settings, localized text, host error events and project text
 * records, plus immutable records for machine access and timer snapshots. The disposable scope
 * classes reverse form state when disposed, either by calling a form method or by decrementing one
 * of the form's depth counters. Each counter scope assumes its counter was raised before the scope
 * was handed out, so every such scope must be disposed exactly once to keep the count balanced.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        private sealed partial class ProgramFunctionModel
        {
            public string Name { get; set; } = string.Empty;
            public List<ProgramOperationRowModel> Operations { get; set; } = new();
        }

        /// <summary>
        /// Pairs a numeric id with a function model; Function is declared non-null but has no real
        /// default, so every creator must set it in the initializer.
        /// </summary>
        private sealed class ProgramFunctionTreeSlot
        {
            public int FunctionId { get; init; }
            public ProgramFunctionModel Function { get; init; } = null!;
        }

        private sealed class ProgramModeCompatibilityIssue
        {
            public int SlotIndex { get; init; }
            public int? FunctionId { get; init; }
            public int RowIndex { get; init; }
            public string OperationType { get; init; } = string.Empty;
            public string Reason { get; init; } = string.Empty;
        }

        private sealed class UiSettingsConfig
        {
            /// <summary>
            /// A fresh settings object starts in "zh-CN" with execution following on, and those
            /// values stay in place until something overwrites them.
            /// </summary>
            public string Language { get; set; } = "zh-CN";
            public bool FollowProgramExecution { get; set; } = true;
        }

        private sealed class UiTextEntry
        {
            public string Name { get; set; } = string.Empty;
            public string Zh { get; set; } = string.Empty;
            public string En { get; set; } = string.Empty;
        }

        private sealed class XInputOption
        {
            public uint Value { get; }
            public string DisplayName { get; }

            public XInputOption(uint value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }

            /// <summary>
            /// Returning DisplayName lets list controls that show items through ToString, such as a
            /// ComboBox, display the readable name while Value stays available on the selected
            /// item.
            /// </summary>
            public override string ToString()
            {
                return DisplayName;
            }
        }

        private sealed class LocalizedErrorText
        {
            public string Zh { get; set; } = string.Empty;
            public string En { get; set; } = string.Empty;

            /// <summary>
            /// Builds a new instance with both strings copied over, so assigning Zh or En on the
            /// copy never touches the original.
            /// </summary>
            public LocalizedErrorText Clone()
            {
                return new LocalizedErrorText
                {
                    Zh = Zh,
                    En = En
                };
            }
        }

        private sealed class HostErrorEvent
        {
            public ushort EventId { get; init; }
            public ushort Code { get; init; }
            public byte Severity { get; init; }
            public byte SourceType { get; init; }
            public byte SourceId { get; init; }
            public byte State { get; init; }
            public ushort Row { get; init; }
            public ushort OccurrenceCount { get; init; }
            public uint TimestampMs { get; init; }
        }

        /// <summary>
        /// Holds the active and pending access states together, each with its own revision number,
        /// so one read yields a consistent pair.
        /// </summary>
        private sealed record MachineAccessSnapshot(
            MachineAccessState Active,
            MachineAccessState Pending,
            uint ActiveRevision,
            uint PendingRevision);

        private sealed record MachineAccessExpectedState(
            MachineAccessState State,
            uint Revision);

        private sealed class McuSaveProgressScope : IDisposable
        {
            private MainForm _owner;
            private bool _disposed;

            public McuSaveProgressScope(MainForm owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // The flag makes a repeated Dispose a no-op, so EndMcuSaveProgress runs only once
                // per scope.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _owner.EndMcuSaveProgress();
            }
        }

        private sealed class IoOperationScope : IDisposable
        {
            private MainForm _owner;

            public IoOperationScope(MainForm owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // The progress bar hides only when the outermost operation ends: with a depth of
                // 2, the inner dispose leaves 1 and the bar stays visible, and the outer dispose
                // reaches 0 and hides it.
                if (--_owner._ioOperationDepth == 0)
                {
                    _owner._ioProgress.Visible = false;
                }
            }
        }

        private sealed class ProjectTextHeader
        {
            public byte ObjectType { get; init; }
            public byte ObjectIndex { get; init; }
            public ushort Flags { get; init; }
            public uint Generation { get; init; }
            public uint SourceImageSize { get; init; }
            public uint SourceCrc32 { get; init; }
            public uint PayloadSize { get; init; }
            public uint RecordCrc32 { get; init; }
        }

        private sealed class ProgramTextPayload
        {
            /// <summary>
            /// A new payload carries version 2 unless deserialization overwrites it with the stored
            /// value.
            /// </summary>
            public int FormatVersion { get; set; } = 2;
            public List<string> Labels { get; set; } = new();
            public List<string> Marks { get; set; } = new();
            public List<string> TargetMarks { get; set; } = new();
            public List<FunctionTextPayload> Functions { get; set; } = new();
        }

        private sealed class FunctionTextPayload
        {
            public int FunctionId { get; set; }
            public string Name { get; set; } = string.Empty;
            public List<string> Labels { get; set; } = new();
            public List<string> Marks { get; set; } = new();
            public List<string> TargetMarks { get; set; } = new();
        }

        private sealed class PointTextPayload
        {
            public int FormatVersion { get; set; } = 1;
            public List<string> Labels { get; set; } = new();
        }

        private sealed class DictionaryTextPayload
        {
            public int FormatVersion { get; set; } = 2;
            /// <summary>
            /// The defaults list the same two language codes used by the UI texts, and display
            /// names start from the default configuration.
            /// </summary>
            public List<string> Languages { get; set; } = new() { "zh-CN", "en" };
            public DisplayNameConfig DisplayNames { get; set; } = DisplayNameConfig.CreateDefault();
        }

        private sealed class ProgramDataWriteScope : IDisposable
        {
            private MainForm _form;

            public ProgramDataWriteScope(MainForm form)
            {
                _form = form;
            }

            public void Dispose()
            {
                // There is no disposed flag here, so each instance must be disposed once for each
                // increment of the write depth.
                _form._programDataWriteDepth--;
            }
        }

        private sealed class EditorInputFilter : IMessageFilter
        {
            private Action _input;

            public EditorInputFilter(Action input)
            {
                _input = input;
            }

            public bool PreFilterMessage(ref Message m)
            {
                // Matches the Win32 keyboard range WM_KEYDOWN through WM_UNICHAR, left and right
                // button down and up, and WM_MOUSEWHEEL, so any of these keyboard or mouse actions
                // triggers the callback.
                if (m.Msg is >= 0x0100 and <= 0x0109
                    || m.Msg is 0x0201 or 0x0202
                        or 0x0204 or 0x0205
                        or 0x020A)
                {
                    _input();
                }
                // Returning false leaves the message in the normal dispatch path; the filter only
                // observes input and never consumes it.
                return false;
            }
        }

        /// <summary>
        /// Keeps the timer values, presets and states together with the time they were read, so
        /// their age can be judged later.
        /// </summary>
        private sealed record TaskTimerSnapshot(
            uint[] Values,
            uint[] Presets,
            byte[] States,
            DateTime ReadAt);

        private sealed class WorkspaceProgressScope :
            IDisposable,
            IAsyncDisposable
        {
            private MainForm _owner;
            private IDisposable _inner;
            /// <summary>
            /// Decides whether DisposeAsync completes the workspace database before releasing the
            /// inner scope; a plain Dispose skips that step entirely.
            /// </summary>
            private bool _completeDatabase;
            private bool _disposed;

            public WorkspaceProgressScope(
                MainForm owner,
                IDisposable inner,
                bool completeDatabase)
            {
                _owner = owner;
                _inner = inner;
                _completeDatabase = completeDatabase;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // The try/finally lowers the workspace depth even if disposing the inner scope
                // throws.
                try
                {
                    _inner.Dispose();
                }
                finally
                {
                    _owner._workspaceProgressDepth--;
                }
            }

            public async ValueTask DisposeAsync()
            {
                if (_disposed)
                {
                    return;
                }
                try
                {
                    // The database completion is awaited before Dispose runs, so the inner scope
                    // and the depth counter stay held until it finishes.
                    if (_completeDatabase)
                    {
                        await _owner.CompleteWorkspaceDatabaseAsync();
                    }
                }
                finally
                {
                    // Placing Dispose in finally releases the scope and counter even when the
                    // database completion throws, and that exception still reaches the caller.
                    Dispose();
                }
            }
        }
    }
}
