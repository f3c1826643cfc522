/*
 * Abstract base for one display feature. It holds the feature's name, label and type plus a
 * locally cached value, with enable and visibility flags that start true and can be overridden.
 */
using DisplayManagerCore.Defines;
using System;

namespace DisplayManagerCore
{
    public abstract partial class FeatureDefinition : IFeatureDefinition
    {
        public object Name { get; }
        public string Label { get; }
        protected object Value { get; set; }
        public DisplayFeatureType Type { get; }
        public virtual bool IsEnable { get; set; }
        public virtual bool IsVisible { get; set; }
        protected FeatureDefinition(object featureName,string label, DisplayFeatureType type)
        {
            Name = featureName;
            Label = label;
            Type = type;
            // Until a valid value is set, GetValueLocal returns null.
            Value = null;
            IsEnable = true;
            IsVisible = true;
        }
        /// <summary>
        /// Stores the value only when IsValidValue accepts it. On rejection it returns false and
        /// keeps the earlier value; this base version only changes the cached field.
        /// </summary>
        public virtual bool SetValueLocal(object newValue)
        {
            if (!IsValidValue(newValue))
                return false;

            Value = newValue;
            return true;
        }
        public virtual object GetValueLocal()
        {
            return Value;
        }
    }
}
