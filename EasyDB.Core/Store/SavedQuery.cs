namespace EasyDB.Core.Store;

/// <summary>A named query kept in the local store; a null ConnectionId means any connection.</summary>
public sealed class SavedQuery
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid? ConnectionId { get; init; }
    public string Name { get; init; } = "";
    public string Sql { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; }
}
