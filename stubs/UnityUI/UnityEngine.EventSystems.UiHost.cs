// Stand-in for Unity UI, EventSystems and Events: UnityEngine.EventSystems.UiHost, the host's pointer and screen (not a Unity type).

using System.Linq;

namespace UnityEngine.EventSystems
{
    // What a player does with the pointer and sees on screen. The host finds an element by name or label, clicks or
    // hovers it through the EventSystems handler interfaces (as Unity's event system does), and reads the visible UI as
    // text. The screen is every active root Canvas (Jotunn's CustomGUIFront and the game's HUD sit under one).
    public static class UiHost
    {
        private static GameObject s_hovered;

        // A left click: the nearest object, this one or above, that handles clicks gets it. A Button ignores it unless
        // interactable; nothing happens on an inactive object.
        public static void Click(GameObject go) => SendClick(go, PointerEventData.InputButton.Left);

        public static void RightClick(GameObject go) => SendClick(go, PointerEventData.InputButton.Right);

        // The pointer moves onto go (null: off everything). Objects it left, with their parents, get OnPointerExit;
        // those it entered get OnPointerEnter; the ones it is still over get nothing.
        public static void Hover(GameObject go)
        {
            List<GameObject> before = WithParents(s_hovered), after = WithParents(go);
            var data = new PointerEventData();
            foreach (GameObject left in before.Where(g => !after.Contains(g)))
                foreach (IPointerExitHandler handler in Handlers<IPointerExitHandler>(left))
                    Run(() => handler.OnPointerExit(data));
            s_hovered = go;
            // The pointer now rests on the element's centre, for code that reads ZInput.pointerPosition.
            if (go != null && go.transform is RectTransform rt) ZInput.pointerPosition = ScreenCentre(rt);
            foreach (GameObject entered in after.Where(g => !before.Contains(g)))
                foreach (IPointerEnterHandler handler in Handlers<IPointerEnterHandler>(entered))
                    Run(() => handler.OnPointerEnter(data));
        }

