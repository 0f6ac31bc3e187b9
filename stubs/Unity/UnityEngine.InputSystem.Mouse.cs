// Stand-in for Unity engine (UnityEngine core): UnityEngine.InputSystem.Mouse, with only the members the mod uses.

namespace UnityEngine.InputSystem
{
    // No mouse device is attached here, so current stays null unless the host sets one.
    public class Mouse
    {
        public static Mouse current { get; set; }

        // Moves the pointer (screen pixels from the lower-left corner).
        public void WarpCursorPosition(Vector2 position) => ZInput.pointerPosition = position;
    }
}
