namespace DRABEVEX.Services.Enums
{
    /// <summary>
    /// The culture the user chose for the program, stored as a UI setting by name ("en", "de").
    /// </summary>
    public enum CultureInfoKey
    {
        en,
        de
    }
}
