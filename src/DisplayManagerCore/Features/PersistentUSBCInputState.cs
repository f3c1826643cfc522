/*
 * Exposes the display's persistent USB-C input state as an on/off boolean feature. Initialize both
 * decides support and seeds the cache in one display read. Success and ReadOnly both mark the
 * feature supported, but only Success supplies a value. Writes map true to On and false to Off.
 * The feature reports itself as not enabled while the device's AutoSwitchInputSource feature holds
 * false.
 */
using DisplayManagerCore.Defines;
using HP.ExternalDisplayControl.Enumerations;
using System;

namespace DisplayManagerCore.Features
{
    /// <summary>
    /// Persistent USB-C Input State.
    /// </summary>
    public class PersistentUSBCInputState : BoolFeatureDefinition
    {
        private IFeatureDevice _device;
        public PersistentUSBCInputState(IFeatureDevice device)
             : base(FeatureName.PersistentUSBCInputState, FeatureNameDefines.GetFeatureLabel(FeatureName.PersistentUSBCInputState), false) // Set value determined in Initialize.
        {
            this._device = device ?? throw new ArgumentNullException("device", "Feature Device cannot be null");
            // Unlike the other boolean features here, the constructor does no separate read;
            // Initialize does the read and the caching itself.
            Initialize();
        }

        public override void Initialize()
        {
            VCPErrorCode result = VCPErrorCode.Fail;
            OnOffStatus status = new OnOffStatus();

            result = _device.GetDisplayControls().GetPersistentUSBCInputState(_device.GetDeviceId(), ref status);

            // Any other result leaves IsSupported untouched and caches nothing.
            if (result == VCPErrorCode.Success || result == VCPErrorCode.ReadOnly)
            {
                IsSupported = true;
                // A ReadOnly result marks the feature supported but leaves the cached value
                // unchanged.
                if (result == VCPErrorCode.Success)
                {
                    bool initialValue = (status == OnOffStatus.On);
                    SetValueLocal(initialValue);
                }
            }

        }

        public override void Dispose()
        {
            this._device = null;
            this.IsSupported = false;
            base.Dispose();
        }

        public override bool GetFeatureValueFromDisplay(out object value)
        {
            value = null;
            VCPErrorCode result = VCPErrorCode.Fail;
            OnOffStatus status = new OnOffStatus();

            result = _device.GetDisplayControls().GetPersistentUSBCInputState(_device.GetDeviceId(), ref status);

            switch (result)
            {
                case VCPErrorCode.Success:
                case VCPErrorCode.ReadOnly:
                    // A ReadOnly result reports success but leaves value null.
                    if (result == VCPErrorCode.ReadOnly)
                    {
                        return true;
                    }
                    else
                    {
                        bool initalValue = (status == OnOffStatus.On);
                        value = initalValue;
                        return true;
                    }
                default:
                    break;
            }
            return false;
        }

        public override bool SetFeatureValueToDisplay(object value)
        {
            if (!IsValidValue(value)) return false;

            // convert to enum and set
            bool flag = false;
            // A valid non-bool value falls back to false, which is sent as Off.
            if (value is Boolean)
            {
                flag = (bool)value;
            }
            OnOffStatus status = (flag == true) ? OnOffStatus.On : OnOffStatus.Off;
            return _device.GetDisplayControls().SetPersistentUSBCInputState(_device.GetDeviceId(), status) == VCPErrorCode.Success;
        }

        public override bool SetValue(object newValue)
        {
            // Unlike the other boolean features, newValue is passed on without string parsing, so
            // what is accepted depends on IsValidValue.
            return SetFeatureValueToDisplay(newValue) && SetValueLocal(newValue);
        }

        public override object GetValue()
        {
            return GetValueLocal();
        }

        public override bool IsEnable
        {
            get
            {
                return ! ShouldBeDisabled();
            }
        }

        /// <summary>
        /// Returns true only when AutoSwitchInputSource exists and its value is the bool false; a
        /// missing feature, a null or non-bool value, or true all leave this feature enabled.
        /// </summary>
        private bool ShouldBeDisabled()
        {
            // Disable this feature when AutoSwitchInput is false.
            // The value will save regardless.
            var autoSwitch = _device.GetFeatureDefinition(FeatureName.AutoSwitchInputSource);
            object isAutoInputValue = autoSwitch?.GetValue();
            if (isAutoInputValue is bool)
            {
                bool autoInput = (bool)isAutoInputValue;
                if (!autoInput)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
