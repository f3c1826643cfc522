/*
 * A Serilog destructuring policy for objects with at least one readable public property whose name
 * contains a sensitive name. Other objects are declined, so Serilog's default destructuring
 * handles them. Matching properties are written as the mask text, and the rest are destructured
 * normally.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace LensControlService.Utilities.Logging;

/// <summary>
/// Destructures objects with sensitive properties, masking the values of those properties.
/// </summary>
public class SensitiveDataDestructuringPolicy : IDestructuringPolicy
{
    /// <inheritdoc />
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory,
        [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        // Indexers are excluded because GetValue without index arguments throws on them.
        var properties = value.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
            .ToList();

        if (!properties.Any(property => DataMaskerHelper.IsSensitive(property.Name)))
        {
            result = null;
            return false;
        }

        // The structure is tagged with the short type name. Non-sensitive values are destructured
        // recursively, since destructureObjects is true.
        result = new StructureValue(
            properties.Select(property => new LogEventProperty(property.Name,
                DataMaskerHelper.IsSensitive(property.Name)
                    ? new ScalarValue(DataMaskerHelper.Mask)
                    : propertyValueFactory.CreatePropertyValue(property.GetValue(value), true))),
            value.GetType().Name);
        return true;
    }
}
