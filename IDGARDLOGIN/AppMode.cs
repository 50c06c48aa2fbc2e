/*
 * Lists three application modes; AppSync is the zero value and so the enum's default.
 */
namespace IDGARDLOGIN
{
    public enum AppMode
    {
        AppSync = 0,
        App = 1,
        Sync = 2
    }
}
