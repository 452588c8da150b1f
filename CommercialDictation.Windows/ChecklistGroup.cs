namespace CommercialDictation.Windows;

/// <summary>A tickable entry in a checklist.</summary>
public sealed record ChecklistItem(string Label, string Note, bool Ticked, object? Value);

/// <summary>
/// A named group of checklist items that cannot be changed through this record.
/// </summary>
public sealed record ChecklistGroup(string Name, IReadOnlyList<ChecklistItem> Items);
