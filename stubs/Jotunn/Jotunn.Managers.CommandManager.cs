// Stand-in for Jotunn (mod library): Jotunn.Managers.CommandManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    // The mods' console commands, by name. The game's Terminal hands on every line it does not know itself.
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
        private readonly Dictionary<string, ConsoleCommand> m_commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds cmd under its Name; a name already taken keeps its first command.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (m_commands.ContainsKey(cmd.Name))
            {
                Log.LogWarning("A console command named " + cmd.Name + " already exists");
                return;
            }
            m_commands.Add(cmd.Name, cmd);
        }

        /// <summary>
        /// Runs the command called name with args and the console as context. False if no command has that name.
        /// Cheat commands are refused until the console's devcommands are on.
        /// </summary>
        public bool TryRunCommand(string name, string[] args, Terminal context)
        {
            if (!m_commands.TryGetValue(name, out ConsoleCommand cmd)) return false;
            if (cmd.IsCheat && !Terminal.m_cheat)
            {
                context.AddString("Cheats are not enabled (devcommands)");
                return true;
            }
            try
            {
                cmd.Run(args, context);
            }
            catch (Exception e)
            {
                Log.LogError("Console command " + cmd.Name + " failed: " + e);
                context.AddString("Error running " + cmd.Name + ": " + e.Message);
            }
            return true;
        }
    }
}
