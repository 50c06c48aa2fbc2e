/*
 * Adapts the static UI-settings functions of SqliteConnection to the
 * IUI_SettingsPersistenceService contract and holds no state of its own.
 */
using System.Data.SQLite;
using System.Runtime.CompilerServices;

using DRABEVEX.Services.Contracts;

namespace RALNONIA.Factories
{
    public class SettingsPersistenceServiceFactory : IUI_SettingsPersistenceService
    {
        #region interface implementation
        // we only forward the calls
        T IUI_SettingsPersistenceService.Get_UI_Settings<T>(string key) => SqliteConnection.Get_UI_Settings<T>(key);
        /// <summary>
        /// These are explicit interface implementations, so they can only be called through an
        /// IUI_SettingsPersistenceService reference.
        /// </summary>
        string IUI_SettingsPersistenceService.Get_UI_SettingsType(string key) => SqliteConnection.Get_UI_SettingsType(key);
        void IUI_SettingsPersistenceService.Set_UI_Settings<T>(string key, T value) => SqliteConnection.Set_UI_Settings<T>(key, value);
        #endregion interface implementation
    }
}