        // An element on screen: by object name (or a path of names ending at it, "Row/Button"), else by the text it
        // shows (exact, then ignoring case, then containing it). Text matches go to the element a click on that text
        // would reach, preferring texts on clickable or hoverable elements.
        public static GameObject Find(string nameOrText)
        {
            string want = nameOrText.Trim();
            List<GameObject> shown = Shown();
            if (want.Contains('/')) return shown.FirstOrDefault(go => EndsWithPath(go.transform, want.Split('/')));
            var labels = new List<(string text, GameObject target, bool handled)>();
            foreach (GameObject go in shown)
            {
                string text = TextOf(go);
                if (string.IsNullOrEmpty(text)) continue;
                GameObject target = Handler(go);
                labels.Add((text, target ?? go, target != null));
            }

            GameObject ByText(Func<string, bool> match)
                => labels.FirstOrDefault(l => l.handled && match(l.text)).target ?? labels.FirstOrDefault(l => match(l.text)).target;

            return shown.FirstOrDefault(go => go.name == want)
                ?? ByText(text => text == want)
                ?? shown.FirstOrDefault(go => string.Equals(go.name, want, StringComparison.OrdinalIgnoreCase))
                ?? ByText(text => string.Equals(text, want, StringComparison.OrdinalIgnoreCase))
                ?? ByText(text => text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // The visible UI in hierarchy order: each shown text (one line per line of text, rich-text tags removed), each
        // button as "[button] label" ("(disabled)" when not interactable), toggles as "[x] label" or "[ ] label",
        // sliders with their value. Lines are indented one step inside each box (an object with an Image).
        public static List<string> Dump()
        {
            var lines = new List<string>();
            foreach (Canvas canvas in RootCanvases()) Write(canvas.transform, 0, lines);
            return lines;
        }

        // The centre of a rectangle in screen pixels, its root canvas spanning the screen.
        private static Vector2 ScreenCentre(RectTransform rt)
        {
            RectTransform root = rt;
            while (root.parent is RectTransform up) root = up;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector3 onRoot = root.InverseTransformPoint((corners[0] + corners[2]) * 0.5f);
            Rect screen = root.rect;
            return new Vector2((onRoot.x - screen.xMin) / screen.width * Screen.width, (onRoot.y - screen.yMin) / screen.height * Screen.height);
        }

        private static bool EndsWithPath(Transform t, string[] names)
        {
            for (int i = names.Length - 1; i >= 0; i--, t = t.parent)
                if (t is null || t.name != names[i]) return false;
            return true;
        }

        private static void SendClick(GameObject go, PointerEventData.InputButton button)
        {
            if (go == null || !go.activeInHierarchy) return;
            var data = new PointerEventData { button = button };
            for (Transform t = go.transform; t is not null; t = t.parent)
            {
                List<IPointerClickHandler> handlers = Handlers<IPointerClickHandler>(t.gameObject);
                if (handlers.Count == 0) continue;
                foreach (IPointerClickHandler handler in handlers) Run(() => handler.OnPointerClick(data));
                return;
            }
        }

        // As in Unity, an exception in a handler is logged and the event goes on.
        private static void Run(Action handle)
        {
            try
            {
                handle();
            }
            catch (Exception e)
            {
                EngineLoop.LogException(e);
            }
        }

        private static List<T> Handlers<T>(GameObject go)
            => go == null ? new List<T>() : go.GetComponents<T>().Where(h => h is not Behaviour b || b.enabled).ToList();

        private static List<GameObject> WithParents(GameObject go)
        {
            var chain = new List<GameObject>();
            if (go == null || !go.activeInHierarchy) return chain;
            for (Transform t = go.transform; t is not null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        // The nearest object, this one or above, with a click or hover handler.
        private static GameObject Handler(GameObject go)
        {
            for (Transform t = go.transform; t is not null; t = t.parent)
                if (Handlers<IPointerClickHandler>(t.gameObject).Count > 0 || Handlers<IPointerEnterHandler>(t.gameObject).Count > 0)
                    return t.gameObject;
            return null;
        }

        private static IEnumerable<Canvas> RootCanvases()
            => Object.Live.OfType<Canvas>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && c.rootCanvas == c)
                .OrderBy(c => c.GetInstanceID())
                .ToList();

        // Every active object on screen, in hierarchy order.
        private static List<GameObject> Shown()
        {
            var shown = new List<GameObject>();
            void Add(Transform t)
            {
                if (!t.gameObject.activeSelf) return;
                shown.Add(t.gameObject);
                foreach (Transform child in t) Add(child);
            }
            foreach (Canvas canvas in RootCanvases()) Add(canvas.transform);
            return shown;
        }

        // The text an object shows, as shown, or null.
        private static string TextOf(GameObject go)
        {
            Text text = go.GetComponent<Text>();
            if (text != null && text.enabled) return (text.supportRichText ? Text.StripTags(text.text ?? "") : text.text ?? "").Trim();
            TMP_Text tmp = go.GetComponent<TMP_Text>();
            if (tmp != null && tmp.enabled) return Text.StripTags(tmp.text ?? "").Trim();
            return null;
        }

        private static void Write(Transform t, int depth, List<string> lines)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf) return;
            string indent = new string(' ', depth * 2);
            Button button = go.GetComponent<Button>();
            if (button != null && button.enabled)
            {
                lines.Add(indent + "[button] " + Label(go) + (button.interactable ? "" : " (disabled)"));
                return;
            }
            Toggle toggle = go.GetComponent<Toggle>();
            if (toggle != null && toggle.enabled)
            {
                lines.Add(indent + (toggle.isOn ? "[x] " : "[ ] ") + Label(go) + (toggle.interactable ? "" : " (disabled)"));
                return;
            }
            Slider slider = go.GetComponent<Slider>();
            if (slider != null && slider.enabled)
            {
                lines.Add(indent + "[slider " + slider.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "] " + go.name);
                return;
            }
            string text = TextOf(go);
            if (!string.IsNullOrEmpty(text))
                foreach (string line in text.Split('\n'))
                    if (line.Trim().Length > 0) lines.Add(indent + line.TrimEnd());
            int inner = depth + (go.GetComponent<Image>() != null ? 1 : 0);
            foreach (Transform child in t) Write(child, inner, lines);
        }

        // A control's texts are its label; without any, its name.
        private static string Label(GameObject go)
        {
            string label = string.Join(" ", go.GetComponentsInChildren<Transform>(false)
                .Select(c => TextOf(c.gameObject)).Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Replace('\n', ' ')));
            return label.Length > 0 ? label : go.name;
        }

        // ---- Building blocks for the game stand-ins' own screens (the new-character panel, the settings page) ----

        internal static RectTransform NewRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return rt;
        }

        // A rect covering its parent.
        internal static RectTransform Fill(string name, Transform parent)
            => NewRect(name, parent, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

        internal static TMP_Text NewLabel(RectTransform rt, string text, float fontSize)
        {
            var label = rt.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            return label;
        }

        // A button with an Image and a TMP label covering it.
        internal static Button NewButton(RectTransform rt, string label, float fontSize)
        {
            var image = rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            NewLabel(Fill("Text", rt), label, fontSize);
            return button;
        }
    }
}
