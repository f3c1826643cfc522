/*
 * Defines the abstract contract for feature objects and two typed bases built on
 * FeatureDefinition: one for integer settings bounded by a minimum and maximum, and one for string
 * settings. The integer base keeps Value inside its range. It starts at the midpoint and falls
 * back to it when a range change leaves the old value outside.
 */
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore
{
    public abstract class IFeatureDefinition : IDisposable
    {
        public bool IsSupported { get; set; }                // Whether the feature is supported or not
        public bool IsInitialized { get; set; }         // Whether it has been initialized.
        public abstract void Initialize();
        public abstract void Dispose();
        public abstract bool SetValue(object newValue);              // Changes the value of a feature
        public abstract object GetValue();               // Gets the value of a feature
        public abstract bool IsValidValue(object newValue);          // Validates a value
        public abstract bool GetFeatureValueFromDisplay(out object value);
        public abstract bool SetFeatureValueToDisplay(object value);
    }

    public abstract class IntFeatureDefinition : FeatureDefinition
    {
        public int MaxValue { get; set; }                           // Max possible value
        public int MinValue { get; set; }                           // Min possible value

        public IntFeatureDefinition(object featureName, string label, int min, int max)
            : base(featureName, label, DisplayFeatureType.Int)
        {
            MinValue = min;
            MaxValue = max;
            // Starts at the integer midpoint, truncated toward zero: min 0 and max 100 give 50,
            // while min -5 and max 0 give -2.
            Value = ((MaxValue + MinValue) / 2);
        }

        public override void Dispose()
        {
            IsInitialized = false;
        }

        public override void Initialize()
        {

            IsSupported = true;                // All feature definitions are always supported.
        }
        public override bool IsValidValue(object newValue)
        {
            // Accepts only a boxed int, so any other type, including long, fails. The value 0xAAAA
            // is refused even inside the range, while both bounds themselves count as valid.
            return (newValue is int) && !(((int)newValue == 0xAAAA) || (int)newValue < MinValue || (int)newValue > MaxValue);
        }

        public bool UpdateRange(int min, int max, int step)
        {
            // An empty or inverted range, such as 10..10, reports failure and leaves the old
            // bounds and Value untouched.
            if (min >= max)
            {
                return false;
            }

            MinValue = min;
            MaxValue = max;
            // Value is kept if it still fits; otherwise it resets to the new midpoint. For
            // example, Value 80 with a new range of 0..50 becomes 25.
            if (!(Value is int) || ((int)Value < MinValue) || ((int)Value > MaxValue))
            {
                Value = ((MaxValue + MinValue) / 2);
            }
            return true;
        }
    }
    public abstract class StringFeatureDefinition : FeatureDefinition
    {
        public bool IsReadOnly { get; set; }
        public StringFeatureDefinition(Defines.FeatureName featureName, string label)
            : base(featureName, label, DisplayFeatureType.String)
        {
            Value = string.Empty;
        }

        public override void Initialize()
        {
            IsSupported = true;                // All feature definitions are always supported.
        }

        public override void Dispose()
        {
            IsSupported = false;
        }

        public override bool IsValidValue(object newValue)
        {
            // Any string, including an empty one, is valid; null fails the type test.
            return newValue is string;
        }
    }
}
