/*
 * Switches the static language setting on a live DatabaseConnectionForm and checks that Apply
 * rewrites the title and button texts in place, in both directions. Translate must also map a
 * message that contains a number. Parallel runs are disabled for the collection because the
 * language is shared static state, and the finally block restores Chinese for other tests.
 */
namespace SyneRex.Tests;

[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests
{
    [Fact]
    public void LanguageSwitchChangesAFormsTextsBothWays()
    {
        string folder = TestFolders.Create();
        try
        {
            using var form = new DatabaseConnectionForm(folder);
            var save = Controls(form).OfType<Button>().Single(button => button.Text == "保存并连接");

            AppLocalization.SetLanguage(AppUiLanguage.English);
            AppLocalization.Apply(form);
            Assert.Equal(("Database Connection", "Save And Connect"), (form.Text, save.Text));
            Assert.Equal("Wrong password, 4 attempts left.", AppLocalization.Translate("密码错误，还可尝试 4 次。"));

            AppLocalization.SetLanguage(AppUiLanguage.Chinese);
            AppLocalization.Apply(form);
            Assert.Equal(("数据库连接", "保存并连接"), (form.Text, save.Text));
        }
        finally
        {
            AppLocalization.SetLanguage(AppUiLanguage.Chinese);
            TestFolders.Delete(folder);
        }
    }

    /// <summary>
    /// Walks the control tree depth first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Controls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}
