// Stand-in for Jotunn (mod library): Jotunn.Entities.ConsoleCommand, with only the members the mod uses.

namespace Jotunn.Entities
{
    // A console command a mod adds through CommandManager.
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>Cheat commands run only while the console's devcommands are on.</summary>
        public virtual bool IsCheat => false;
        public virtual void Run(string[] args) { }
        public virtual void Run(string[] args, Terminal context) => Run(args);
        /// <summary>Completions offered for the command's arguments.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
