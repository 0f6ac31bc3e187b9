// Stand-in for the game's own classes: ConfigurationManagerAttributes, with only the members the mod uses.

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
