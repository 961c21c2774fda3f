namespace LegalDesk.Core;
public sealed record Session(long Id, string Username, LocalRole Role);
/// <summary>
/// Field keys are quoted by DatabaseSql.Adapt as identifiers. Kind defaults to "text".
/// </summary>
public sealed record Field(string Key, string Label, bool Required = false, string Kind = "text", string[]? Options = null, string? Reference = null);
