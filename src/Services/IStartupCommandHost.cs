/*
 * Defines three settable, nullable startup values: command name, direct exec string and shell.
 */
namespace CyvaNor.Services;

public interface IStartupCommandHost
{
    string? InitialCommandName { get; set; }
    string? InitialDirectExec { get; set; }
    string? InitialShell { get; set; }
}
