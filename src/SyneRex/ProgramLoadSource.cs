/*
 * Where a program is loaded from: the MCU, the database, or a template.
 */
namespace SyneRex;

internal enum ProgramLoadSource
{
    Mcu = 0,
    Database = 1,
    Template = 2,
}
