/*
 * Enumerates seventeen icon identifiers numbered 0 to 16, with None as the zero default.
 */
namespace Tunnel;

internal enum PillIcon
{
    None = 0,
    Add = 1,
    Reconnect = 2,
    Register = 3,
    Update = 4,
    Options = 5,
    Logs = 6,
    Tray = 7,
    Check = 8,
    Edit = 9,
    Trash = 10,
    Browser = 11,
    Plug = 12,
    Exit = 13,
    Enter = 14,
    Home = 15,
    Gear = 16,
}
