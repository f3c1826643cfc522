/*
 * Presents the current screen resolution as a selectable label whose choices are the keys of a
 * caller-supplied map from resolution to refresh rate labels. Nothing is ever written to the
 * display. Choosing a resolution through SetValue raises OnNewRefreshRateList with that
 * resolution's list of rates and then caches the choice. The constructor reads the current
 * resolution, treats the read as proof of support, loads the map keys as possible values, and
 * selects the current resolution, so subscribers get the first list right away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Model;

namespace DisplayManagerCore.Features
{
    public class DisplayResolution : EnumFeatureDefinition
    {
        private IFeatureDevice _device;
        /// <summary>
        /// This is the instance passed in by the caller, so Dispose clears the caller's dictionary
        /// as well.
        /// </summary>
        private readonly Dictionary<string, List<string>> _possibleRefreshRatesAndResolutions;


        public event Action<List<string>> OnNewRefreshRateList;

        public DisplayResolution(IFeatureDevice device, Action<List<string>> refreshRateUpdate, Dictionary<string, List<string>> possibleRefreshRatesAndResolutions) : 
            base(FeatureName.Resolution, FeatureNameDefines.GetFeatureLabel(FeatureName.Resolution))
        {
            _device = device ?? throw new ArgumentNullException(nameof(device), "Feature Device cannot be null");

            // The subscription has to be in place before the SetValue call below, or the initial
            // refresh rate list would not be delivered.
            OnNewRefreshRateList += refreshRateUpdate;

            _possibleRefreshRatesAndResolutions = possibleRefreshRatesAndResolutions;

            // Support depends only on whether the resolution can be read, not on a
            // supported-feature lookup.
            IsSupported = GetFeatureValueFromDisplay(out object enumValue);
            if (IsSupported)
                if (UpdatePossibleValues(_possibleRefreshRatesAndResolutions.Keys.ToList()))
                    SetValue(enumValue.ToString());
        }

        public override void Dispose()
        {
            _device = null;
            OnNewRefreshRateList = null;
            _possibleRefreshRatesAndResolutions.Clear();
            IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            if (!_device.GetDisplayControls().GetResolution(_device.GetDeviceId(), out string strValue))
            {
                value = null;
                return false;
            }

            value = strValue;

            return true;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            // Do not allow sending values to display, this is a fancy label as we configure resolution from refresh rate
            return false;
        }

        public override bool SetValue(object newValue)
        {
            if (!IsValidValue(newValue))
                return false;

            // The event fires before caching, and the key is newValue.ToString(), so it must match
            // a key of the map exactly.
            OnNewRefreshRateList?.Invoke(_possibleRefreshRatesAndResolutions[newValue.ToString()]);
            return SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }
    }
}
