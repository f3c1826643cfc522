/*
 * Converts a feature definition into a DisplaySetting with a matching DisplayMeta. Compound
 * features are handled recursively, so each child becomes a nested setting and a nested meta.
 */
using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// Builds the DisplaySetting (value and metadata) of a feature definition.
    /// </summary>
    public static class DisplaySettingBuilder
    {
        public static DisplaySetting CreateSetting(FeatureDefinition feature)
        {
            if (feature == null)
            {
                // Null in gives null out; ConvertAll over a compound's children passes this
                // through for null entries.
                return null;
            }

            var setting = new DisplaySetting
            {
                Name = feature.Label,
                Type = feature.Type.ToString(),
                DisplayMeta = CreateMeta(feature),
            };

            if (feature is CompoundFeatureDefinition compound)
            {
                setting.ValueCompound = compound.Settings.ConvertAll(CreateSetting);
            }
            else
            {
                // ValueString is filled only when the value is a string; for an int or bool it
                // stays null.
                setting.Value = feature.GetValue();
                setting.ValueString = setting.Value as string;
            }

            return setting;
        }

        private static DisplayMeta CreateMeta(FeatureDefinition feature)
        {
            var meta = new DisplayMeta
            {
                Name = feature.Label,
                Type = feature.Type.ToString(),
                Enable = feature.IsEnable,
                Visible = feature.IsVisible,
            };

            // Adds metadata by type. Int features get their min and max with a step fixed at 1,
            // bool features their default, enum features a copy of the possible values, and string
            // features their read-only flag. Other types keep only the common fields.
            switch (feature)
            {
                case IntFeatureDefinition intFeature:
                    meta.RangeMin = intFeature.MinValue;
                    meta.RangeMax = intFeature.MaxValue;
                    meta.RangeStep = 1;
                    break;
                case BoolFeatureDefinition boolFeature:
                    meta.DefaultValue = boolFeature.DefaultValue;
                    break;
                case EnumFeatureDefinition enumFeature:
                    meta.PossibleValues = new List<string>(enumFeature.PossibleValues);
                    break;
                case StringFeatureDefinition stringFeature:
                    meta.ReadOnly = stringFeature.IsReadOnly;
                    break;
                case CompoundFeatureDefinition compound:
                    // Child metas are built the same way, so nesting depth follows the feature
                    // tree.
                    meta.Compound = compound.Settings.ConvertAll(CreateMeta);
                    break;
            }

            return meta;
        }
    }
}
