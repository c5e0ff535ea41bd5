/*
 * Reads and moves the operating system cursor through Windows Forms, using desktop screen
 * coordinates rather than Unity ones.
 */
using System.Drawing;
using System.Windows.Forms;
using UnityEngine;

public struct MouseWrapper
{
    public static void SetMouse(int x, int y)
    {
        System.Windows.Forms.Cursor.Position = new Point(x, y);
    }

    public static Vector2 GetMouseOSPosition( )
    {
        // Y is passed through from Windows, counting down from the top edge, unlike Unity's
        // bottom-up mouse position.
        return new Vector2( 0f, 0f )
        {
            x = System.Windows.Forms.Cursor.Position.X,
            y = System.Windows.Forms.Cursor.Position.Y
        };
    }
}
