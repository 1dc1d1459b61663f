namespace EasyDB.App.ViewModels;

/// <summary>One ";"-delimited SQL statement: character range + a one-line preview.</summary>
public sealed record PadStatement(int Index, int Start, int End, string Preview);
