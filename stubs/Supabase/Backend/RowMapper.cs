// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): turns models into table rows and back through their [Column]/[PrimaryKey] names,
// and compares column values the way the database would.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest.Attributes;

namespace Supabase.Backend;

internal static class RowMapper
{
    public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new ColumnContractResolver()
    });

    public static string TableName(Type modelType)
        => modelType.GetCustomAttribute<TableAttribute>()?.Name ?? modelType.Name;

    public static JObject ToRow(object model) => JObject.FromObject(model, Serializer);

    public static T ToModel<T>(JObject row) => row.ToObject<T>(Serializer)!;

    public static List<(string Column, PropertyInfo Property, PrimaryKeyAttribute Key)> PrimaryKeys(Type modelType)
        => modelType.GetProperties()
            .Select(property => (Property: property, Key: property.GetCustomAttribute<PrimaryKeyAttribute>()))
            .Where(item => item.Key is not null)
            .Select(item => (item.Key!.ColumnName, item.Property, item.Key!))
            .ToList();

    /// <summary>The column that a lambda such as x => x.UpdatedAt names.</summary>
    public static string ColumnOf(LambdaExpression selector)
    {
        var body = selector.Body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert
            ? convert.Operand
            : selector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
        {
            throw new ArgumentException("The expression must name a property of the model.", nameof(selector));
        }

        return ColumnName(property) ?? throw new ArgumentException($"{property.Name} is not a column of the model.", nameof(selector));
    }

    /// <summary>Database order: numbers and times by value, text ordinally, null above all values.</summary>
    public static int Compare(JToken? left, JToken? right)
    {
        var leftNull = left is null || left.Type == JTokenType.Null;
        var rightNull = right is null || right.Type == JTokenType.Null;
        if (leftNull || rightNull) return leftNull == rightNull ? 0 : leftNull ? 1 : -1;
        if (left!.Type is JTokenType.Integer or JTokenType.Float && right!.Type is JTokenType.Integer or JTokenType.Float)
        {
            return left.Value<decimal>().CompareTo(right.Value<decimal>());
        }

        if (left.Type == JTokenType.Date && right!.Type == JTokenType.Date)
        {
            return left.Value<DateTime>().ToUniversalTime().CompareTo(right.Value<DateTime>().ToUniversalTime());
        }

        return string.CompareOrdinal(Text(left), Text(right));
    }

    /// <summary>Equality as a text filter sees it; ids compare without regard to letter case.</summary>
    public static bool TextEquals(JToken? value, string? criterion)
    {
        if (value is null || value.Type == JTokenType.Null) return criterion is null;
        var text = Text(value);
        return Guid.TryParse(text, out var left) && Guid.TryParse(criterion, out var right)
            ? left == right
            : string.Equals(text, criterion, StringComparison.Ordinal);
    }

    public static string? Text(object? value) => value switch
    {
        null => null,
        JValue jvalue => Text(jvalue.Value),
        JToken token => token.ToString(Formatting.None),
        bool flag => flag ? "true" : "false",
        DateTime time => time.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset time => time.ToString("o", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static string? ColumnName(PropertyInfo property)
        => property.GetCustomAttribute<ColumnAttribute>()?.ColumnName
           ?? property.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName;

    /// <summary>Only properties marked as columns or keys travel, under their column names.</summary>
    private sealed class ColumnContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Every property with a column or key name travels under that name on every read and
        /// write. The client library's own resolver also reads per-column options, such as leaving
        /// a column out of inserts or updates, and this one never looks at them.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            var column = member is PropertyInfo info ? ColumnName(info) : null;
            if (column is null)
            {
                property.Ignored = true;
            }
            else
            {
                property.PropertyName = column;
            }

            return property;
        }
    }
}
