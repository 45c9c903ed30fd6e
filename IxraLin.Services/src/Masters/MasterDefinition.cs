namespace IxraLin.Services.Masters;

/// <summary>A code and its label for a Choice or MultiChoice field; the code is what is stored.</summary>
public sealed record ChoiceOption(string Code, string Label);

/// <summary>Where a MultiChoice field keeps its picks: one row per pick in a child table.</summary>
public sealed record ChildTable(string Table, string ParentKeyColumn, string ValueColumn);

/// <summary>One column of a master and the checks its values must pass.</summary>
public sealed record MasterField(string Column, string Label, FieldKind Kind)
{
    public bool Required { get; init; }
    public bool Unique { get; init; }
    public int MaxLength { get; init; }
    public string? Help { get; init; }
    public bool ShowInList { get; init; } = true;
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public IReadOnlyList<ChoiceOption>? Options { get; init; }
    public ChildTable? Child { get; init; }
    public string? LookupMaster { get; init; }
    /// <summary>Null when the value passes, else the message to show.</summary>
    public Func<object?, string?>? Validate { get; init; }
}

/// <summary>One master table: its key, screen, scope and fields.</summary>
public sealed record MasterDefinition(string Key, string Title, string Group, string Table, MasterScope Scope, IReadOnlyList<MasterField> Fields)
{
    public string? AutoCodePrefix { get; init; }
    public string DisplayColumn { get; init; } = "name";
    public string? SecondaryDisplayColumn { get; init; }
    public string? SortColumn { get; init; }
    public string? Help { get; init; }
    /// <summary>Runs before a row is written, with the stored row (null on insert) and the row about to be written.</summary>
    public Action<MasterSavingContext>? OnSaving { get; init; }
}

public sealed record MasterSavingContext(IReadOnlyDictionary<string, object?>? OldDb, IDictionary<string, object?> NewDb, DateTime UtcNow);
