/*
 * The light or dark choice in Settings. System comes first, so a settings file without the value
 * follows Windows, and the order matches the Settings list, which uses the value as its index.
 */
namespace Weldevo.App;

public enum Appearance
{
    System,
    Light,
    Dark,
}
