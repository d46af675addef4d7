// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the attributes that map a model to its table and columns.
namespace Supabase.Postgrest.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class TableAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Property)]
public class ColumnAttribute(string columnName) : Attribute
{
    public string ColumnName { get; } = columnName;
}

/// <summary>
/// The key that upserts match rows on. With databaseGenerated false the key is always sent as the
/// client set it; otherwise a key left at its default (empty id, zero) is filled in by the table.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PrimaryKeyAttribute(string columnName, bool databaseGenerated = true) : Attribute
{
    public string ColumnName { get; } = columnName;

    public bool DatabaseGenerated { get; } = databaseGenerated;
}
