/*
 * Program data scopes, numbered from zero: machine, task, or points.
 */
namespace SyneRex;

internal enum ProgramDataScope
{
    Machine = 0,
    Task = 1,
    Points = 2,
}
