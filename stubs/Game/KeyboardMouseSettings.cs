// Stand-in for the game's own classes: Valheim.SettingsGui.KeyboardMouseSettings, with only the members the mod uses.

using System.Linq;

namespace Valheim.SettingsGui
{
    // The Controls page of the settings window: a ScrollRect of key rows, m_keyRows to a column and m_keyCols columns,
    // listed column by column in m_keys. Each row has a TMP label and a Button showing the bound key; clicking the
    // button waits for the next key or mouse button pressed (Escape cancels) and binds it. Back undoes the page's
    // changes and closes the window; Reset puts the game's keys back to their defaults.
    public class KeyboardMouseSettings : MonoBehaviour
    {
        private const float RowStep = 50f;
        private static readonly string[] s_gameKeys = { "Forward", "Backward", "Left", "Right", "Attack", "SecondaryAttack", "Block", "Use" };
        private static readonly KeyCode[] s_keyCodes = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => k != KeyCode.None && (int)k < 330).Distinct().ToArray();
        private static readonly Func<KeyCode, bool, string> s_keyCodeToPath = (Func<KeyCode, bool, string>)
            Delegate.CreateDelegate(typeof(Func<KeyCode, bool, string>), AccessTools.Method(typeof(ZInput), "KeyCodeToPath"));
        // The game's key paths when the page was first set up.
        private static Dictionary<string, string> s_defaults;

        public List<KeySetting> m_keys = new List<KeySetting>();
        public int m_keyRows;
        public int m_keyCols;
        public Button m_bottomLeftKeyButton;
        public Button m_bottomRightKeyButton;
        // The paths when the page was set up, for Back; and the key waiting for a press.
        private Dictionary<string, string> m_openPaths = new Dictionary<string, string>();
        private string m_rebinding;

        private void Awake()
        {
            var page = (RectTransform)transform;
            m_keyRows = 4;
            m_keyCols = 2;
            var scroll = UiHost.NewRect("KeyScroll", page, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), new Vector2(0f, 30f), new Vector2(0f, -60f));
            var viewport = UiHost.Fill("Viewport", scroll);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = UiHost.NewRect("Content", viewport, new Vector2(0f, 1f), Vector2.one, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, m_keyRows * RowStep + 10f));
            ScrollRect scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;

            float columnWidth = content.rect.width / m_keyCols;
            for (int c = 0; c < m_keyCols; c++)
            {
                for (int r = 0; r < m_keyRows; r++)
                {
                    string name = s_gameKeys[c * m_keyRows + r];
                    var row = UiHost.NewRect("Key_" + name, content, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(c * columnWidth + 10f, -(10f + r * RowStep)), new Vector2(columnWidth - 20f, 44f));
                    UiHost.NewLabel(UiHost.NewRect("Label", row, Vector2.zero, new Vector2(0.6f, 1f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), name, 20f);
                    Button key = UiHost.NewButton(UiHost.NewRect("Key", row, new Vector2(0.6f, 0f), Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero), "", 20f);
                    m_keys.Add(new KeySetting { m_keyName = name, m_keyTransform = row, m_blockedButtons = new List<string>() });
                    if (r == m_keyRows - 1 && c == 0) m_bottomLeftKeyButton = key;
                    if (r == m_keyRows - 1 && c == m_keyCols - 1) m_bottomRightKeyButton = key;
                }
            }

            Button back = UiHost.NewButton(UiHost.NewRect("Back", page, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(160f, 44f)), "Back", 22f);
            back.onClick.AddListener(OnBack);
            Button reset = UiHost.NewButton(UiHost.NewRect("Reset", page, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(160f, 44f)), "Reset", 22f);
            reset.onClick.AddListener(ResetBindings);
            SetupKeys();
        }

        // Wires each row's key button and shows the bindings.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupKeys()
        {
            if (s_defaults == null)
            {
                s_defaults = new Dictionary<string, string>();
                foreach (string name in s_gameKeys)
                    if (ZInput.instance.GetButtonDef(name) is ZInput.ButtonDef def) s_defaults[name] = def.GetActionPath(false);
            }
            m_openPaths.Clear();
            foreach (KeySetting key in m_keys)
            {
                string name = key.m_keyName;
                Button button = key.m_keyTransform.GetComponentInChildren<Button>(true);
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => StartRebind(name));
                if (ZInput.instance.GetButtonDef(name) is ZInput.ButtonDef def) m_openPaths[name] = def.GetActionPath(false);
            }
            UpdateBindings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBack()
        {
            foreach (KeyValuePair<string, string> path in m_openPaths) ZInput.instance.GetButtonDef(path.Key)?.Rebind(path.Value);
            m_rebinding = null;
            GetComponentInParent<Settings>()?.Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBindings()
        {
            foreach (KeyValuePair<string, string> path in s_defaults) ZInput.instance.GetButtonDef(path.Key)?.Rebind(path.Value);
            m_rebinding = null;
            UpdateBindings();
        }

        // Each row's button shows its bound key ("?" while waiting for one, empty for an unknown action).
        public void UpdateBindings()
        {
            foreach (KeySetting key in m_keys)
            {
                TMP_Text text = key.m_keyTransform.GetComponentInChildren<Button>(true).GetComponentInChildren<TMP_Text>(true);
                ZInput.ButtonDef def = ZInput.instance.GetButtonDef(key.m_keyName);
                text.text = key.m_keyName == m_rebinding ? "?" : def != null ? KeyLabel(def.GetActionPath(false)) : "";
            }
        }

        private void StartRebind(string name)
        {
            m_rebinding = name;
            UpdateBindings();
        }

        private void Update()
        {
            if (m_rebinding == null) return;
            foreach (KeyCode key in s_keyCodes)
            {
                if (!ZInput.GetKeyDown(key)) continue;
                if (key != KeyCode.Escape) ZInput.instance.GetButtonDef(m_rebinding)?.Rebind(s_keyCodeToPath(key, false));
                m_rebinding = null;
                UpdateBindings();
                return;
            }
        }

        // "<Keyboard>/k" shows as "K".
        private static string KeyLabel(string path)
        {
            string key = path.Substring(path.IndexOf('/') + 1);
            return key.Length == 0 ? "" : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }
    }
}
