/*
 * Pairs one character with its attributes in a mutable struct with public fields.
 */
namespace CyvaNor.Terminal;

public struct TerminalChar
{
    public char Char;
    public CharAttributes Attributes;
}
