using EasyDB.App.ViewModels;

namespace EasyDB.App.Services;

/// <summary>What a restart would lose: running work, pending edits or an open transaction.</summary>
public static class WorkspaceSafety
{
    /// <summary>The message naming the first thing a restart would lose, or null when nothing would be.</summary>
    public static string? RestartBlocker(AppViewModel app)
    {
        foreach (var session in app.Sessions)
        {
            if (session.Tabs.FirstOrDefault(t => t.HasPending) is { } pending)
                return $"Apply or discard the pending edits in \"{pending.Title}\" before restarting.";
            if (session.InTransaction)
                return $"Commit or roll back the open transaction on {session.DisplayName} before restarting.";
            if (session.ChangingRows || session.SwitchingDatabase || session.Tabs.Any(t => t.Running))
                return $"Wait for the running work on {session.DisplayName} to finish before restarting.";
        }
        return null;
    }
}
