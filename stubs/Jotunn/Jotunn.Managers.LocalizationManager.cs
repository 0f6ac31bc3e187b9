// Stand-in for Jotunn (mod library): Jotunn.Managers.LocalizationManager, with only the members the mod uses.

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>The calling mod's translations.</summary>
        public CustomLocalization GetLocalization() => m_localization;
    }
}
