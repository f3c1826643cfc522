/*
 * Base kinds of display feature: bool, enum and compound, each fixing its DisplayFeatureType and
 * its own value check. The bool and enum kinds mark themselves supported on Initialize and clear
 * IsInitialized on Dispose. The compound kind initializes and disposes its child settings, and it
 * validates a list of settings by matching each name to a child label.
 */
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore
{
    public abstract class BoolFeatureDefinition : FeatureDefinition
    {
        public bool DefaultValue { get; }

        public BoolFeatureDefinition(object featureName, string label, bool defaultValue = false)
            : base(featureName, label, DisplayFeatureType.Bool)
        {
            DefaultValue = defaultValue;
            // The current value starts out equal to the default.
            Value = defaultValue;
        }

        public override void Initialize()
        {
            IsSupported = true;                // All feature definitions are always supported.
        }

        public override void Dispose()
        {
            IsInitialized = false;
        }

        public override bool IsValidValue(object newValue)
        {
            return newValue is bool;
        }
    }

    public abstract class EnumFeatureDefinition : FeatureDefinition
    {
        public List<string> PossibleValues { get; private set; } = new List<string>();

        public EnumFeatureDefinition(object featureName, string label)
            : base(featureName, label, DisplayFeatureType.Enum)
        {
        }

        public override void Initialize()
        {
            IsSupported = true;                // All feature definitions are always supported.
        }

        public override void Dispose()
        {
            IsInitialized = false;
        }

        public override bool IsValidValue(object newValue)
        {
            return newValue is string value && PossibleValues.Contains(value);
        }

        /// <summary>
        /// Replaces the possible values; the value falls back to the first one (none when the list is empty) when it is
        /// no longer possible. Returns whether there is a possible value.
        /// </summary>
        public bool UpdatePossibleValues(List<string> possibleValues)
        {
            if (possibleValues == null)
            {
                // A null list leaves both the possible values and the current value untouched.
                return false;
            }

            // Duplicates are dropped first; for example, ["A", "A", "C"] becomes ["A", "C"]. With
            // a current value of "B", the value then falls back to "A" and the call returns true.
            PossibleValues = possibleValues.Distinct().ToList();
            if (!IsValidValue(Value))
            {
                Value = PossibleValues.FirstOrDefault();
            }
            return PossibleValues.Count > 0;
        }

        /// <summary>
        /// Returns the possible value that matches the given one regardless of case, or null when there is none.
        /// </summary>
        public string NormalizeValue(string value)
        {
            // Only the input is trimmed, and the stored spelling is returned; for example, " wide
            // " gives "Wide" when "Wide" is a possible value.
            return value == null ? null : PossibleValues.FirstOrDefault(v => string.Equals(v, value.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class CompoundFeatureDefinition : FeatureDefinition
    {
        public List<FeatureDefinition> Settings { get; } = new List<FeatureDefinition>();

        public CompoundFeatureDefinition(object featureName, string label)
            : base(featureName, label, DisplayFeatureType.Compound)
        {
        }

        public void AddSetting(FeatureDefinition setting)
        {
            Settings.Add(setting);
        }

        public override void Initialize()
        {
            Settings.ForEach(setting => setting.Initialize());
            IsInitialized = true;
        }

        public override void Dispose()
        {
            Settings.ForEach(setting => setting.Dispose());
            // Children are disposed before the list is cleared, so later AddSetting calls start
            // from an empty set.
            Settings.Clear();
            IsInitialized = false;
        }

        public override bool IsValidValue(object newValue)
        {
            // Each entry must name an existing child by label and pass that child's check. An
            // unknown name fails the whole list, while an empty list is valid.
            return newValue is List<DisplaySetting> values &&
                values.All(value => Settings.Find(s => s.Label == value.Name)?.IsValidValue(value.Value) == true);
        }
    }
}
