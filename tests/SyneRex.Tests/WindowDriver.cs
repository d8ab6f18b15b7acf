using System.Reflection;
using System.Threading;

namespace SyneRex.Tests;

/// <summary>
/// What the window tests share: the message loop pumped, the built-in user signed in, the controls
/// of a kind under a control, MainForm's private members by reflection, and the modal dialogs'
/// texts and answers.
/// </summary>
internal static class WindowDriver
{
    internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void Pump(double seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Pumps until <paramref name="done"/> holds or <paramref name="seconds"/> pass (the thread pool may be slow while other tests run).</summary>
    internal static void Until(Func<bool> done, double seconds = 5)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until;)
            Pump(0.05);
    }

    internal static void SignInBuiltIn()
    {
        HostAccountContext.Initialize();
        HostAccountContext.SetCurrentUser(HostAccountContext.Service.ListUsers().First(user => user.IsBuiltIn));
    }

    internal static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(Find<T>(child)));

    internal static object? Call(object? target, string name, params object?[] args) =>
        typeof(MainForm).GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

    internal static object? Get(object target, string field) => typeof(MainForm).GetField(field, Any)!.GetValue(target);

    internal static void Set(object target, string field, object? value) => typeof(MainForm).GetField(field, Any)!.SetValue(target, value);

    internal static Type Nested(string name) => typeof(MainForm).GetNestedType(name, Any)!;

    /// <summary>Mono's message box draws its text: it is one of the form's own string fields.</summary>
    internal static IEnumerable<string?> StringFields(Form dialog) => dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(field => field.FieldType == typeof(string)).Select(field => (string?)field.GetValue(dialog));

    /// <summary>A question: the dialog has a Yes button.</summary>
    internal static bool AsksYesNo(Form dialog) => dialog.Controls.Cast<Control>().Any(control => control.Text is "Yes" or "是" or "&Yes");

    /// <summary>A template dialog saves under <paramref name="name"/>, or picks the template of that name.</summary>
    internal static void SaveOrPickTemplate(Form dialog, string name)
    {
        var controls = dialog.Controls.Cast<Control>().ToList();
        TextBox box = controls.OfType<TextBox>().First();
        if (box.ReadOnly)
        {
            DataGridView list = controls.OfType<DataGridView>().Single();
            list.CurrentCell = list.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[0].Value == name).Cells[0];
        }
        else
            box.Text = name;
        ((Button)dialog.AcceptButton).PerformClick();
    }
}
