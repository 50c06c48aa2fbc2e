using DRABEVEX.Services.Contracts;

namespace DRABEVEX.Services.Services
{
    /// <summary>
    /// The program's UI settings, read through the persistence service given.
    /// </summary>
    public class UI_SettingsService
    {
        private readonly IUI_SettingsPersistenceService persistence;

        public UI_SettingsService(IUI_SettingsPersistenceService persistence)
        {
            this.persistence = persistence;
        }

        /// <summary>Whether several users share this computer's program (UI_Settings_MultiUserMode).</summary>
        public bool MultiUserMode => persistence.Get_UI_Settings<bool>("UI_Settings_MultiUserMode");
    }
}
