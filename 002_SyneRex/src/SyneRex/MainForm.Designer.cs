namespace SyneRex;

public partial class MainForm
{
    /// <summary>Creates the form's components; the controls come with the designer (M2).</summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
    }
}
