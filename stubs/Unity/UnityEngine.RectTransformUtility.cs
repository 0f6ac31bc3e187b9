// Stand-in for Unity engine (UnityEngine core): UnityEngine.RectTransformUtility, with only the members the mod uses.

namespace UnityEngine
{
    public class RectTransformUtility
    {
        // Screen-space overlay: the outermost rectangle above rect covers the screen (pixels from the lower-left
        // corner), so no camera is needed. The point always lands on the canvas plane.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            RectTransform root = rect;
            while (root.parent is RectTransform up) root = up;
            rect.SyncFromRoot();
            Rect screen = root.rect;
            var onRoot = new Vector3(screen.xMin + screenPoint.x / Screen.width * screen.width,
                screen.yMin + screenPoint.y / Screen.height * screen.height, 0f);
            Vector3 local = rect.InverseTransformPoint(root.TransformPoint(onRoot));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
