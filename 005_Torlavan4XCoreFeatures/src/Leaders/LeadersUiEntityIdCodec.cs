/*
 * Pulls entity identifiers out of loosely typed UI row data, where an id may arrive as a typed
 * EntityId or as a dictionary holding Id and Generation fields. TryGetRowEntityId checks the row's
 * "id" entry, then "DataId", and hands each value to TryReadEntityIdValue. That method picks a
 * reader by runtime type. The dictionary readers try a capitalized key, then a lowercase one, and
 * accept ints, longs or integer strings. EntityIdEquals compares ids with their generation
 * ignored.
 */
using System.Collections.Generic;
using Torlavan.Api;

namespace Torlavan4X.Core.Features.Leaders;

internal static class LeadersUiEntityIdCodec
{
    /// <summary>
    /// Returns null, not EntityId.Invalid, when neither key yields an id. When both keys are
    /// readable, "id" wins.
    /// </summary>
    internal static EntityId? TryGetRowEntityId(IReadOnlyDictionary<string, object> row)
    {
        if (row.TryGetValue("id", out object? idRaw) && TryReadEntityIdValue(idRaw, out EntityId entityId))
        {
            return entityId;
        }

        // Reached when "id" is absent or unreadable. A bare number such as 5 under "id" is
        // unreadable, because TryReadEntityIdValue accepts only EntityId values and dictionaries.
        if (row.TryGetValue("DataId", out object? dataIdRaw) && TryReadEntityIdValue(dataIdRaw, out EntityId dataEntityId))
        {
            return dataEntityId;
        }

        return null;
    }

    internal static bool TryReadEntityIdValue(object? value, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        switch (value)
        {
            // Typed ids lose their generation here, so EntityId(5, 3) becomes EntityId(5, 0).
            // Dictionary inputs keep the generation they carry.
            case EntityId typed:
                entityId = NormalizeEntityId(typed);
                return true;
            // A Dictionary<string, object> implements both dictionary interfaces, so it is caught
            // by this earlier branch.
            case IReadOnlyDictionary<string, object> dictionary:
                return TryReadEntityIdDictionary(dictionary, out entityId);
            case System.Collections.IDictionary dictionary:
                return TryReadEntityIdDictionary(dictionary, out entityId);
            default:
                return false;
        }
    }

    internal static bool TryReadEntityIdDictionary(IReadOnlyDictionary<string, object> dictionary, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        if (!TryReadInt64(dictionary, "Id", "id", out long idValue))
        {
            return false;
        }

        // Generation is optional. If it is missing or unconvertible, the zero set by the reader
        // stays, so {"id": "7"} yields EntityId(7, 0).
        TryReadInt32(dictionary, "Generation", "generation", out int generationValue);
        entityId = new EntityId(idValue, generationValue);
        return true;
    }

    internal static bool TryReadEntityIdDictionary(System.Collections.IDictionary dictionary, out EntityId entityId)
    {
        entityId = EntityId.Invalid;
        if (!TryReadInt64(dictionary, "Id", "id", out long idValue))
        {
            return false;
        }

        TryReadInt32(dictionary, "Generation", "generation", out int generationValue);
        entityId = new EntityId(idValue, generationValue);
        return true;
    }

    /// <summary>
    /// Invalid is returned as is, so it cannot turn into a zero-generation id that would compare
    /// equal to a real one.
    /// </summary>
    internal static EntityId NormalizeEntityId(EntityId entityId) =>
        entityId == EntityId.Invalid ? EntityId.Invalid : new EntityId(entityId.Id, 0);

    internal static bool EntityIdEquals(EntityId left, EntityId right) =>
        NormalizeEntityId(left) == NormalizeEntityId(right);

    internal static bool TryReadInt64(IReadOnlyDictionary<string, object> dictionary, string primaryKey, string secondaryKey, out long value)
    {
        value = 0L;
        if (dictionary.TryGetValue(primaryKey, out object? primaryRaw) && TryConvertInt64(primaryRaw, out value))
        {
            return true;
        }

        // The lowercase key is consulted whenever the primary key is missing or its value fails to
        // convert. For example, {"Id": "x", "id": 4} yields 4.
        return dictionary.TryGetValue(secondaryKey, out object? secondaryRaw) && TryConvertInt64(secondaryRaw, out value);
    }

    internal static bool TryReadInt32(IReadOnlyDictionary<string, object> dictionary, string primaryKey, string secondaryKey, out int value)
    {
        value = 0;
        if (dictionary.TryGetValue(primaryKey, out object? primaryRaw) && TryConvertInt32(primaryRaw, out value))
        {
            return true;
        }

        return dictionary.TryGetValue(secondaryKey, out object? secondaryRaw) && TryConvertInt32(secondaryRaw, out value);
    }

    internal static bool TryReadInt64(System.Collections.IDictionary dictionary, string primaryKey, string secondaryKey, out long value)
    {
        value = 0L;
        // The non-generic dictionary has no TryGetValue, so a Contains check guards each indexer
        // read.
        if (dictionary.Contains(primaryKey) && TryConvertInt64(dictionary[primaryKey], out value))
        {
            return true;
        }

        return dictionary.Contains(secondaryKey) && TryConvertInt64(dictionary[secondaryKey], out value);
    }

    internal static bool TryReadInt32(System.Collections.IDictionary dictionary, string primaryKey, string secondaryKey, out int value)
    {
        value = 0;
        if (dictionary.Contains(primaryKey) && TryConvertInt32(dictionary[primaryKey], out value))
        {
            return true;
        }

        return dictionary.Contains(secondaryKey) && TryConvertInt32(dictionary[secondaryKey], out value);
    }

    internal static bool TryConvertInt64(object? value, out long converted)
    {
        switch (value)
        {
            case long longValue:
                converted = longValue;
                return true;
            case int intValue:
                converted = intValue;
                return true;
            // Strings parse with the invariant culture and NumberStyles.Integer, which allows
            // surrounding whitespace and a leading sign. " -42 " converts, while "4.2" and "1,000"
            // fail. Other numeric types, such as short or double, fall to the default case.
            case string text when long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsed):
                converted = parsed;
                return true;
            default:
                converted = 0L;
                return false;
        }
    }

    internal static bool TryConvertInt32(object? value, out int converted)
    {
        switch (value)
        {
            case int intValue:
                converted = intValue;
                return true;
            // Longs outside the Int32 range are rejected rather than truncated, so 3000000000
            // fails and the value stays 0.
            case long longValue when longValue >= int.MinValue && longValue <= int.MaxValue:
                converted = (int)longValue;
                return true;
            case string text when int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed):
                converted = parsed;
                return true;
            default:
                converted = 0;
                return false;
        }
    }
}
