/*
 * Builds the WinForms dialogs used around a machine program: loading, saving, closing with unsaved
 * changes, comparing database and MCU values, viewing a stored slot read-only, and showing startup
 * progress. The load and save dialogs return the user's choice through a Request property that is
 * set just before DialogResult becomes OK, so callers should read Request only after an OK result.
 * When the template source is picked, the load dialog reads template choices from the shared
 * central database on a worker thread and then opens a nested chooser before it finishes. The
 * viewer turns a JSON slot image into one tab per program body. The progress form cancels every
 * close until AllowClose has been called.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SyneRex
{
    /// <summary>
    /// Lets the user pick a data scope and one of three load sources. A template load adds a
    /// second, asynchronous step before the dialog closes.
    /// </summary>
    internal sealed class ProgramLoadDialog : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.ComboBox _scope;
        private readonly System.Windows.Forms.RadioButton _mcu;
        private readonly System.Windows.Forms.RadioButton _database;
        private readonly System.Windows.Forms.RadioButton _template;
        private readonly System.Windows.Forms.Label _status;
        private readonly System.Windows.Forms.Button _load;
        /// <summary>
        /// When not blank, it is trimmed and appended to both this dialog's title and the template
        /// chooser's title.
        /// </summary>
        private readonly string? _machineName;
        /// <summary>
        /// Reentrancy guard. It is true while template choices are read and chosen, so a second
        /// Load press during the await returns at once.
        /// </summary>
        private bool _selecting;
        /// <summary>
        /// Stays at its default until Accept completes. It then carries the scope, the source and,
        /// for templates only, the chosen Id and Section.
        /// </summary>
        internal ProgramLoadRequest Request { get; private set; }
        /// <summary>
        /// When connection is true, the scope combo is locked and the title and button read as
        /// connect and load instead of plain load.
        /// </summary>
        internal ProgramLoadDialog(ProgramDataScope scope,bool connection=false,string? machineName=null)
        {
            _scope=WorkspaceDialogUi.ScopeCombo(scope);
            _scope.Enabled=!connection;
            // MCU starts checked. All three radio buttons share the same layout parent, so
            // checking one clears the others.
            _mcu=new(){AutoSize=true,Text=AppLocalization.Text("加载机器程序（MCU）","Load machine program (MCU)"),Checked=true};
            _database=new(){AutoSize=true,Text=AppLocalization.Text("加载机器程序（数据库）","Load machine program (database)")};
            _template=new(){AutoSize=true,Text=AppLocalization.Text("加载模板","Load template")};
            _status=new(){AutoSize=false,Dock=System.Windows.Forms.DockStyle.Fill,Text=AppLocalization.Text("没有程序内容时加载空白模板。","Empty or missing content loads the empty template.")};
            _machineName=machineName;
            var title=connection ? AppLocalization.Text("连接和加载","Connect and load") : AppLocalization.Text("加载程序","Load program");
            if(!string.IsNullOrWhiteSpace(machineName))
            {
                title += " - " + machineName.Trim();
            }
            WorkspaceDialogUi.Configure(this,title,238);
            var layout=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new System.Windows.Forms.Padding(16)};
            // Six fixed row heights, matching the controls added below in order: scope, the three
            // sources, status, and the button.
            foreach(int height in new[]{30,30,30,30,46,40}) layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,height));
            _load=WorkspaceDialogUi.Button(connection ? AppLocalization.Text("连接并加载","Connect and load") : AppLocalization.Text("加载","Load"),(_,_)=>Accept());
            layout.Controls.Add(_scope,0,0);
            layout.Controls.Add(_mcu,0,1);
            layout.Controls.Add(_database,0,2);
            layout.Controls.Add(_template,0,3);
            layout.Controls.Add(_status,0,4);
            layout.Controls.Add(_load,0,5);
            Controls.Add(layout);
            // Pressing Enter runs Accept through the Load button.
            AcceptButton=_load;
        }
        /// <summary>
        /// For the MCU and database sources, Request is built at once. For a template, the method
        /// awaits the list and shows a chooser. It then returns without closing if the user
        /// cancels, if reading fails, or if the form was disposed meanwhile.
        /// </summary>
        private async void Accept()
        {
            if(_selecting) return;
            // Relies on ScopeCombo having filled the combo with ScopeItem entries and selected
            // one.
            var scope=((WorkspaceDialogUi.ScopeItem)_scope.SelectedItem!).Value;
            WorkspaceTemplateChoice? template=null;
            if(_template.Checked)
            {
                _selecting=true;
                // All inputs are disabled during the read, so the source and scope cannot change
                // under the await.
                _load.Enabled=_mcu.Enabled=_database.Enabled=_template.Enabled=false;
                // The earlier state is saved because connection mode may already have disabled the
                // scope. Restoring it to true would wrongly unlock it.
                var scopeEnabled=_scope.Enabled;
                _scope.Enabled=false;
                _status.Text=AppLocalization.Text("正在读取模板…","Reading templates…");
                try
                {
                    // The database work runs off the UI thread. The await resumes on the UI thread
                    // through the WinForms synchronization context, so the control access
                    // afterwards happens on the right thread.
                    var choices=await Task.Run(()=>
                    {
                        var database=HostCentralDatabase.Shared;
                        database.EnsureEmptyProgramTemplate();
                        // Project templates are always kept. Slot templates are kept only for Task
                        // scope, and Points templates only for Points scope. Example: with Task
                        // scope, Project and Slot entries remain and Points entries are dropped.
                        return database.LoadWorkspaceTemplateChoices()
                            .Where(item=>item.Scope=="Project"
                                ||(scope==ProgramDataScope.Task&&item.Scope=="Slot")
                                ||(scope==ProgramDataScope.Points&&item.Scope=="Points"))
                            .ToList();
                    });
                    // The user may have closed the dialog during the await, and touching a
                    // disposed form would throw.
                    if(IsDisposed) return;
                    var chooserTitle=AppLocalization.Text("加载模板","Load template");
                    if(!string.IsNullOrWhiteSpace(_machineName))
                    {
                        chooserTitle+=" - "+_machineName.Trim();
                    }
                    using var chooser=new ProgramTemplateSaveDialog(choices,chooserTitle);
                    var chooserResult=chooser.ShowDialog(this);
                    template=chooserResult==DialogResult.OK ? chooser.SelectedChoice : null;
                    // Cancelling the chooser returns early. The finally block still re-enables the
                    // controls, and because Request stays unset and DialogResult is untouched, the
                    // dialog stays open.
                    if(template==null) return;
                }
                catch(Exception ex)
                {
                    // The error text replaces the status, and the dialog stays open so the user
                    // can try again.
                    if(!IsDisposed) _status.Text=ex.Message;
                    return;
                }
                finally
                {
                    // This runs on the success, cancel and error paths alike.
                    _selecting=false;
                    if(!IsDisposed)
                    {
                        _load.Enabled=_mcu.Enabled=_database.Enabled=_template.Enabled=true;
                        _scope.Enabled=scopeEnabled;
                        // The default hint is restored only if the status still shows the reading
                        // text, so an error message written in the catch survives.
                        if(_status.Text==AppLocalization.Text("正在读取模板…","Reading templates…"))
                            _status.Text=AppLocalization.Text("没有程序内容时加载空白模板。","Empty or missing content loads the empty template.");
                    }
                }
            }
            // Covers the template path, where the form could have been disposed while the chooser
            // was open.
            if(IsDisposed) return;
            // The source follows whichever radio button is checked, falling back to Template. For
            // the MCU and database sources, template is null, so Id and Section are null.
            Request=new(scope,_mcu.Checked ? ProgramLoadSource.Mcu : _database.Checked ? ProgramLoadSource.Database : ProgramLoadSource.Template,
                template?.Id,template?.Section);
            // Setting DialogResult on a modal form closes it, and ShowDialog then returns OK to
            // the caller.
            DialogResult=System.Windows.Forms.DialogResult.OK;
        }
    }
    /// <summary>
    /// Offers two save actions, database only or database plus download to the MCU, for a chosen
    /// scope.
    /// </summary>
    internal sealed class ProgramSaveDialog : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.ComboBox _scope;
        internal ProgramSaveRequest Request { get; private set; }
        /// <summary>
        /// lockScope disables the scope combo, and connected decides whether the download action is
        /// available.
        /// </summary>
        internal ProgramSaveDialog(ProgramDataScope scope,bool connected,bool lockScope=false)
        {
            _scope=WorkspaceDialogUi.ScopeCombo(scope);
            _scope.Enabled=!lockScope;
            WorkspaceDialogUi.Configure(this,AppLocalization.Text("保存和下发","Save and download"),146);
            var layout=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new System.Windows.Forms.Padding(16)};
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,30));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,42));
            var download=WorkspaceDialogUi.Button(AppLocalization.Text("保存到数据库并下发到 MCU","Save to database and download to MCU"),(_,_)=>Accept(true));
            // While disconnected this button is disabled, so Accept(true) can only be reached when
            // a connection exists.
            download.Enabled=connected;
            layout.Controls.Add(_scope,0,0);
            layout.Controls.Add(WorkspaceDialogUi.Button(AppLocalization.Text("只保存到数据库","Save to database only"),(_,_)=>Accept(false)),0,1);
            layout.Controls.Add(download,0,2);
            Controls.Add(layout);
        }
        private void Accept(bool download)
        {
            // Request pairs the selected scope with whether to download as well.
            Request=new(((WorkspaceDialogUi.ScopeItem)_scope.SelectedItem!).Value,download);
            DialogResult=System.Windows.Forms.DialogResult.OK;
        }
    }
    /// <summary>
    /// Returns No for discard and Yes for save. Closing the window any other way leaves the
    /// ShowDialog result as Cancel.
    /// </summary>
    internal sealed class ProgramCloseDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// When template is true, the save button is relabelled as save as template. The result
        /// codes stay the same either way.
        /// </summary>
        internal ProgramCloseDialog(bool template=false)
        {
            WorkspaceDialogUi.Configure(this,AppLocalization.Text("程序有修改","Program changed"),134);
            var layout=new System.Windows.Forms.TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new System.Windows.Forms.Padding(16)};
            layout.Controls.Add(WorkspaceDialogUi.Button(AppLocalization.Text("放弃修改","Discard changes"),(_,_)=>DialogResult=System.Windows.Forms.DialogResult.No),0,0);
            layout.Controls.Add(WorkspaceDialogUi.Button(template ? AppLocalization.Text("保存为模板","Save as template") : AppLocalization.Text("保存和下发","Save and download"),
                (_,_)=>DialogResult=System.Windows.Forms.DialogResult.Yes),0,1);
            Controls.Add(layout);
        }
    }

    internal sealed class ProgramConsistencyForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// An empty list shows a green Identical summary with an empty grid. Otherwise the summary
        /// is red and each difference fills one row.
        /// </summary>
        internal ProgramConsistencyForm(System.Collections.Generic.IReadOnlyList<ProgramDifference> differences)
        {
            Text=AppLocalization.Text("一致性检查","Consistency check");
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
            Size=new System.Drawing.Size(860,500);
            MinimumSize=new System.Drawing.Size(640,320);
            var summary=new System.Windows.Forms.Label
            {
                Dock=System.Windows.Forms.DockStyle.Top,Height=40,Padding=new System.Windows.Forms.Padding(12),
                Text=differences.Count==0 ? AppLocalization.Text("一致","Identical") : AppLocalization.Text("有差异","Differences found"),
                ForeColor=differences.Count==0 ? System.Drawing.Color.DarkGreen : System.Drawing.Color.Firebrick
            };
            // In VirtualMode the grid stores no cell values. Each cell is pulled from differences
            // on demand through CellValueNeeded.
            var grid=new System.Windows.Forms.DataGridView
            {
                Dock=System.Windows.Forms.DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
                RowHeadersVisible=false,AutoSizeColumnsMode=System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=System.Drawing.Color.White,
                VirtualMode=true,AutoSizeRowsMode=System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells
            };
            grid.Columns.Add("component",AppLocalization.Text("内容","Component"));
            grid.Columns.Add("field",AppLocalization.Text("行 / 参数","Row / field"));
            grid.Columns.Add("database",AppLocalization.Text("数据库","Database"));
            grid.Columns.Add("mcu","MCU");
            AppLocalization.ExcludeCellText(grid.Columns["database"]);
            AppLocalization.ExcludeCellText(grid.Columns["mcu"]);
            grid.CellValueNeeded+=(_,e)=>
            {
                // Ignores header requests (index -1) and any index outside the list.
                if(e.RowIndex<0||e.RowIndex>=differences.Count) return;
                var item=differences[e.RowIndex];
                // Column indexes follow the Add order above: component, field, database value, MCU
                // value.
                e.Value=e.ColumnIndex switch
                {
                    0=>item.Component,
                    1=>item.Field,
                    2=>item.DatabaseValue,
                    3=>item.McuValue,
                    _=>null
                };
            };
            // Setting RowCount after the handler is attached makes the grid request values for the
            // visible rows.
            grid.RowCount=differences.Count;
            // The Fill grid is added before the Top label because WinForms docks controls in
            // reverse order of addition. The summary therefore claims the top strip, and the grid
            // fills the rest without being overlapped.
            Controls.Add(grid);
            Controls.Add(summary);
            WindowSizePolicy.Apply(this);
        }
    }

    /// <summary>
    /// Shows a stored slot read-only: the first program as the main tab, plus one tab per function.
    /// </summary>
    internal sealed class ServerProgramViewer : System.Windows.Forms.Form
    {
        /// <summary>
        /// Delegates to the full constructor with showVersion set to true.
        /// </summary>
        internal ServerProgramViewer(string machine,int slotIndex,HostMachineUserDataSlot slot)
            : this(machine,slotIndex,slot,true)
        {
        }

        /// <summary>
        /// With showVersion true, the header shows the slot index, the database version and the
        /// local update time. With false, the index is labelled Task and the version is left out.
        /// </summary>
        internal ServerProgramViewer(string machine,int slotIndex,HostMachineUserDataSlot slot,bool showVersion)
        {
            Text=$"数据库程序（只读）— {machine} / Slot {slotIndex}";
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
            Size=new System.Drawing.Size(900,540);
            MinimumSize=new System.Drawing.Size(650,380);
            var header=new System.Windows.Forms.Label
            {
                Dock=System.Windows.Forms.DockStyle.Top,Height=42,Padding=new System.Windows.Forms.Padding(10),
                Text=showVersion
                    ? $"{machine}  |  Slot {slotIndex}  |  数据库版本 {slot.Version}  |  {slot.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
                    : $"{machine}  |  Task {slotIndex}  |  {slot.UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
            };
            var tabs=new System.Windows.Forms.TabControl{Dock=System.Windows.Forms.DockStyle.Fill};
            Controls.Add(tabs);
            Controls.Add(header);
            // A missing or empty Programs array makes the constructor throw InvalidDataException,
            // so callers must be ready for that. GetArrayLength also throws if Programs is not an
            // array.
            if(!slot.Data.TryGetProperty("Programs",out var programs)||programs.GetArrayLength()==0)
                throw new System.IO.InvalidDataException("服务器任务镜像格式无效。");
            // Only the first element of Programs is displayed, and its Functions array supplies
            // the extra tabs.
            var first=programs[0];
            AddProgramTab(tabs,"主程序",first);
            if(first.TryGetProperty("Functions",out var functions))
                foreach(var function in functions.EnumerateArray())
                    AddProgramTab(tabs,"函数 "+Value(function,"FunctionId")+" "+Value(function,"Name"),function);
        }
        /// <summary>
        /// Returns an empty string for a missing key, the unquoted text for a JSON string, and raw
        /// JSON for anything else. Example: 5 gives "5", "A" gives A, and a JSON null gives "null".
        /// </summary>
        private static string Value(System.Text.Json.JsonElement element,string key)
            => !element.TryGetProperty(key,out var value) ? "" : value.ValueKind==System.Text.Json.JsonValueKind.String ? value.GetString()??"" : value.GetRawText();
        private static void AddProgramTab(System.Windows.Forms.TabControl tabs,string title,System.Text.Json.JsonElement program)
        {
            var page=new System.Windows.Forms.TabPage(title);
            // Height is set before SplitterDistance so that the distance of 270 fits inside the
            // container. This leaves the grid on top and the details box below.
            var split=new System.Windows.Forms.SplitContainer{Dock=System.Windows.Forms.DockStyle.Fill,Orientation=System.Windows.Forms.Orientation.Horizontal,Height=400,SplitterDistance=270};
            var grid=new System.Windows.Forms.DataGridView
            {
                Dock=System.Windows.Forms.DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
                AutoSizeColumnsMode=System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode=System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,RowHeadersVisible=false
            };
            grid.Columns.Add("Mark","Mark");grid.Columns.Add("Line","行号");grid.Columns.Add("Instruction","指令");grid.Columns.Add("Parameters","参数");grid.Columns.Add("Comments","Comments");
            foreach(var column in new[]{"Mark","Parameters","Comments"}) AppLocalization.ExcludeCellText(grid.Columns[column]);
            // Indexes follow the Add order: the line-number column is narrowed and the parameters
            // column is widened.
            grid.Columns[1].FillWeight=40;grid.Columns[3].FillWeight=220;
            var details=new System.Windows.Forms.TextBox{Dock=System.Windows.Forms.DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=System.Windows.Forms.ScrollBars.Vertical};
            AppLocalization.ExcludeText(details);
            var box=new System.Windows.Forms.GroupBox{Dock=System.Windows.Forms.DockStyle.Fill,Text="参数区（只读）"};
            box.Controls.Add(details);
            if(program.TryGetProperty("Operations",out var operations))
            {
                // Line numbers count operations from 1 in array order. They are not read from the
                // JSON.
                int line=1;
                foreach(var item in operations.EnumerateArray())
                {
                    // A Parameters object is flattened to name=value pairs joined by "; ", and
                    // anything else gives an empty string. Example: {"X":1,"Y":"a"} becomes "X=1;
                    // Y=a", because the element's ToString leaves strings unquoted.
                    string parameters=item.TryGetProperty("Parameters",out var p)&&p.ValueKind==System.Text.Json.JsonValueKind.Object
                        ? string.Join("; ",p.EnumerateObject().Select(p=>$"{p.Name}={p.Value}")) : "";
                    grid.Rows.Add(Value(item,"Mark"),line++,Value(item,"Type"),parameters,Value(item,"Label"));
                }
            }
            // The details box shows the selected row's parameters split back onto separate lines
            // at each "; ". A value that itself contains "; " is split too.
            grid.SelectionChanged+=(_,_)=>details.Text=grid.CurrentRow?.Cells[3].Value?.ToString()?.Replace("; ",Environment.NewLine)??"";
            split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(box);page.Controls.Add(split);tabs.TabPages.Add(page);
        }
    }

    /// <summary>
    /// Startup progress window with no control box, kept open until the owner calls AllowClose.
    /// </summary>
    internal sealed class StartupLoadProgressForm : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.Label titleLabel;
        private readonly System.Windows.Forms.Label messageLabel;
        private readonly System.Windows.Forms.Label detailLabel;
        private readonly System.Windows.Forms.PictureBox logoPictureBox;
        private readonly System.Windows.Forms.ProgressBar progressBar;
        /// <summary>
        /// Chooses between the English and Chinese literals used in this form, which do not go
        /// through AppLocalization.
        /// </summary>
        private readonly bool useEnglish;
        /// <summary>
        /// Set only by AllowClose. Until then OnFormClosing cancels every close, whether it comes
        /// from the user or from code.
        /// </summary>
        private bool allowClose;
        public StartupLoadProgressForm(bool useEnglish)
        {
            this.useEnglish=useEnglish;
            this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi;
            var logo=AppBranding.LoadLogoImage();
            // The larger client area is used only when a logo image was loaded.
            ClientSize=logo==null ? new System.Drawing.Size(420,150) : new System.Drawing.Size(620,360);
            WindowSizePolicy.Apply(this);
            ControlBox=false;
            FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox=false;
            MinimizeBox=false;
            ShowInTaskbar=false;
            StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
            Text=useEnglish?"Startup Load":"启动加载";
            Font=System.Drawing.SystemFonts.MessageBoxFont;

            var icon=AppBranding.LoadIcon();
            if(icon!=null)
            {
                Icon=icon;
            }

            var layout=new System.Windows.Forms.TableLayoutPanel
            {
                ColumnCount=1,
                Dock=System.Windows.Forms.DockStyle.Fill,
                Padding=new System.Windows.Forms.Padding(22,18,22,18),
                RowCount=5
            };
            // The logo row collapses to zero height when there is no logo, matching the smaller
            // ClientSize chosen above.
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,logo==null?0F:190F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,30F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,26F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute,32F));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent,100F));

            logoPictureBox=new System.Windows.Forms.PictureBox
            {
                AutoSize=false,
                BackColor=System.Drawing.Color.White,
                Dock=System.Windows.Forms.DockStyle.Fill,
                Image=logo,
                Margin=new System.Windows.Forms.Padding(0,0,0,10),
                SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom,
                Visible=logo!=null
            };

            titleLabel=new System.Windows.Forms.Label
            {
                AutoSize=false,
                Dock=System.Windows.Forms.DockStyle.Fill,
                Font=new System.Drawing.Font(Font,System.Drawing.FontStyle.Bold),
                Text=useEnglish?"Loading data from MCU...":"正在从MCU加载数据...",
                TextAlign=System.Drawing.ContentAlignment.MiddleLeft
            };
            messageLabel=new System.Windows.Forms.Label
            {
                AutoSize=false,
                Dock=System.Windows.Forms.DockStyle.Fill,
                Text=useEnglish?"Preparing to read":"准备读取",
                TextAlign=System.Drawing.ContentAlignment.MiddleLeft
            };
            progressBar=new System.Windows.Forms.ProgressBar
            {
                Dock=System.Windows.Forms.DockStyle.Fill,
                Minimum=0,
                Maximum=100,
                Style=System.Windows.Forms.ProgressBarStyle.Blocks,
                Value=0
            };
            detailLabel=new System.Windows.Forms.Label
            {
                AutoSize=false,
                Dock=System.Windows.Forms.DockStyle.Fill,
                ForeColor=System.Drawing.SystemColors.GrayText,
                Text=string.Empty,
                TextAlign=System.Drawing.ContentAlignment.TopLeft
            };
            layout.Controls.Add(logoPictureBox,0,0);
            layout.Controls.Add(titleLabel,0,1);
            layout.Controls.Add(messageLabel,0,2);
            layout.Controls.Add(progressBar,0,3);
            layout.Controls.Add(detailLabel,0,4);
            Controls.Add(layout);
        }
        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke, so
        /// the update appears later. The percent is clamped to 0 to 100, so 150 shows 100 and -5
        /// shows 0. A blank message is replaced by a default loading text.
        /// </summary>
        public void SetProgress(string message,int percent,string? detail=null)
        {
            // Skips updates once disposed, because invoking on a disposed form would throw.
            if(IsDisposed) return;
            if(InvokeRequired)
            {
                BeginInvoke(new Action(()=>SetProgress(message,percent,detail)));
                return;
            }
            var value=System.Math.Clamp(percent,progressBar.Minimum,progressBar.Maximum);
            messageLabel.Text=string.IsNullOrWhiteSpace(message)?(useEnglish?"Loading":"正在加载"):message;
            detailLabel.Text=detail??string.Empty;
            progressBar.Value=value;
            Refresh();
            // DoEvents pumps pending messages so the window repaints even when the UI thread
            // itself is busy loading. It can also run other queued handlers reentrantly.
            System.Windows.Forms.Application.DoEvents();
        }
        /// <summary>
        /// The owner must call this before Close, otherwise the close is cancelled.
        /// </summary>
        public void AllowClose()
        {
            allowClose=true;
        }
        /// <summary>
        /// The logo image was created by LoadLogoImage for this form and is disposed here. Image is
        /// cleared first so the picture box never paints a disposed bitmap.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                var image=logoPictureBox.Image;
                logoPictureBox.Image=null;
                image?.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// This blocks Alt+F4 and programmatic Close alike until allowClose is true.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            if(!allowClose)
            {
                e.Cancel=true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
