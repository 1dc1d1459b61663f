/*
 * Defines four modes, Messages, Activity, History and Saved, with Messages as the default.
 */
namespace EasyDB.App.ViewModels;

public enum BottomMode
{
    Messages,
    Activity,
    History,
    Saved
}
