/*
 * Choices an error-action dialog can return: end all tasks, keep waiting, or stay paused.
 */
namespace SyneRex;

internal enum ErrorActionDialogResult
{
    EndAllTasks = 0,
    ContinueWaiting = 1,
    KeepPaused = 2,
}
