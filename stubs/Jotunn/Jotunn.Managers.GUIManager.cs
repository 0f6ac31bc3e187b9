// Stand-in for Jotunn (mod library): Jotunn.Managers.GUIManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    // Jotunn's GUI helpers: a full-screen container for mod UI and plain game-styled widgets.
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The mods' UI root: a 1920x1080 RectTransform under a Canvas, made when the GUI becomes available.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        /// <summary>Raised when CustomGUIFront can be used. Jotunn's own handler, first, makes it.</summary>
        public static Action OnCustomGUIAvailable = CreateCustomGUI;

        /// <summary>The last BlockInput state: true while a mod's UI holds the game's input.</summary>
        public static bool InputBlocked;

        public static bool IsHeadless() => false;

        public static void BlockInput(bool state) => InputBlocked = state;

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        /// <summary>A Button (with an Image) named after its text, with a child Text showing text.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var image = go.GetComponent<Image>();
            image.color = new Color(0.45f, 0.32f, 0.18f, 1f);
            go.GetComponent<Button>().targetGraphic = image;

            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var labelRect = (RectTransform)label.transform;
            labelRect.SetParent(go.transform, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.sizeDelta = Vector2.zero;
            Text t = label.GetComponent<Text>();
            t.text = text;
            t.font = AveriaSerifBold;
            t.fontSize = 16;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = new Color(1f, 0.64f, 0.1f, 1f);
            return go;
        }

        /// <summary>A wooden panel: a RectTransform with an Image.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            go.GetComponent<Image>().color = new Color(0.36f, 0.25f, 0.15f, 0.95f);
            return go;
        }

        private static void Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void CreateCustomGUI()
        {
            if (CustomGUIFront != null) return;
            var canvas = new GameObject("CustomGUI", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(canvas);
            Size((RectTransform)canvas.transform);
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            CustomGUIFront.transform.SetParent(canvas.transform, false);
            Size((RectTransform)CustomGUIFront.transform);
        }

        // Centred, 1920x1080: the game's reference screen.
        private static void Size(RectTransform rect)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(1920f, 1080f);
        }
    }
}
