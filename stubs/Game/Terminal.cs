// Stand-in for the game's own classes: Terminal, the console's base. It runs a typed line: the game's own commands
// (devcommands, spawn) or else the mods' commands through Jotunn, and keeps every line it shows.

using System.Linq;

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
    public static readonly List<string> Output = new List<string>();

    public void AddString(string text) => Output.Add(text);

    public void TryRunCommand(string line)
    {
        string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        string name = parts[0].ToLowerInvariant();
        string[] args = parts.Skip(1).ToArray();
        if (name == "devcommands")
        {
            m_cheat = !m_cheat;
            AddString("Dev commands: " + m_cheat);
        }
        else if (name == "spawn") Spawn(args);
        else if (!CommandManager.Instance.TryRunCommand(name, args, this))
            AddString("Unknown command " + name);
    }

    private void Spawn(string[] args)
    {
        if (!m_cheat) { AddString("Cheats are not enabled (devcommands)"); return; }
        GameObject prefab = args.Length > 0 ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (prefab == null) { AddString("Missing object " + (args.Length > 0 ? args[0] : "")); return; }
        int count = args.Length > 1 && int.TryParse(args[1], out int c) ? c : 1;
        Player player = Player.m_localPlayer;
        for (int i = 0; i < count; i++)
        {
            Vector3 at = player != null ? player.transform.position + player.transform.forward * 2f + Vector3.right * i : Vector3.zero;
            Object.Instantiate(prefab, at, Quaternion.identity);
            AddString("Spawning object " + prefab.name);
        }
    }
}
