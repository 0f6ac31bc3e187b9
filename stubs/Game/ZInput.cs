// Stand-in for the game's own classes: ZInput, the game's input layer. Keys and named buttons are set by the host
// (HostPress/HostRelease); a key reads as "down" during the frame after it was pressed.

public class ZInput
{
    public static ZInput instance = new ZInput();
    public static Vector2 pointerPosition { get; set; } = new Vector2(960f, 540f);
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> s_pressedFrame = new Dictionary<KeyCode, int>();
    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>
    {
        ["Attack"] = new ButtonDef("<Mouse>/leftButton"), ["JoyAttack"] = new ButtonDef("<Gamepad>/rightTrigger"),
        ["JoyButtonB"] = new ButtonDef("<Gamepad>/buttonEast"), ["Crouch"] = new ButtonDef("<Keyboard>/leftcontrol"),
    };

    public static void HostPress(KeyCode key) { s_held.Add(key); s_pressedFrame[key] = Time.frameCount + 1; }
    public static void HostRelease(KeyCode key) => s_held.Remove(key);

    public static bool GetButton(string name) => instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.Key != KeyCode.None && s_held.Contains(b.Key);
    public static bool GetButtonDown(string name) => instance.m_buttons.TryGetValue(name, out ButtonDef b) && b.Key != KeyCode.None && GetKeyDown(b.Key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressedFrame.TryGetValue(key, out int f) && f == Time.frameCount;
    /// <summary>
    /// Always false in this stub, so gamepad paths never run. The game reports whether a gamepad is
    /// the active input.
    /// </summary>
    public static bool IsGamepadActive() => false;
    /// <summary>
    /// Always zero in this stub, unlike the game, which reads the stick.
    /// </summary>
    public static Vector2 GetJoyRightStick(bool smooth = true) => Vector2.zero;
    public ZInput.ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef b) ? b : null;

    private static string KeyCodeToPath(KeyCode key, bool isGamepad) => key.ToString().StartsWith("Mouse") ? "<Mouse>/" + key : "<Keyboard>/" + key.ToString().ToLowerInvariant();

    /// <summary>
    /// altKey, showHints, rebindable and the repeat timings are ignored in this stub; only the path
    /// is kept.
    /// </summary>
    private ButtonDef AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval)
    {
        var def = new ButtonDef(path);
        m_buttons[name] = def;
        return def;
    }

    public class ButtonDef
    {
        private string m_path;
        public ButtonDef(string path) { m_path = path; }
        public string GetActionPath(bool gamepad) => m_path;
        public void Rebind(string newPath) { m_path = newPath; }
        /// <summary>The key the path names, for the host's key state.</summary>
        public KeyCode Key
        {
            get
            {
                string key = m_path.Substring(m_path.IndexOf('/') + 1);
                if (key == "leftButton") return KeyCode.Mouse0;
                return Enum.TryParse(key, true, out KeyCode k) ? k : KeyCode.None;
            }
        }
    }
}
