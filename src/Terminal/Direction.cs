/*
 * Names four directions, left, right, up and down, as enum values.
 */
namespace CyvaNor.Terminal
{
    public enum Direction
    {
        Left,
        Right,
        Up,
        Down
    }
}
