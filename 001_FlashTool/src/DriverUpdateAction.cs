/*
 * Four driver update outcomes: none, update, install, or version unknown.
 */
namespace FlashTool;

public enum DriverUpdateAction
{
    None,
    UpdateRequired,
    InstallRequired,
    VersionUnknown
}
