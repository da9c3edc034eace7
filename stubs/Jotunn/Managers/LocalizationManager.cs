// Stand-in for Jotunn.Managers.LocalizationManager: hands out the localization that keeps the mods' translations.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public CustomLocalization GetLocalization() => _localization;
    }
}
