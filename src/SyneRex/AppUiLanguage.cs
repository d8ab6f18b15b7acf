/*
 * Lists the two UI languages, with Chinese as zero.
 */
namespace SyneRex;

internal enum AppUiLanguage
{
    Chinese = 0,
    English = 1,
}
