/*
 * Names diagnostic events for tab selection, closing, pointer presses and update steps.
 */
using System.Text.Json;

namespace EasyDB.App.Services;

public enum DiagnosticAction
{
    SelectTab,
    CloseRequested,
    CloseCompleted,
    PointerDown,
    UpdateCheck,
    UpdateDownload,
    UpdateInstall
}
