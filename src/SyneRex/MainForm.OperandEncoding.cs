/*
 * Converts the text operands of program rows into the byte codes of a binary program image, and
 * turns stored operands back into display text. It also decodes records from that image into row
 * models. The small parsers for X inputs, Y outputs, motors, variables and timers are shared by
 * the encoders, such as TryEncodeProgramInputIndex and TryEncodeProgramCompareSource, and by the
 * display formatters, so both accept the same spellings. Image records are little-endian: a 4-byte
 * header (opcode, total record size, a zero 16-bit word) followed by fields at fixed offsets from
 * the record start. The parse methods check recordSize so that shorter record variants get default
 * values instead of reading past them. Option lists and motor validation depend on multi-axis
 * interpolation mode, which moves the first offered motor and Y output to index 4.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography;
using Dalbezo.Accounts;
using Dalbezo.Data;
using OpenCvSharp;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Maps one operand token to a single byte index in the runtime's value table. The checks
        /// run from most to least specific, and the first match wins. A maintainer reordering them
        /// must keep the constants ahead of the variable parser, because "0" and "1" would
        /// otherwise parse as variable numbers. On failure inputIndex is 0 and error echoes the
        /// untrimmed text.
        /// </summary>
        private static bool TryEncodeProgramInputIndex(string text, out byte inputIndex, out string error)
        {
            var token = text.Trim();
            // Timer operands such as T2.Value or T2.Timeout are tried first. timerId is added to
            // one of two bases, so each timer has a value slot and a timeout slot.
            if (TryParseProgramTimerInput(token, out var timerId, out var readTimeout))
            {
                inputIndex = (byte)((readTimeout ? ProgramTimerTimeoutIndexBase : ProgramTimerValueIndexBase) + timerId);
                error = string.Empty;
                return true;
            }
            // The "open" state texts count as logical false, the same as "0"/"False".
            if (string.Equals(token, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "False", StringComparison.OrdinalIgnoreCase) ||
                IsProgramXStateOpenText(token) ||
                IsProgramYStateOpenText(token))
            {
                inputIndex = ProgramValueFalseIndex;
                error = string.Empty;
                return true;
            }
            // The "close" state texts count as logical true, mirroring the false branch above.
            if (string.Equals(token, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "True", StringComparison.OrdinalIgnoreCase) ||
                IsProgramXStateCloseText(token) ||
                IsProgramYStateCloseText(token))
            {
                inputIndex = ProgramValueTrueIndex;
                error = string.Empty;
                return true;
            }
            // An X operand encodes directly as its own number, so X inputs occupy indices 0 up to
            // X_IO_STATUS_COUNT - 1.
            if (TryParseProgramXInputIndex(token, out byte xIndex))
            {
                inputIndex = xIndex;
                error = string.Empty;
                return true;
            }
            // The explicit "Y" prefix check is needed because TryParseProgramYOutputIndex also
            // accepts bare numbers. Without it, "5" would be taken as Y5 instead of reaching the
            // variable parser below.
            if (token.StartsWith("Y", StringComparison.OrdinalIgnoreCase) &&
                TryParseProgramYOutputIndex(token, out byte yOutputIndex))
            {
                // Outputs 0-23 sit after ProgramYOutputIndexBase, and 24-31 after
                // ProgramExtendedYOutputIndexBase. For example, Y3 gives base + 3 and Y26 gives
                // extended base + 2.
                inputIndex = (byte)(yOutputIndex < 24 ? ProgramYOutputIndexBase + yOutputIndex : ProgramExtendedYOutputIndexBase + (yOutputIndex - 24));
                error = string.Empty;
                return true;
            }
            // "COUNTER n" requires exactly one space and n from 0 to 9. The result is offset by
            // X_IO_STATUS_COUNT, the same placement the variable branch uses.
            if (token.StartsWith("COUNTER ", StringComparison.OrdinalIgnoreCase) &&
                byte.TryParse(token["COUNTER ".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var counterIndex) &&
                counterIndex < 10)
            {
                inputIndex = (byte)(MainForm.X_IO_STATUS_COUNT + counterIndex);
                error = string.Empty;
                return true;
            }
            // "TASK_FLAG n" with n from 0 to 9 maps to the fixed range 50-59.
            if (token.StartsWith("TASK_FLAG ", StringComparison.OrdinalIgnoreCase) &&
                byte.TryParse(token["TASK_FLAG ".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var taskFlagIndex) &&
                taskFlagIndex < 10)
            {
                inputIndex = (byte)(50 + taskFlagIndex);
                error = string.Empty;
                return true;
            }
            // Last resort: variables, either as bare numbers or with a prefix, land after the X
            // inputs. For example, variable 3 encodes as X_IO_STATUS_COUNT + 3.
            if (TryParseProgramVariableIndex(token, out var variableIndex))
            {
                inputIndex = (byte)(MainForm.X_IO_STATUS_COUNT + variableIndex);
                error = string.Empty;
                return true;
            }
            inputIndex = 0;
            error = "input_index invalid: " + text;
            return false;
        }

        /// <summary>
        /// Accepts "X" (any case) followed by at least one digit. Only the leading digit run is
        /// read, so trailing text is ignored: "X12 Door" yields 12. The number must be below
        /// X_IO_STATUS_COUNT; "X" alone fails because end never moves past start.
        /// </summary>
        private static bool TryParseProgramXInputIndex(string text, out byte xIndex)
        {
            xIndex = 0;
            var token = text.Trim();
            if (!token.StartsWith("X", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var start = "X".Length;
            var end = start;
            while (end < token.Length && char.IsDigit(token[end]))
            {
                end++;
            }
            return end > start &&
                   byte.TryParse(token[start..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out xIndex) &&
                   xIndex < MainForm.X_IO_STATUS_COUNT;
        }

        /// <summary>
        /// The "M" prefix is optional, so "3" and "M3" both give motor 3. Only leading digits
        /// count, which lets display strings that start with the number parse back. Values of 8 or
        /// more fail.
        /// </summary>
        private static bool TryParseProgramIndexerMotorTarget(string text, out byte motorIndex)
        {
            motorIndex = 0;
            var token = text.Trim();
            if (token.StartsWith("M", StringComparison.OrdinalIgnoreCase))
            {
                token = token["M".Length..];
            }

            var end = 0;
            while (end < token.Length && char.IsDigit(token[end]))
            {
                end++;
            }
            return end > 0 &&
                   byte.TryParse(token[..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out motorIndex) &&
                   motorIndex < 8;
        }

        /// <summary>
        /// Motors are tried before Y outputs, so a bare number below 8 is always a motor
        /// (targetType 0). For example, "5" is motor 5, while "10" fails the motor range and
        /// becomes Y output 10 (targetType 1). To address Y0-Y7 the text must start with "Y".
        /// </summary>
        private static bool TryEncodeProgramIndexerTarget(string text, out byte targetType, out byte targetIndex)
        {
            if (TryParseProgramIndexerMotorTarget(text, out var motorIndex))
            {
                targetType = 0;
                targetIndex = motorIndex;
                return true;
            }
            if (TryParseProgramYOutputIndex(text, out var yOutputIndex))
            {
                targetType = 1;
                targetIndex = yOutputIndex;
                return true;
            }
            targetType = 0;
            targetIndex = 0;
            return false;
        }

        /// <summary>
        /// Accepts a bare number or "Y" plus leading digits. Either way the index must be below 32.
        /// A bare number that parses but is 32 or more returns false right away and never reaches
        /// the prefix path.
        /// </summary>
        private static bool TryParseProgramYOutputIndex(string text, out byte yIndex)
        {
            yIndex = 0;
            var token = text.Trim();
            if (byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out yIndex))
            {
                return yIndex < 32;
            }
            if (!token.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var start = "Y".Length;
            var end = start;
            while (end < token.Length && char.IsDigit(token[end]))
            {
                end++;
            }
            return end > start &&
                   byte.TryParse(token[start..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out yIndex) &&
                   yIndex < 32;
        }

        /// <summary>
        /// Turns a written IO level into the stored byte. Note the convention: "close"/"ON"
        /// spellings encode as 0 and "open"/"OFF" spellings as 1. Numeric input is accepted only as
        /// 0 or 1.
        /// </summary>
        private static bool TryEncodeProgramIoValue(string text, out byte value)
        {
            var token = text.Trim();
            if (byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value <= 1;
            }
            // Close spellings: simplified and traditional Chinese, English words, plus whatever
            // IsProgramXStateCloseText recognises.
            if (string.Equals(token, "闭合", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "閉合", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "CLOSE", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "CLOSED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "ON", StringComparison.OrdinalIgnoreCase) ||
                IsProgramXStateCloseText(token))
            {
                value = 0;
                return true;
            }
            // Open spellings, the counterpart of the close list above.
            if (string.Equals(token, "断开", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "斷開", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "OPEN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "OFF", StringComparison.OrdinalIgnoreCase) ||
                IsProgramXStateOpenText(token))
            {
                value = 1;
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// Accepts a bare number or a prefix, optionally followed by whitespace, then digits, e.g.
        /// "VAR 3" or "变量3". The index must be below ProgramVariableCount.
        /// </summary>
        private static bool TryParseProgramVariableIndex(string text, out byte variableIndex)
        {
            variableIndex = 0;
            var token = text.Trim();
            if (byte.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out variableIndex))
            {
                return variableIndex < MainForm.ProgramVariableCount;
            }

            // The prefix order matters. "Variable" must come before "VAR", because "Variable5"
            // also starts with "VAR" and would then fail on the letter "i".
            string[] prefixes = ["变量", "Variable", "VAR", "COUNTER"];
            foreach (var prefix in prefixes)
            {
                if (!token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var start = prefix.Length;
                while (start < token.Length && char.IsWhiteSpace(token[start]))
                {
                    start++;
                }
                var end = start;
                while (end < token.Length && char.IsDigit(token[end]))
                {
                    end++;
                }
                // The first matching prefix decides the result, so later prefixes are never tried
                // once one matches.
                return end > start &&
                       byte.TryParse(token[start..end], NumberStyles.Integer, CultureInfo.InvariantCulture, out variableIndex) &&
                       variableIndex < MainForm.ProgramVariableCount;
            }
            return false;
        }

        /// <summary>
        /// Encodes the second operand of a JUMP_IF_INPUT row. The codes are: X close = 0, X open =
        /// 1, manual value = 2, two Y state constants, or ProgramCompareSourceValueIndex paired
        /// with a value-table index in compareIndex. compareValue is used only by the manual
        /// source. A missing compare_source is read with "STATE_CLOSE" as its fallback.
        /// </summary>
        private bool TryEncodeProgramCompareSource(
            ProgramOperationRowModel model,
            out byte compareSource,
            out byte compareIndex,
            out uint compareValue,
            out string error)
        {
            var sourceText = GetProgramParam(model, "compare_source", "STATE_CLOSE").Trim();
            compareIndex = 0;
            compareValue = 0;
            // The state texts must be tested before TryEncodeProgramInputIndex, which would
            // otherwise collapse them to its true/false value indices and lose the distinct source
            // codes.
            if (IsProgramXStateCloseText(sourceText))
            {
                compareSource = 0;
                error = string.Empty;
                return true;
            }
            if (IsProgramXStateOpenText(sourceText))
            {
                compareSource = 1;
                error = string.Empty;
                return true;
            }
            if (IsProgramYStateCloseText(sourceText))
            {
                compareSource = ProgramCompareSourceYStateClose;
                error = string.Empty;
                return true;
            }
            if (IsProgramYStateOpenText(sourceText))
            {
                compareSource = ProgramCompareSourceYStateOpen;
                error = string.Empty;
                return true;
            }
            if (TryEncodeProgramInputIndex(sourceText, out var inputIndex, out var inputError))
            {
                // Only Y-prefixed sources get the extra capability check. error comes from
                // TryValidateProgramYOutputCapability.
                if (sourceText.StartsWith("Y", StringComparison.OrdinalIgnoreCase) &&
                    TryParseProgramYOutputIndex(sourceText, out var yOutputIndex) &&
                    !TryValidateProgramYOutputCapability(yOutputIndex, "JUMP_IF_INPUT.compare_source", out error))
                {
                    compareSource = 0;
                    return false;
                }
                compareSource = ProgramCompareSourceValueIndex;
                compareIndex = inputIndex;
                error = string.Empty;
                return true;
            }
            // Manual values accept the literal "MANUAL_VALUE" or any localized manual-input label.
            if (string.Equals(sourceText, "MANUAL_VALUE", StringComparison.OrdinalIgnoreCase) ||
                IsJumpIfInputManualValueText(sourceText))
            {
                compareSource = 2;
                // A boolean spelling stores 1 or 0. Otherwise compare_value must parse as an
                // unsigned 32-bit number, and TryGetUInt32Param supplies both the value and the
                // error.
                if (TryParseProgramBooleanValue(GetProgramParam(model, "compare_value", "0"), out var boolValue))
                {
                    compareValue = boolValue ? 1U : 0U;
                    error = string.Empty;
                    return true;
                }
                return TryGetUInt32Param(model, "compare_value", out compareValue, out error);
            }
            compareSource = 0;
            error = "compare_source invalid: " + sourceText;
            return false;
        }

        /// <summary>
        /// Comparison operators map to codes 0-5 in this order: =, &lt;, &gt;, &lt;=, &gt;=,
        /// &lt;&gt;. Matching is exact after trimming, so "==" or "!=" are rejected.
        /// </summary>
        private static bool TryEncodeProgramCondition(string text, out byte condition, out string error)
        {
            switch (text.Trim())
            {
                case "=": condition = 0; error = string.Empty; return true;
                case "<": condition = 1; error = string.Empty; return true;
                case ">": condition = 2; error = string.Empty; return true;
                case "<=": condition = 3; error = string.Empty; return true;
                case ">=": condition = 4; error = string.Empty; return true;
                case "<>": condition = 5; error = string.Empty; return true;
                default: condition = 0; error = "condition invalid: " + text; return false;
            }
        }

        /// <summary>
        /// Variable assignment modes: "=" sets (0), "+" adds (1), "-" subtracts (2).
        /// </summary>
        private static bool TryEncodeVarAssignMode(string text, out byte mode, out string error)
        {
            switch (text.Trim())
            {
                case "=": mode = 0; error = string.Empty; return true;
                case "+": mode = 1; error = string.Empty; return true;
                case "-": mode = 2; error = string.Empty; return true;
                default: mode = 0; error = "assign_mode invalid: " + text; return false;
            }
        }

        /// <summary>
        /// In multi-axis interpolation mode only motors 4-7 are offered, because motors 0-3 are
        /// rejected there by TryValidateProgramMotorIndex. Otherwise all eight motors, 0-7, are
        /// offered.
        /// </summary>
        private IEnumerable<string> GetProgramMotorIndexOptions()
        {
            var multiAxis = IsMultiAxisInterpolationMode();
            var start = multiAxis ? 4 : 0;
            var count = multiAxis ? 4 : 8;
            return Enumerable.Range(start, count).Select(GetMotorDisplayText);
        }

        /// <summary>
        /// Unparseable text falls back to the first selectable motor: 4 in multi-axis mode,
        /// otherwise 0.
        /// </summary>
        private string GetProgramMotorIndexEditorValue(string value)
        {
            return TryParseProgramIndexerMotorTarget(value, out var motorIndex) && motorIndex < 8
                ? GetMotorDisplayText(motorIndex)
                : GetMotorDisplayText(IsMultiAxisInterpolationMode() ? 4 : 0);
        }

        /// <summary>
        /// Lists choices in the same families that TryEncodeProgramInputIndex accepts: the state
        /// constants, the 0/1 literals, X inputs, Y outputs, timer value and timeout slots, then
        /// variables.
        /// </summary>
        private IEnumerable<string> GetProgramInputIndexOptions()
        {
            return
            [
                GetProgramXStateCloseDisplayText(),
                GetProgramXStateOpenDisplayText(),
                GetProgramYStateCloseDisplayText(),
                GetProgramYStateOpenDisplayText(),
                "0",
                "1",
                .. Enumerable.Range(0, X_IO_STATUS_COUNT).Select(i => GetXInputDisplayText(i)),
                .. GetProgramOutputIndexOptions(),
                .. Enumerable.Range(0, ProgramTaskTimerCount).Select(i => $"T{i}.Value"),
                .. Enumerable.Range(0, ProgramTaskTimerCount).Select(i => $"T{i}.Timeout"),
                .. GetProgramVariableOptions()
            ];
        }

        private IEnumerable<string> GetProgramXInputIndexOptions()
        {
            return Enumerable.Range(0, X_IO_STATUS_COUNT).Select(GetXInputDisplayText);
        }

        private IEnumerable<string> GetProgramIndexerTargetOptions()
        {
            return [.. GetProgramMotorIndexOptions(), .. GetProgramOutputIndexOptions()];
        }

        private string GetProgramXStateCloseDisplayText() => ProgramXStateCloseText;

        private string GetProgramXStateOpenDisplayText() => ProgramXStateOpenText;

        private string GetProgramYStateCloseDisplayText() => ProgramYStateCloseText;

        private string GetProgramYStateOpenDisplayText() => ProgramYStateOpenText;

        /// <summary>
        /// Normalizes a stored operand into the option text used by the editor, checking the
        /// families in roughly the encoder's order. Anything unrecognised is handed to
        /// GetProgramVariableDisplayValue.
        /// </summary>
        private string GetProgramInputIndexDisplayValue(string value)
        {
            var token = value.Trim();
            if (IsProgramXStateCloseText(token))
            {
                return GetProgramXStateCloseDisplayText();
            }
            if (IsProgramXStateOpenText(token))
            {
                return GetProgramXStateOpenDisplayText();
            }
            if (IsProgramYStateCloseText(token))
            {
                return GetProgramYStateCloseDisplayText();
            }
            if (IsProgramYStateOpenText(token))
            {
                return GetProgramYStateOpenDisplayText();
            }
            if (string.Equals(token, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "False", StringComparison.OrdinalIgnoreCase))
            {
                return "0";
            }
            if (string.Equals(token, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "True", StringComparison.OrdinalIgnoreCase))
            {
                return "1";
            }
            if (TryParseProgramTimerInput(token, out var timerId, out var readTimeout))
            {
                return $"T{timerId}.{(readTimeout ? "Timeout" : "Value")}";
            }

            if (TryParseProgramXInputIndex(value, out var xIndex))
            {
                return GetXInputDisplayText(xIndex);
            }
            // As in the encoder, a bare number is not treated as a Y output here. It falls through
            // to the variable display.
            if (token.StartsWith("Y", StringComparison.OrdinalIgnoreCase) &&
                TryParseProgramYOutputIndex(token, out var yOutputIndex))
            {
                return GetProgramOutputIndexDisplayText(yOutputIndex);
            }
            return GetProgramVariableDisplayValue(value);
        }

        /// <summary>
        /// Offers Y outputs from start up to, but not including, the current output limit. For
        /// example, with a limit of 24 in multi-axis mode the list is Y4-Y23, 20 entries. The limit
        /// must be at least start, since Enumerable.Range throws on a negative count.
        /// </summary>
        private IEnumerable<string> GetProgramOutputIndexOptions()
        {
            var start = IsMultiAxisInterpolationMode() ? 4 : 0;
            var limit = GetCurrentYOutputLimit();
            return Enumerable.Range(start, limit - start).Select(GetProgramOutputIndexDisplayText);
        }

        private string GetProgramOutputIndexDisplayText(int index)
        {
            return GetYOutputDisplayText(index);
        }

        /// <summary>
        /// Uses the same motor-first precedence as TryEncodeProgramIndexerTarget. Unparseable text
        /// is returned trimmed but otherwise unchanged.
        /// </summary>
        private string GetProgramIndexerTargetDisplayValue(string value)
        {
            var token = value.Trim();
            if (TryParseProgramIndexerMotorTarget(token, out var motorIndex))
            {
                return GetMotorDisplayText(motorIndex);
            }
            if (TryParseProgramYOutputIndex(token, out var yOutputIndex))
            {
                return GetProgramOutputIndexDisplayText(yOutputIndex);
            }
            return token;
        }

        private string GetProgramOutputIndexDisplayValue(string value)
        {
            return TryParseProgramYOutputIndex(value, out var yOutputIndex)
                ? GetProgramOutputIndexDisplayText(yOutputIndex)
                : value;
        }

        /// <summary>
        /// Code 0 shows the Close label and 1 the Open label, so "ON" is displayed as Close,
        /// matching TryEncodeProgramIoValue.
        /// </summary>
        private string GetProgramIoValueDisplayValue(string value)
        {
            return TryEncodeProgramIoValue(value, out var encoded)
                ? (encoded == 0 ? LocalText("闭合", "Close") : LocalText("断开", "Open"))
                : value;
        }

        /// <summary>
        /// Display counterpart of TryEncodeProgramCompareSource. It maps the state constants and
        /// the 0/1 literals to option text. "COUNTER n" (n below ProgramVariableCount) shows as
        /// variable n, and "TASK_FLAG n" (n from 0 to 9) shows as variable n + 10.
        /// </summary>
        private string GetProgramCompareSourceDisplayValue(string value)
        {
            var token = value.Trim();
            if (IsProgramXStateCloseText(token))
            {
                return GetProgramXStateCloseDisplayText();
            }
            if (IsProgramXStateOpenText(token))
            {
                return GetProgramXStateOpenDisplayText();
            }
            if (IsProgramYStateCloseText(token))
            {
                return GetProgramYStateCloseDisplayText();
            }
            if (IsProgramYStateOpenText(token))
            {
                return GetProgramYStateOpenDisplayText();
            }
            if (string.Equals(token, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "False", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "True", StringComparison.OrdinalIgnoreCase))
            {
                return GetProgramInputIndexDisplayValue(token);
            }
            if (token.StartsWith("COUNTER ", StringComparison.OrdinalIgnoreCase) &&
                byte.TryParse(token["COUNTER ".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var counterIndex) &&
                counterIndex < MainForm.ProgramVariableCount)
            {
                return GetProgramVariableDisplayText(counterIndex);
            }
            if (token.StartsWith("TASK_FLAG ", StringComparison.OrdinalIgnoreCase) &&
                byte.TryParse(token["TASK_FLAG ".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var taskFlagIndex) &&
                taskFlagIndex < 10)
            {
                return GetProgramVariableDisplayText(taskFlagIndex + 10);
            }
            return GetProgramVariableDisplayValue(token);
        }

        /// <summary>
        /// With the literal MANUAL_VALUE source, the raw compare_value text is shown. Any other
        /// source is formatted as a compare-source option.
        /// </summary>
        private string GetJumpIfInputValue2DisplayValue(ProgramOperationRowModel model)
        {
            var source = GetProgramParam(model, "compare_source", MainForm.ProgramXStateCloseText);
            return string.Equals(source, "MANUAL_VALUE", StringComparison.OrdinalIgnoreCase)
                ? GetProgramParam(model, "compare_value", "0")
                : GetProgramCompareSourceDisplayValue(source);
        }

        /// <summary>
        /// Same result as the display variant above, used to seed the cell editor.
        /// </summary>
        private string GetJumpIfInputValue2EditorValue(ProgramOperationRowModel model)
        {
            var source = GetProgramParam(model, "compare_source", MainForm.ProgramXStateCloseText);
            return string.Equals(source, "MANUAL_VALUE", StringComparison.OrdinalIgnoreCase)
                ? GetProgramParam(model, "compare_value", "0")
                : GetProgramCompareSourceDisplayValue(source);
        }

        /// <summary>
        /// Recognises every label for the manual-input compare source: the configured text, a
        /// traditional Chinese label, the code word and an English label. All are compared
        /// case-insensitively after trimming.
        /// </summary>
        private static bool IsJumpIfInputManualValueText(string text)
        {
            var token = text.Trim();
            return string.Equals(token, MainForm.ProgramJumpIfManualValueText, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(token, "手動輸入", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(token, "MANUAL_VALUE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(token, "Manual Input", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts only a non-empty run of digits. NumberStyles.None rejects signs, spaces and
        /// separators. A value above uint.MaxValue (4294967295) fails, leaving value 0.
        /// </summary>
        private static bool TryParseJumpIfInputManualValue(string text, out uint value)
        {
            var token = text.Trim();
            value = 0;
            return token.Length > 0 &&
                   token.All(char.IsDigit) &&
                   uint.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Motors must be 0-7. In multi-axis interpolation mode, motors 0-3 are also rejected,
        /// matching the options offered by GetProgramMotorIndexOptions. The error text names the
        /// operation.
        /// </summary>
        private bool TryValidateProgramMotorIndex(byte motorIndex, string operationName, out string error)
        {
            if (motorIndex >= 8)
            {
                error = $"{operationName} motor 必须在 0-7 之间";
                return false;
            }
            if (IsMultiAxisInterpolationMode() && motorIndex < 4)
            {
                error = $"启用CNC多轴插补时，{operationName} 不能使用 motor 0-3";
                return false;
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Case-insensitive through ToUpperInvariant: "cw"/"0" give clockwise 0, and "ccw"/"1" give
        /// counter-clockwise 1.
        /// </summary>
        private static bool TryEncodeArcDirection(string text, out byte direction, out string error)
        {
            switch (text.Trim().ToUpperInvariant())
            {
                case "CW":
                case "0":
                    direction = 0; error = string.Empty; return true;
                case "CCW":
                case "1":
                    direction = 1; error = string.Empty; return true;
                default:
                    direction = 0; error = "direction invalid: " + text; return false;
            }
        }

        /// <summary>
        /// Every record starts with this 4-byte header. recordSize is the whole record length,
        /// header included. The trailing 16-bit word is always written as zero.
        /// </summary>
        private static void AppendRecordHeader(List<byte> buffer, byte opCode, byte recordSize)
        {
            buffer.Add(opCode);
            buffer.Add(recordSize);
            AppendUInt16LE(buffer, 0);
        }

        /// <summary>
        /// Header plus five 32-bit fields gives 4 + 5 × 4 = 24 bytes, which is why 24 is passed as
        /// the record size. The field order is fixed.
        /// </summary>
        private static void AppendPickOrPlaceRecord(
            List<byte> buffer,
            byte opCode,
            uint pointIndex,
            uint safeZ,
            uint ioIndex,
            uint ioValue,
            uint ioDelayMs)
        {
            AppendRecordHeader(buffer, opCode, 24);
            AppendUInt32LE(buffer, pointIndex);
            AppendUInt32LE(buffer, safeZ);
            AppendUInt32LE(buffer, ioIndex);
            AppendUInt32LE(buffer, ioValue);
            AppendUInt32LE(buffer, ioDelayMs);
        }

        /// <summary>
        /// Low byte first: 0x1234 is written as 0x34, 0x12.
        /// </summary>
        private static void AppendUInt16LE(List<byte> buffer, ushort value)
        {
            buffer.Add((byte)(value & 0xFF));
            buffer.Add((byte)((value >> 8) & 0xFF));
        }

        /// <summary>
        /// Least significant byte first: 0x01020304 is written as 04 03 02 01.
        /// </summary>
        private static void AppendUInt32LE(List<byte> buffer, uint value)
        {
            buffer.Add((byte)(value & 0xFF));
            buffer.Add((byte)((value >> 8) & 0xFF));
            buffer.Add((byte)((value >> 16) & 0xFF));
            buffer.Add((byte)((value >> 24) & 0xFF));
        }

        /// <summary>
        /// Reverses AppendUInt16LE: bytes 0x34, 0x12 at offset give 0x1234. Two bytes from offset
        /// must exist.
        /// </summary>
        private static ushort ParseUInt16Le(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        /// <summary>
        /// Each byte is widened to uint before shifting, so a top byte of 0x80 or more stays a
        /// large positive value instead of going through a signed int. Four bytes from offset must
        /// exist.
        /// </summary>
        private static uint ParseUInt32Le(byte[] buffer, int offset)
        {
            return buffer[offset] |
                   ((uint)buffer[offset + 1] << 8) |
                   ((uint)buffer[offset + 2] << 16) |
                   ((uint)buffer[offset + 3] << 24);
        }

        /// <summary>
        /// Reads the IO index from the byte at +4 and the value from +5. delay_ms comes from the
        /// 32-bit field at +8 only when the record is at least 12 bytes; shorter records get 0.
        /// </summary>
        private static ProgramOperationRowModel ParseIoWriteRecord(byte[] image, int offset, int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("IO_WRITE");
            model.Parameters["io_index"] = image[offset + 4].ToString(CultureInfo.InvariantCulture);
            model.Parameters["io_value"] = image[offset + 5].ToString(CultureInfo.InvariantCulture);
            model.Parameters["delay_ms"] = (recordSize >= 12 ? ParseUInt32Le(image, offset + 8) : 0U).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// The delay is the 32-bit field right after the header.
        /// </summary>
        private static ProgramOperationRowModel ParseDelayRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("DELAY_MS");
            model.Parameters["delay_ms"] = ParseUInt32Le(image, offset + 4).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// The timer number is a single byte at +4, rendered as "T{n}" so it round-trips through
        /// the timer parsers. The preset is the 32-bit field at +8.
        /// </summary>
        private static ProgramOperationRowModel ParseTimerStartRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("TIMER_START");
            model.Parameters["timer_id"] = $"T{image[offset + 4]}";
            model.Parameters["preset_ms"] = ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// Records shorter than 12 bytes carry no compensation field and get 0xFFFFFFFF. opType
        /// lets other opcodes that share this layout reuse the parser.
        /// </summary>
        private static ProgramOperationRowModel ParseMovePointIdRecord(byte[] image, int offset, int recordSize, string opType = "MOVE_POINT_ID")
        {
            var model = CreateDefaultProgramOperationModel(opType);
            model.Parameters["point_index"] = ParseUInt32Le(image, offset + 4).ToString(CultureInfo.InvariantCulture);
            model.Parameters["compensation_id"] = (recordSize >= 12 ? ParseUInt32Le(image, offset + 8) : 0xFFFFFFFFU).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// When the flag bit is set, the point index refers to a variable. The masked bits give its
        /// number, written as "变量n", a form TryParseProgramVariableIndex accepts back.
        /// </summary>
        private static string FormatProgramPointIndexParam(uint encodedValue)
        {
            if ((encodedValue & MainForm.ProgramPointIndexVariableFlag) == 0)
            {
                return encodedValue.ToString(CultureInfo.InvariantCulture);
            }
            var variableIndex = encodedValue & MainForm.ProgramPointIndexVariableMask;
            return "变量" + variableIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Coordinates are reinterpreted as signed 32-bit values, so 0xFFFFFFFF displays as -1. r
        /// is read only for records of at least 20 bytes, and compensation_id only for at least 24;
        /// otherwise it is 0xFFFFFFFF.
        /// </summary>
        private static ProgramOperationRowModel ParseMoveXyzRecord(byte[] image, int offset, int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("MOVE_XYZR");
            model.Parameters["x"] = ((int)ParseUInt32Le(image, offset + 4)).ToString(CultureInfo.InvariantCulture);
            model.Parameters["y"] = ((int)ParseUInt32Le(image, offset + 8)).ToString(CultureInfo.InvariantCulture);
            model.Parameters["z"] = ((int)ParseUInt32Le(image, offset + 12)).ToString(CultureInfo.InvariantCulture);
            if (recordSize >= 20)
            {
                model.Parameters["r"] = ((int)ParseUInt32Le(image, offset + 16)).ToString(CultureInfo.InvariantCulture);
            }
            model.Parameters["compensation_id"] = (recordSize >= 24 ? ParseUInt32Le(image, offset + 20) : 0xFFFFFFFFU).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// Two layouts share this opcode and are told apart by size. Records of 16 bytes or more
        /// hold signed x/y/z, plus r and compensation_id under the same size thresholds as
        /// MOVE_XYZR.
        /// </summary>
        private static ProgramOperationRowModel ParseMoveRelativeRecord(byte[] image, int offset, int recordSize)
        {
            var model = CreateDefaultProgramOperationModel("MOVE_RELATIVE");
            if (recordSize >= 16)
            {
                model.Parameters["x"] = ((int)ParseUInt32Le(image, offset + 4)).ToString(CultureInfo.InvariantCulture);
                model.Parameters["y"] = ((int)ParseUInt32Le(image, offset + 8)).ToString(CultureInfo.InvariantCulture);
                model.Parameters["z"] = ((int)ParseUInt32Le(image, offset + 12)).ToString(CultureInfo.InvariantCulture);
                if (recordSize >= 20)
                {
                    model.Parameters["r"] = ((int)ParseUInt32Le(image, offset + 16)).ToString(CultureInfo.InvariantCulture);
                }
                model.Parameters["compensation_id"] = (recordSize >= 24 ? ParseUInt32Le(image, offset + 20) : 0xFFFFFFFFU)
                    .ToString(CultureInfo.InvariantCulture);
                return model;
            }

            // The compact layout holds an axis byte at +4, a direction byte at +5 and a step count
            // at +8. NormalizeProgramOperationModel then adjusts the model built from these
            // fields.
            model.Parameters["axis"] = image[offset + 4].ToString(CultureInfo.InvariantCulture);
            model.Parameters["direction"] = image[offset + 5].ToString(CultureInfo.InvariantCulture);
            model.Parameters["steps"] = ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
            NormalizeProgramOperationModel(model);
            return model;
        }

        /// <summary>
        /// x, y and z are printed as unsigned values, while the centre offsets i and j are
        /// reinterpreted as signed. The direction byte at +24 is decoded to its text form.
        /// </summary>
        private static ProgramOperationRowModel ParseArcXyRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("ARC_XY");
            model.Parameters["x"] = ParseUInt32Le(image, offset + 4).ToString(CultureInfo.InvariantCulture);
            model.Parameters["y"] = ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
            model.Parameters["z"] = ParseUInt32Le(image, offset + 12).ToString(CultureInfo.InvariantCulture);
            model.Parameters["i"] = ((int)ParseUInt32Le(image, offset + 16)).ToString(CultureInfo.InvariantCulture);
            model.Parameters["j"] = ((int)ParseUInt32Le(image, offset + 20)).ToString(CultureInfo.InvariantCulture);
            model.Parameters["direction"] = DecodeArcDirection(image[offset + 24]);
            return model;
        }

        /// <summary>
        /// Six consecutive unsigned 32-bit fields, from +4 to +27, give the start, via and end
        /// points in XY.
        /// </summary>
        private static ProgramOperationRowModel ParseArcThreePointXyRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("ARC_THREE_POINT_XY");
            model.Parameters["start_x"] = ParseUInt32Le(image, offset + 4).ToString(CultureInfo.InvariantCulture);
            model.Parameters["start_y"] = ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
            model.Parameters["via_x"] = ParseUInt32Le(image, offset + 12).ToString(CultureInfo.InvariantCulture);
            model.Parameters["via_y"] = ParseUInt32Le(image, offset + 16).ToString(CultureInfo.InvariantCulture);
            model.Parameters["end_x"] = ParseUInt32Le(image, offset + 20).ToString(CultureInfo.InvariantCulture);
            model.Parameters["end_y"] = ParseUInt32Le(image, offset + 24).ToString(CultureInfo.InvariantCulture);
            return model;
        }

        /// <summary>
        /// The centre and radius are unsigned 32-bit fields. The direction byte follows at +16.
        /// </summary>
        private static ProgramOperationRowModel ParseCircleXyRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("CIRCLE_XY");
            model.Parameters["center_x"] = ParseUInt32Le(image, offset + 4).ToString(CultureInfo.InvariantCulture);
            model.Parameters["center_y"] = ParseUInt32Le(image, offset + 8).ToString(CultureInfo.InvariantCulture);
            model.Parameters["radius"] = ParseUInt32Le(image, offset + 12).ToString(CultureInfo.InvariantCulture);
            model.Parameters["direction"] = DecodeArcDirection(image[offset + 16]);
            return model;
        }

        /// <summary>
        /// The axis mask byte at +4 is decoded to text. A stored home mode of 0 is shown as mode 2;
        /// other values pass through unchanged.
        /// </summary>
        private static ProgramOperationRowModel ParseHomeRecord(byte[] image, int offset)
        {
            var model = CreateDefaultProgramOperationModel("HOME");
            model.Parameters["axis_mask"] = DecodeHomeAxisMask(image[offset + 4]);
            model.Parameters["home_mode"] = (image[offset + 5] == 0 ? 2 : image[offset + 5]).ToString(CultureInfo.InvariantCulture);
            return model;
        }
    }
}
