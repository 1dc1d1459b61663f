/*
 * One executed SQL statement with its timing, outcome and optional error.
 */
using System;

namespace EasyDB.Core.Store;

public sealed record HistoryEntry(long Id, Guid? ConnectionId, string Sql, DateTimeOffset StartedAt,
    int DurationMs, bool Ok, string? Error, int? RowCount);
