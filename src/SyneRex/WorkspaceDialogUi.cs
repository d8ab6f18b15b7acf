/*
 * Builds the shared pieces of the workspace data dialogs: a localized scope picker, a uniformly
 * styled button and a fixed dialog setup where Escape cancels and closes the form.
 */
using System.Drawing; using System.Windows.Forms;
namespace SyneRex;
static class WorkspaceDialogUi
{
    internal static string ScopeName(ProgramDataScope scope)=>scope==ProgramDataScope.Task?AppLocalization.Text("当前任务","Current task"):scope==ProgramDataScope.Points?AppLocalization.Text("点阵","Point matrix"):AppLocalization.Text("整机","Whole machine");
    internal sealed record ScopeItem(ProgramDataScope Value,string Name);
    internal static ComboBox ScopeCombo(ProgramDataScope scope)
    {
        ComboBox combo=new(){DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember=nameof(ScopeItem.Name),Dock=DockStyle.Fill};
        combo.Items.AddRange(Enum.GetValues<ProgramDataScope>().Select(value=>new ScopeItem(value,ScopeName(value))).ToArray());
        // SelectedIndex is taken from the enum's numeric value, so ProgramDataScope values must
        // run from zero in declaration order for the matching item to be selected.
        combo.SelectedIndex=(int)scope; return combo;
    }
    internal static Button Button(string text,EventHandler clicked)
    {
        Button button=new(){Text=text,AutoSize=false,Height=34,Dock=DockStyle.Fill,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(49,99,150),ForeColor=Color.White,UseVisualStyleBackColor=false,Margin=new Padding(0,5,0,0)};
        button.Click+=clicked; return button;
    }
    internal static void Configure(Form form,string title,int height)
    {
        form.Text=title;form.ClientSize=new Size(430,height);form.FormBorderStyle=FormBorderStyle.FixedDialog;form.StartPosition=FormStartPosition.CenterParent;
        form.MaximizeBox=form.MinimizeBox=false;form.ShowInTaskbar=false;form.BackColor=Color.FromArgb(243,246,250);form.AutoScaleMode=AutoScaleMode.Dpi;
        // CancelAction stands in for a real button so that Escape sets DialogResult.Cancel and
        // closes the form; WindowSizePolicy.Apply runs after size and scaling are set.
        form.CancelButton=new CancelAction(form);WindowSizePolicy.Apply(form);
    }
    sealed class CancelAction(Form form):IButtonControl
    {
        public DialogResult DialogResult{get;set;}public void NotifyDefault(bool value){}
        public void PerformClick(){form.DialogResult=DialogResult.Cancel;form.Close();}
    }
}
