namespace DRABEVEX.Services.Contracts
{
    /// <summary>
    /// Typed UI settings stored by key; the database library implements it.
    /// </summary>
    public interface IUI_SettingsPersistenceService
    {
        /// <summary>
        /// The stored value of the key, or default(T) when there is none.
        /// </summary>
        T Get_UI_Settings<T>(string key);

        /// <summary>
        /// The .NET type name stored with the key's value, or null when there is none.
        /// </summary>
        string Get_UI_SettingsType(string key);

        /// <summary>
        /// Stores the value with its type under the key; null clears it.
        /// </summary>
        void Set_UI_Settings<T>(string key, T value);
    }
}
