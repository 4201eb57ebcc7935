/*
 * Holds one string of a message box together with its screen position and size.
 */
using Microsoft.Xna.Framework;

namespace SelroBex
{
public class MessageBoxString
{
    public string str;
    public Vector2 position;
    public Vector2 size;

    public MessageBoxString(string str, Vector2 position, Vector2 size)
    {
        this.str = str;
        this.position = position;
        this.size = size;
    }
}
}
