// Stand-in for the game's own classes: Valheim.SettingsGui.Settings, with only the members the mod uses.

namespace Valheim.SettingsGui
{
    // The settings window, open while it exists: add it to a GameObject to open it. It shows the Controls page
    // (KeyboardMouseSettings) and an Apply button; Apply keeps the page's bindings and closes, the page's Back
    // undoes them and closes.
    public class Settings : MonoBehaviour
    {
        public static Settings instance;

        private void Awake()
        {
            instance = this;
            var canvas = new GameObject("SettingsGui", typeof(RectTransform), typeof(Canvas));
            canvas.transform.SetParent(transform, false);
            var panel = UiHost.NewRect("Settings", canvas.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900f, 760f));
            panel.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.95f);
            UiHost.NewLabel(UiHost.NewRect("Title", panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(400f, 40f)), "Controls", 30f);
            var apply = UiHost.NewButton(UiHost.NewRect("Apply", panel, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-20f, 20f), new Vector2(160f, 44f)), "Apply", 22f);
            apply.onClick.AddListener(ApplyAndClose);
            // The page last: it sets up its keys as it wakes.
            var page = UiHost.NewRect("KeyboardMouse", panel, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(-40f, -140f));
            page.gameObject.AddComponent<KeyboardMouseSettings>();
        }

        // The bindings on the page are already live in ZInput; the game keeps them and the window closes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAndClose() => Close();

        internal void Close()
        {
            if (instance == this) instance = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
