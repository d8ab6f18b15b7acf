/*
 * Helpers behind the configuration and template screens: labelling a template's source machine,
 * checking program slots before they are stored, chessboard corner detection and Mat conversion
 * for calibration, shortening status messages, and reading or exiting the machine's configuration
 * session. CompactStatusText turns a long message into the short summary that SetStatusWithSummary
 * shows, and the full text goes to the tooltip. TryReadConfigurationImageChunk changes both the
 * caller's request buffer and its chunk limit, so a smaller limit chosen after a transport failure
 * carries over to later chunks. TryLoadMachineConfiguration depends on TryGetConfigurationOwnerId,
 * which may look up an owner id and cache it in _editorMachineId for later calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using OpenCvSharp;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns "name / UID" when both are set and the name alone when the UID is blank. When
        /// the name is blank it returns a fixed fallback label, even if a UID is present.
        /// </summary>
        private static string SourceMachineText(HostProgramTemplate template)
        {
            if (!string.IsNullOrWhiteSpace(template.SourceMachineName))
            {
                if (!string.IsNullOrWhiteSpace(template.SourceMcuUid))
                {
                    return template.SourceMachineName + " / " + template.SourceMcuUid;
                }

                return template.SourceMachineName;
            }

            return "未指定机器";
        }

        /// <summary>
        /// Builds each requested slot's image only to see whether it can be built, and discards the
        /// bytes. Indexes outside _programSlots are skipped without error. An empty sequence
        /// returns true with an empty error.
        /// </summary>
        private bool TryValidateProgramSlotsBeforeStorage(IEnumerable<int> slotIndexes, out string error)
        {
            // Distinct builds a slot listed more than once only one time. The loop stops at the
            // first slot that fails, so only that slot's error is reported.
            foreach (int slotIndex in slotIndexes.Distinct())
            {
                if (slotIndex >= 0
                    && slotIndex < _programSlots.Count
                    && !TryBuildProgramSlotImage(_programSlots[slotIndex], out byte[] _, out string buildError))
                {
                    // The message starts with the slot's status name so the user can tell which
                    // slot blocked the save.
                    error = GetProgramSlotStatusName(slotIndex) + " 不能保存：" + buildError;
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// A new array is built on each call, in order 01 to 16, so index 0 is pbCalib01.
        /// </summary>
        private PictureBox[] GetCalibPictureBoxes()
        {
            return new PictureBox[]
            {
                pbCalib01, pbCalib02, pbCalib03, pbCalib04,
                pbCalib05, pbCalib06, pbCalib07, pbCalib08,
                pbCalib09, pbCalib10, pbCalib11, pbCalib12,
                pbCalib13, pbCalib14, pbCalib15, pbCalib16,
            };
        }

        /// <summary>
        /// On success, corners holds the detected inner corners refined to sub-pixel accuracy.
        /// Callers should use corners only when this returns true.
        /// </summary>
        private bool TryDetectChessboard(Mat img, int cols, int rows, out Point2f[] corners)
        {
            corners = null;
            // cols and rows count inner corners, not squares. A board of 10 by 7 squares therefore
            // uses 9 and 6.
            OpenCvSharp.Size patternSize = new OpenCvSharp.Size(cols, rows);
            // FastCheck rejects frames with no board quickly. AdaptiveThresh and NormalizeImage
            // help detection under uneven lighting. A null corner array is also treated as not
            // found.
            if (!Cv2.FindChessboardCorners(
                    img,
                    patternSize,
                    out corners,
                    ChessboardFlags.AdaptiveThresh | ChessboardFlags.NormalizeImage | ChessboardFlags.FastCheck)
                || corners == null)
            {
                return false;
            }

            Mat gray = new Mat();
            // CornerSubPix needs a single-channel image, so three-channel BGR input is converted
            // to gray. Any other input is cloned as it is.
            if (img.Channels() == 3)
            {
                Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            }
            else
            {
                gray = img.Clone();
            }

            // An 11x11 half-window searches a 23x23 pixel area around each corner, and (-1,-1)
            // turns off the dead zone. Refinement stops after 30 iterations or once a corner moves
            // less than 0.001 pixel.
            corners = Cv2.CornerSubPix(
                gray,
                corners,
                new OpenCvSharp.Size(11, 11),
                new OpenCvSharp.Size(-1, -1),
                new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 30, 0.001));
            gray.Dispose();
            return true;
        }

        /// <summary>
        /// Shows the index 1-based. With calibIdx 0 and 16 entries in calibImgs, the text is
        /// "CalibIdx = 1 / 16".
        /// </summary>
        private void UpdateCalibStatus()
        {
            // Skips the update while the status label does not exist yet.
            if (tsLblStatus != null)
            {
                SetStatus($"CalibIdx = {calibIdx + 1} / {calibImgs.Length}");
            }
        }

        /// <summary>
        /// Converts a Mat to a 24-bit Bitmap. It shows a message box and returns null for a null,
        /// empty or disposed Mat, an unsupported type, or any exception during conversion.
        /// </summary>
        private Bitmap MatToBitmapSafe(Mat src)
        {
            try
            {
                if (src == null)
                {
                    AppMessageBox.Show("Mat ? null");
                    return null;
                }

                // The dump is built before validation so both rejection messages can show the same
                // Mat details.
                string debugInfo = "=== Mat Debug Info ===\r\n"
                    + $"Empty: {src.Empty()}\r\n"
                    + $"IsDisposed: {src.IsDisposed}\r\n"
                    + $"Width x Height: {src.Width} x {src.Height}\r\n"
                    + $"Channels: {src.Channels()}\r\n"
                    + $"Type: {src.Type()}\r\n"
                    + $"Step: {src.Step()}\r\n"
                    + $"Data Ptr: {src.Data}\r\n";

                if (src.Empty() || src.IsDisposed || src.Width <= 0 || src.Height <= 0 || src.Data == IntPtr.Zero)
                {
                    AppMessageBox.Show(debugInfo, "Mat 无效");
                    return null;
                }

                Mat bgr = new Mat();
                // Only 8-bit Mats with one or three channels are accepted. Gray is expanded to BGR
                // so that one copy loop handles both. Format24bppRgb stores each pixel as B,G,R
                // bytes, so BGR rows copy across without reordering.
                if (src.Type() == MatType.CV_8UC1)
                {
                    Cv2.CvtColor(src, bgr, ColorConversionCodes.GRAY2BGR);
                }
                else if (src.Type() == MatType.CV_8UC3)
                {
                    bgr = src.Clone();
                }
                else
                {
                    AppMessageBox.Show(debugInfo + "\r\n不支持的 Mat 类型");
                    return null;
                }

                int width = bgr.Width;
                int height = bgr.Height;
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                Rectangle lockRect = new Rectangle(0, 0, width, height);
                BitmapData bitmapData = bitmap.LockBits(lockRect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
                // Rows are copied one at a time because the Mat step and the bitmap stride can
                // differ. The stride is padded to a multiple of 4: a width of 5 gives 15 row bytes
                // but a stride of 16, and the padding byte is left untouched.
                int srcStep = (int)bgr.Step();
                int dstStride = bitmapData.Stride;
                int rowBytes = width * 3;
                byte[] rowBuffer = new byte[rowBytes];
                for (int y = 0; y < height; y++)
                {
                    // The pixels pass through a managed buffer because Marshal.Copy cannot copy
                    // directly between two unmanaged pointers.
                    Marshal.Copy(bgr.Data + y * srcStep, rowBuffer, 0, rowBytes);
                    IntPtr dstRow = bitmapData.Scan0 + y * dstStride;
                    Marshal.Copy(rowBuffer, 0, dstRow, rowBytes);
                }

                // The bits must be unlocked before the bitmap is returned, or later drawing with
                // it fails.
                bitmap.UnlockBits(bitmapData);
                bgr.Dispose();
                return bitmap;
            }
            catch (Exception ex)
            {
                AppMessageBox.Show("MatToBitmapSafe 崩溃：\r\n" + ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the first `bytes` bytes of the given row, starting at Data + row * step. Nothing
        /// checks row or bytes against the Mat's size, so the caller must keep both inside the
        /// image.
        /// </summary>
        private static byte[] MatRowToBytes(Mat m, int row, int bytes)
        {
            byte[] buffer = new byte[bytes];
            Marshal.Copy(IntPtr.Add(m.Data, row * (int)m.Step()), buffer, 0, bytes);
            return buffer;
        }

        /// <summary>
        /// Writes one line per matrix row, with values tab-separated and six decimals each. A 2x2
        /// identity gives "1.000000\t0.000000" and then "0.000000\t1.000000". A null or empty Mat
        /// gives an empty string.
        /// </summary>
        private static string MatToStr(Mat m)
        {
            if (m == null || m.Empty())
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            for (int r = 0; r < m.Rows; r++)
            {
                for (int c = 0; c < m.Cols; c++)
                {
                    builder.Append(GetMatValueAsDouble(m, r, c).ToString("F6"));
                    if (c != m.Cols - 1)
                    {
                        builder.Append('\t');
                    }
                }

                builder.AppendLine();
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reads one element of a single-channel Mat by matching its exact type. Any other type
        /// tries a double read, and if that throws, the result is 0.
        /// </summary>
        private static double GetMatValueAsDouble(Mat m, int r, int c)
        {
            MatType type = m.Type();
            if (type == MatType.CV_64FC1)
            {
                return m.Get<double>(r, c);
            }

            if (type == MatType.CV_32FC1)
            {
                return m.Get<float>(r, c);
            }

            if (type == MatType.CV_32SC1)
            {
                return m.Get<int>(r, c);
            }

            if (type == MatType.CV_16SC1)
            {
                return m.Get<short>(r, c);
            }

            if (type == MatType.CV_16UC1)
            {
                return m.Get<ushort>(r, c);
            }

            if (type == MatType.CV_8UC1)
            {
                return m.Get<byte>(r, c);
            }

            if (type == MatType.CV_8SC1)
            {
                return m.Get<sbyte>(r, c);
            }

            try
            {
                return m.Get<double>(r, c);
            }
            catch
            {
                return 0d;
            }
        }

        /// <summary>
        /// Reduces a status message to a short English label in three stages. First, fixed patterns
        /// over the whole message are tried. Next, the text before the first colon is classified as
        /// subject, action and outcome. Last, the translated message is shortened. The first match
        /// wins, so the order of the checks decides the result.
        /// </summary>
        private static string CompactStatusText(string text)
        {
            // The English translation is used when one exists, so that the English patterns below
            // also apply to Chinese messages.
            string source = AppLocalization.TryTranslateChinese(text, AppUiLanguage.English, out string translated)
                ? translated
                : text;
            // header stays empty until the fixed patterns have all failed. HeaderHas is only
            // called after header is set below.
            string header = string.Empty;
            string compact = Regex.Replace(source, @"\s+", " ").Trim();
            const RegexOptions matchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

            bool Has(string pattern) => Regex.IsMatch(compact, pattern, matchOptions);

            bool HeaderHas(string pattern) => Regex.IsMatch(header, pattern, matchOptions);

            // Text inside straight or curly quotes is removed so that a quoted name such as "save
            // failed" cannot trigger a pattern. A message made only of quoted text returns an
            // empty string.
            compact = Regex.Replace(compact, "[“\"][^”\"]*[”\"]", string.Empty);
            if (compact.Length == 0)
            {
                return string.Empty;
            }

            if (Has("^startup check.*?(?:locked|blocked)"))
            {
                return "Run blocked; mode mismatch";
            }

            // The vision and parameter checks come before the generic startup fail and incomplete
            // checks. Otherwise those generic patterns would catch these messages first.
            if (Has("^(?:startup (?:load|loading)|bootloading).*?(?:vision|visual).*?fail"))
            {
                return "Startup: Vision failed";
            }

            if (Has("^(?:startup (?:load|loading)|bootloading).*?(?:settings|parameters?).*?(?:incomplete|not.*completed)"))
            {
                return "Startup: Params incomplete";
            }

            if (Has("^(?:startup (?:load|loading)|bootloading).*?fail"))
            {
                return "Startup failed";
            }

            if (Has("^(?:startup (?:load|loading)|bootloading).*?incomplete"))
            {
                return "Startup incomplete";
            }

            if (Has("^(?:startup (?:load|loading)|bootloading).*?complete"))
            {
                return "Startup OK";
            }

            if (Has("^.*?tasks?.*?(?:read|written|saved).*?(?:dictionary|name).*?(?:fail|incomplete)"))
            {
                return "Tasks OK; Dict failed";
            }

            if (Has("^(?:motion|system).*?parameters?.*?read.*?(?:vision|visual).*?fail"))
            {
                return "Params OK; Vision failed";
            }

            // Both conditions are needed: the message mentions saving to the MCU and also says the
            // database or mirror was not updated.
            if (Has("(?:saved|written).*?MCU|MCU.*?(?:saved|written)") && Has("(?:database|mirror).*?(?:not updated|fail)"))
            {
                return "MCU OK; DB failed";
            }

            if (Has("^(?:default data|data|tasks?).*?(?:written|saved).*?exit.*?(?:configuration|config).*?fail"))
            {
                return "Saved; CFG exit failed";
            }

            if (Has(@"\btemplate\b") && Has(@"\bloaded\b") && Has("not.*?(?:download|sent)"))
            {
                return "Template loaded; MCU pending";
            }

            // "being updated" is excluded so that an ongoing sync is not reported as saved. The
            // next check catches that case instead.
            if (Has("(?:saved|written).*?MCU|MCU.*?(?:saved|written)")
                && Has(@"(?:database|server).*?(?:mirror|image).*?\bupdated\b")
                && !Has(@"\bbeing\s+updated\b"))
            {
                return "Data saved";
            }

            if (Has("(?:saved|written).*?MCU|MCU.*?(?:saved|written)")
                && Has("server|mirror")
                && Has(@"\b(?:updating|syncing|synchronizing)\b|\bbeing\s+updated\b"))
            {
                return "MCU saved; DB syncing";
            }

            if (Has("^.*?timer.*?read failed.*?(?:previous|last).*?(?:retained|kept)"))
            {
                return "Timers read failed; cached";
            }

            // This applies only when a success word and a confirmation word are present and no
            // failure word appears anywhere.
            if (Has("firmware.*?(?:CRC|verif)")
                && Has("succeed|passed|valid")
                && Has("confirm|running version")
                && !Has(@"\b(?:fail\w*|invalid|mismatch)\b"))
            {
                return "FW written; version unconfirmed";
            }

            // A failure takes priority, then "cleared". Otherwise the record clear is reported as
            // still in progress.
            if (Has("(?:update|upgrade) record") && Has("clear"))
            {
                if (Has("fail"))
                {
                    return "FW record clear failed";
                }

                return Has("cleared") ? "FW record cleared" : "FW record clearing...";
            }

            if (Has("^.*?bootloader.*?(?:unavailable|no MCU firmware|does not release)"))
            {
                return "Bootloader; FW retry 60s";
            }

            if (Has("^.*?bootloader.*?(?:update the Host|upgrade Host)"))
            {
                return "Bootloader; Host update needed";
            }

            if (Has("^.*?(?:not confirmed|unconfirmed|no confirmation).*?(?:continue|resume|alarm)|^.*?(?:continue|resume).*?(?:not confirmed|unconfirmed)"))
            {
                return "Resume unconfirmed";
            }

            // The Chinese prefixes are also checked because an untranslated message still holds
            // its Chinese text here.
            if (compact.StartsWith("Configuration mode entered", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("已进入配置调试模式", StringComparison.Ordinal))
            {
                return "CFG ON";
            }

            if (compact.StartsWith("Configuration mode exited", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("已退出配置调试模式", StringComparison.Ordinal))
            {
                return "CFG OFF";
            }

            if (compact.StartsWith("Machine connected", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("机器连接成功", StringComparison.Ordinal))
            {
                return "Link OK";
            }

            if (compact.StartsWith("Device not connected", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("Machine not connected", StringComparison.OrdinalIgnoreCase)
                || compact.StartsWith("机器未连接", StringComparison.Ordinal))
            {
                return "Link OFF";
            }

            if (Has("^Machine disconnected"))
            {
                return "Link OFF";
            }

            if (Has("^Ready.*?(?:vision|camera)"))
            {
                return "Ready; Vision OFF";
            }

            if (Has("^(?:vision|visual).*?(?:not enabled|disabled)"))
            {
                return "Vision OFF";
            }

            if (Has("^(?:vision|visual).*?(?:initialization complete|initialized)"))
            {
                return "Vision OK";
            }

            // header is the text before the first ASCII or full-width colon. "Task 3 save failed:
            // checksum error" gives "Task 3 save failed".
            header = Regex.Split(compact, @"[:\uFF1A]")[0];
            // Finds a concrete target such as "Task 3", "Slot 2" or an M, V or Y tag followed
            // directly by digits.
            Match targetMatch = Regex.Match(header, @"\b(?:Task|Slot)\s*\d+\b|\b[MVY]\d+\b", matchOptions);
            // The subject is the first topic keyword found in the header. A concrete target like
            // "Task 3" beats the generic task and slot words but loses to the topic words listed
            // before it.
            string subject =
                HeaderHas("factory|factory reset") ? "Reset"
                : HeaderHas("template") ? "Template"
                : HeaderHas("dictionary|display name") ? "Dict"
                : HeaderHas("draft") ? "Draft"
                : HeaderHas("timer") ? "Timers"
                : HeaderHas("firmware|upgrade|bootloader") ? "FW"
                : HeaderHas("vision|visual|camera") ? "Vision"
                : HeaderHas("point|dot matrix") ? "Points"
                : HeaderHas("global variable") ? "Vars"
                : HeaderHas("settings|parameters?|configuration|config") ? "Params"
                : HeaderHas("monitor|statistics|stats") ? "Stats"
                : targetMatch.Success ? targetMatch.Value
                : HeaderHas("task|slot|program") ? "Tasks"
                : HeaderHas("data") ? "Data"
                : HeaderHas("serial port|communication|connection|connect") ? "Link"
                : string.Empty;

            if (subject.Length > 0)
            {
                // The action is the first verb keyword found. "reading" maps to read, and both
                // "saving" and "written" map to save.
                string action =
                    HeaderHas("verif|CRC") ? "verify"
                    : HeaderHas("build|compil") ? "build"
                    : HeaderHas("initializ") ? "init"
                    : HeaderHas("clear|reset") ? "reset"
                    : HeaderHas("download|send|sent") ? "send"
                    : HeaderHas("load") ? "load"
                    : HeaderHas("read|retriev") ? "read"
                    : HeaderHas("save|sav(?:ed|ing)|writ|written") ? "save"
                    : string.Empty;
                // The action is added only when it differs from the subject, so subject "Reset"
                // with action "reset" stays "Reset". "Task 3 save failed" gives the label "Task 3
                // save".
                string label = subject
                    + (action.Length > 0 && !string.Equals(subject, action, StringComparison.OrdinalIgnoreCase)
                        ? " " + action
                        : string.Empty);

                // Timeout is searched in the whole message, so detail after the colon counts here.
                // The outcome checks below look only at the header, so "Task 3 save failed:
                // checksum error" becomes "Task 3 save failed".
                if (Has(@"\b(?:timeout|timed out)\b"))
                {
                    return label + " timeout";
                }

                if (HeaderHas(@"\b(?:failed|fails|failure|error|invalid|mismatch|denied|unable|cannot)\b"))
                {
                    return label + " failed";
                }

                if (HeaderHas(@"\b(?:incomplete|unconfirmed|not (?:completed|saved|updated|written|sent)|unsaved)\b"))
                {
                    return label + " incomplete";
                }

                if (HeaderHas(@"\b(?:cancelled|canceled|aborted)\b"))
                {
                    return label + " canceled";
                }

                // The blocked, pending, paused, stopped, running and empty outcomes use the
                // subject alone and drop the action.
                if (HeaderHas(@"\b(?:locked|blocked|not supported|unsupported)\b"))
                {
                    return subject + " blocked";
                }

                if (Has(@"\b(?:not yet downloaded|not automatically download|not downloaded|not sent)\b"))
                {
                    return label + "; MCU pending";
                }

                if (HeaderHas(@"\b(?:waiting|pending|busy)\b"))
                {
                    return subject + " pending";
                }

                // An "n/m" count is taken from anywhere in the message. "Points reading: 12/40"
                // gives "Points read 12/40", and without a count the result ends in "...".
                Match progressMatch = Regex.Match(compact, @"\b\d+/\d+\b");
                if (HeaderHas(@"\b(?:reading|loading|writing|saving|checking|progress|transferring)\b"))
                {
                    return label + (progressMatch.Success ? " " + progressMatch.Value : "...");
                }

                if (HeaderHas(@"\bpaused\b"))
                {
                    return subject + " paused";
                }

                if (HeaderHas(@"\bstopped\b"))
                {
                    return subject + " stopped";
                }

                if (HeaderHas(@"\brunning\b"))
                {
                    return subject + " running";
                }

                if (HeaderHas(@"\bempty\b"))
                {
                    return subject + " empty";
                }

                // Any save counts as "Data saved" unless the subject is FW. Firmware with a
                // version such as V1.2.3 gives "FW V1.2.3 OK".
                if (HeaderHas(@"\b(?:complete|completed|done|success|successful|successfully|loaded|saved|written|updated|cleared|read)\b"))
                {
                    Match versionMatch = Regex.Match(compact, @"\bV\d+(?:\.\d+)+\b", RegexOptions.IgnoreCase);
                    if (action == "save")
                    {
                        return subject == "FW" ? "Firmware saved" : "Data saved";
                    }

                    if (subject == "FW" && versionMatch.Success)
                    {
                        return "FW " + versionMatch.Value + " OK";
                    }

                    return label + " OK";
                }
            }

            // The fallback starts again from the original text, translated with Translate, so
            // quoted parts are kept here.
            compact = AppLocalization.Translate(text);
            compact = Regex.Replace(compact, @"\s+", " ").Trim();
            // Splits on "but" or "however". The last clause with a problem word goes first, then
            // the first clause. "Operation finished, but motor 2 not homed" becomes "motor 2 not
            // homed; Operation finished". If no clause has a problem word, the last clause is
            // used.
            string[] clauses = Regex.Split(compact, @"(?:[,;]\s*)?\b(?:but|however)\b[:,\s]*", matchOptions);
            if (clauses.Length > 1)
            {
                string problemClause = clauses.LastOrDefault(clause => Regex.IsMatch(
                        clause,
                        @"\b(?:fail\w*|error|invalid|incomplete|unconfirmed|not|cannot|unable|timeout)\b",
                        matchOptions))
                    ?? clauses[clauses.Length - 1];
                compact = problemClause.Trim() + "; " + clauses[0].Trim();
            }

            // Removes "The" and "please" and abbreviates common long words so more of the message
            // fits the limit.
            compact = Regex.Replace(compact, @"\b(?:The|please)\s+", "", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\bconfiguration\b", "Cfg", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\bcommunication\b", "Comm", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\bconnection\b", "Link", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\bparameters\b", "Params", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\boperations\b", "Ops", RegexOptions.IgnoreCase);
            compact = Regex.Replace(compact, @"\bcompleted\b", "Done", RegexOptions.IgnoreCase);

            // The limit is 24 text elements for text containing CJK characters and 44 otherwise.
            // Longer text is cut to one less than the limit plus an ellipsis, so it ends exactly
            // at the limit. StringInfo keeps surrogate pairs and combining marks whole when
            // cutting.
            int maxLength = ContainsCjk(compact) ? 24 : 44;
            StringInfo textInfo = new StringInfo(compact);
            if (textInfo.LengthInTextElements <= maxLength)
            {
                return compact;
            }

            return textInfo.SubstringByTextElements(0, maxLength - 1) + "…";
        }

        /// <summary>
        /// Measures the natural width with AutoSize on, then fixes the width at 1.5 times that,
        /// rounded up. A preferred width of 101 gives (303 + 1) / 2 = 152.
        /// </summary>
        private void ResizeStatusMenu()
        {
            _statusMenu.AutoSize = true;
            int preferredWidth = _statusMenu.GetPreferredSize(Size.Empty).Width;
            _statusMenu.AutoSize = false;
            _statusMenu.Width = (preferredWidth * 3 + 1) / 2;
            _statusMenu.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// While an MCU save is in progress, the texts are stored for the end of the save and the
        /// status label is left alone. The save stage text changes only when the database step is
        /// not running.
        /// </summary>
        private void SetStatusWithSummary(string details, string summary)
        {
            if (_mcuSaveProgress != null)
            {
                _mcuSaveResultDetails = details;
                _mcuSaveResultSummary = summary;
                if (!_mcuSaveDatabaseInProgress)
                {
                    SetMcuSaveStage(AppLocalization.Translate(details));
                }

                return;
            }

            // The tooltip gets the full translated details, while the label shows the summary
            // exactly as passed in.
            tsLblStatus.ToolTipText = AppLocalization.Translate(details);
            tsLblStatus.Text = summary;
        }

        /// <summary>
        /// Returns OFF when disconnected, whatever the route. A serial link shows the COM name from
        /// the endpoint plus a UART suffix. For endpoint "com7" and a formatted port of "UART2",
        /// the result is "COM7/U2".
        /// </summary>
        private static string FormatCompactMachineConnectionText(
            bool connected,
            MachineAccessRoute route,
            string endpoint,
            byte? uart)
        {
            if (!connected)
            {
                return "OFF";
            }

            if (route == MachineAccessRoute.Bluetooth)
            {
                return "BLE";
            }

            if (route == MachineAccessRoute.Wifi)
            {
                return "WiFi";
            }

            if (route == MachineAccessRoute.Serial)
            {
                // If the endpoint has no COM name, the bare text "COM" is used.
                Match portMatch = Regex.Match(endpoint ?? string.Empty, @"\bCOM\d+\b", RegexOptions.IgnoreCase);
                string portName = portMatch.Success ? portMatch.Value.ToUpperInvariant() : "COM";
                // A null uart is passed as byte.MaxValue. The suffix is added only when the
                // formatted text starts with "UART".
                string uartText = SerialPortManager.FormatMcuUartPort(uart.GetValueOrDefault(byte.MaxValue));
                return portName + (uartText.StartsWith("UART", StringComparison.Ordinal) ? "/U" + uartText.Substring(4) : string.Empty);
            }

            return "Link";
        }

        /// <summary>
        /// Tries a CONFIG_READ up to three times. The last byte of the request carries the chunk
        /// limit. chunkLimit is passed by reference so a size reduced here stays in effect for the
        /// caller's next chunks.
        /// </summary>
        private bool TryReadConfigurationImageChunk(byte[] request, ref int chunkLimit, out byte[] payload, out string error)
        {
            payload = Array.Empty<byte>();
            error = string.Empty;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                request[request.Length - 1] = (byte)chunkLimit;
                if (serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_READ, request, CMD_TIMEOUT_SET_CONFIG_MS))
                {
                    payload = serial.GetLastResultPayloadSnapshot();
                    error = string.Empty;
                    return true;
                }

                error = serial.LastSyncError;
                SyncCommandFailureKind failureKind = serial.LastSyncFailureKind;
                bool transportFailure = failureKind == SyncCommandFailureKind.Timeout
                    || failureKind == SyncCommandFailureKind.ChecksumMismatch;
                // Retries happen only after a timeout, a checksum mismatch, a busy reply, or a
                // deny that came with no payload. Any other error returns false at once.
                bool retryable = transportFailure
                    || error == "RESULT=RES_BUSY"
                    || (error == "RESULT=RES_DENY" && serial.GetLastResultPayloadSnapshot().Length == 0);
                // The third failure returns before any halving or waiting.
                if (!retryable || attempt == 2)
                {
                    return false;
                }

                if (transportFailure)
                {
                    // Only transport failures halve the limit, with a floor of 32. Three timeouts
                    // starting at 200 send 200, then 100, then 50.
                    chunkLimit = Math.Max(32, chunkLimit / 2);
                }

                // The request is updated before logging so the logged hex shows the limit for the
                // next attempt.
                request[request.Length - 1] = (byte)chunkLimit;
                SerialLogger.Shared.Log(
                    "CONFIG-READ",
                    $"Retry request={Convert.ToHexString(request)} attempt={attempt + 2}/3 chunk={chunkLimit} reason={error}");
                SetMcuSaveStage(LocalText($"回读重试 {attempt + 2}/3", $"Readback retry {attempt + 2}/3"));
                // Waits 100 ms and then 200 ms, blocking the calling thread.
                Thread.Sleep(100 * (attempt + 1));
            }

            return false;
        }

        /// <summary>
        /// Does nothing and succeeds when this host does not own the configuration session.
        /// Otherwise it needs an open, connected port. The local session is cleared and the mode UI
        /// refreshed only after the MCU accepts the exit.
        /// </summary>
        private bool TryExitOwnedConfigurationMode(out string error)
        {
            error = string.Empty;
            if (!HostOwnsConfigurationMode())
            {
                return true;
            }

            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                error = "机器连接已断开";
                return false;
            }

            if (!serial.SendCommandSync((byte)PktId.CMD_EXIT_CONFIG_MODE, CreateConfigOwnerPayload(), CMD_TIMEOUT_SET_CONFIG_MS))
            {
                error = GetSerialSyncErrorText();
                return false;
            }

            ClearHostConfigurationSession();
            UpdateMcuModeUi();
            return true;
        }

        /// <summary>
        /// Runs its setup once, guarded by the flag set before any work. It retitles the template
        /// buttons, adds the new ones to their group boxes and hands the point actions to the task
        /// editor if it is open.
        /// </summary>
        private void InitializeConfigurationTemplateUi()
        {
            if (_configurationTemplateUiInitialized)
            {
                return;
            }

            _configurationTemplateUiInitialized = true;

            btnProgramPointLoadFromLocal.Visible = true;
            btnProgramPointLoadFromLocal.Text = "加载点阵模板";
            ConfigureTemplateButton(
                _btnSavePointMatrixTemplate,
                "btnSavePointMatrixTemplate",
                "保存点阵模板",
                new Point(381, 58),
                new Size(115, 28),
                (_, _) => SavePointMatrixTemplate());
            groupBoxProgramPoints.Controls.Add(_btnSavePointMatrixTemplate);
            // When no task editor window exists, the point matrix buttons are not attached
            // anywhere.
            _taskEditorWindow?.AttachPointMatrixActions(
                btnProgramPointAdd,
                btnProgramPointInsert,
                btnProgramPointDelete,
                btnProgramPointSelectAll,
                btnProgramPointLoadFromLocal,
                btnProgramPointReadFromMcu,
                btnProgramPointDownloadToMcu,
                _btnSavePointMatrixTemplate);
            dgvProgramPoints.Dock = DockStyle.Fill;
            dgvProgramPoints.BringToFront();

            btnReloadDisplayNames.Visible = true;
            btnReloadDisplayNames.Text = "加载字典模板";
            ConfigureTemplateButton(
                _btnSaveDisplayNameTemplate,
                "btnSaveDisplayNameTemplate",
                "保存模板",
                new Point(10, 628),
                new Size(150, 28),
                (_, _) => SaveDisplayNameTemplate());
            groupDisplayNames.Controls.Add(_btnSaveDisplayNameTemplate);
            ConfigureTemplateButton(
                _btnReadDisplayNamesFromMcu,
                "btnReadDisplayNamesFromMcu",
                "从MCU读取",
                new Point(170, 596),
                new Size(150, 28),
                (_, _) => ReadDisplayNamesFromMcu());
            groupDisplayNames.Controls.Add(_btnReadDisplayNamesFromMcu);

            btnLoadMotorSpeedConfigFromFile.Visible = true;
            btnLoadMotorSpeedConfigFromFile.Text = "加载当前区模板";
            btnSaveMotorSpeedConfigToFile.Visible = true;
            btnSaveMotorSpeedConfigToFile.Text = "保存当前区模板";
            btnInstructionTestLoadLocal.Text = "加载任务模板";
            btnInstructionTestSaveLocal.Text = "保存任务模板";
            btnSaveRoiToFile.Text = "保存ROI模板";
            btnLoadRoiFromFile.Text = "加载ROI模板";
            btnSaveAffineToFile.Text = "保存矩阵模板";
            btnLoadAffineFromFile.Text = "加载矩阵模板";

            // The ratio buttons are added only when ratioGroupBox exists, but their Enabled state
            // is set below in every case.
            if (ratioGroupBox != null)
            {
                ConfigureTemplateButton(
                    _btnSavePixelRatioTemplate,
                    "btnSavePixelRatioTemplate",
                    "保存比例模板",
                    new Point(10, 122),
                    new Size(150, 28),
                    (_, _) => SavePixelRatioTemplate());
                ConfigureTemplateButton(
                    _btnLoadPixelRatioTemplate,
                    "btnLoadPixelRatioTemplate",
                    "加载比例模板",
                    new Point(170, 122),
                    new Size(150, 28),
                    (_, _) => LoadPixelRatioTemplate());
                ratioGroupBox.Controls.Add(_btnSavePixelRatioTemplate);
                ratioGroupBox.Controls.Add(_btnLoadPixelRatioTemplate);
            }

            // Edit permission is read once here, so it reflects the state at the time of the first
            // call.
            bool canEdit = CanEditConfigurationData();
            _btnSavePointMatrixTemplate.Enabled = canEdit;
            _btnSaveDisplayNameTemplate.Enabled = canEdit;
            _btnSavePixelRatioTemplate.Enabled = canEdit;
            _btnLoadPixelRatioTemplate.Enabled = canEdit;

            // These save buttons end up hidden even though they were configured and enabled above.
            foreach (Control saveButton in new Control[]
            {
                _btnSavePointMatrixTemplate,
                _btnSaveDisplayNameTemplate,
                _btnSavePixelRatioTemplate,
                btnSaveMotorSpeedConfigToFile,
                btnInstructionTestSaveLocal,
                btnSaveRoiToFile,
                btnSaveAffineToFile,
            })
            {
                saveButton.Visible = false;
            }
        }

        /// <summary>
        /// Each call adds the handler again, so calling it twice on the same button makes one click
        /// run the handler twice. The one-time guard in the caller prevents that.
        /// </summary>
        private static void ConfigureTemplateButton(
            Button button,
            string name,
            string text,
            Point location,
            Size size,
            EventHandler handler)
        {
            button.Name = name;
            button.Text = text;
            button.Location = location;
            button.Size = size;
            button.UseVisualStyleBackColor = true;
            button.Click += handler;
        }

        /// <summary>
        /// Looks for an owner id in order: the backend id, then the cached editor id, then a
        /// database lookup by MCU UID. The UID comes from the connection or else from the serial
        /// link. An id found by the lookup is cached in _editorMachineId. A lookup that throws
        /// returns false with Guid.Empty.
        /// </summary>
        private bool TryGetConfigurationOwnerId(out Guid ownerId)
        {
            ownerId = _backendMachineId ?? _editorMachineId ?? Guid.Empty;
            if (ownerId != Guid.Empty)
            {
                return true;
            }

            string mcuUid = _connectedMcuUid ?? serial?.McuUniqueId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(mcuUid))
            {
                return false;
            }

            try
            {
                ownerId = HostCentralDatabase.Shared.FindMachineIdByUid(mcuUid);
                _editorMachineId = ownerId;
                return true;
            }
            catch
            {
                ownerId = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// Loads a machine's own copy of a section first. If there is none, it reads the shared
        /// copy and moves it to this machine.
        /// </summary>
        private bool TryLoadMachineConfiguration<T>(string sectionKey, out T value)
        {
            value = default;
            if (!TryGetConfigurationOwnerId(out Guid ownerId))
            {
                return false;
            }

            HostCentralDatabase database = HostCentralDatabase.Shared;
            if (database.TryLoadOwnedConfiguration(ownerId, sectionKey, out value))
            {
                return true;
            }

            if (!database.TryLoadConfiguration(sectionKey, out value))
            {
                return false;
            }

            // Saving before deleting keeps the data if the save throws. After a move, the shared
            // copy is gone, so other machines no longer find it.
            database.SaveOwnedConfiguration(ownerId, sectionKey, value);
            database.DeleteConfiguration(sectionKey);
            return true;
        }
    }
}
