/*
 * Application settings read lazily from the appSettings section and cached in nullable statics.
 * Each property parses its key once, falls back to a built-in default when the key is missing or
 * does not parse, and keeps that result until Reload clears the cache.
 */
using Serilog;
using System.Configuration;

namespace DisplayManagerCore.Utils
{
    public class LensDisplayManagerConfig
    {
        private const int _osdSyncCycleTimeMsDefault = 60000;
        private const bool _disableDisplayDFUDefault = false;

        private static int? _osdSyncCycleTimeMs;
        private static bool? _disableDisplayDFU;

        /// <summary>
        /// A missing key or text that is not an integer, such as "abc", gives 60000. Any integer
        /// that parses is cached as it is, including zero or a negative value.
        /// </summary>
        public static int OsdSyncCycleTimeMs
        {
            get
            {
                if (_osdSyncCycleTimeMs == null)
                {
                    if (int.TryParse(ConfigurationManager.AppSettings["OsdSyncCycleTimeMs"], out int value))
                    {
                        _osdSyncCycleTimeMs = value;
                    }
                    else
                    {
                        _osdSyncCycleTimeMs = _osdSyncCycleTimeMsDefault;
                    }
                }

                return (int)_osdSyncCycleTimeMs;
            }
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace
        /// allowed. Anything else, such as "1", falls back to false.
        /// </summary>
        public static bool IsDisplayDFUDisabled
        {
            get
            {
                if (_disableDisplayDFU == null)
                {
                    if (bool.TryParse(ConfigurationManager.AppSettings["DisableDisplayDFU"], out bool value))
                    {
                        _disableDisplayDFU = value;
                    }
                    else
                    {
                        _disableDisplayDFU = _disableDisplayDFUDefault;
                    }

                }

                return (bool)_disableDisplayDFU;
            }
        }

        /// <summary>
        /// Invalidates the cached config values so the next access re-reads from
        /// App.config.  It is recommended to call ConfigurationManager.RefreshSection("appSettings")
        /// first, followed by this to ensure fresh data is fetched.
        /// </summary>
        public static void Reload()
        {
            // Setting the fields to null is what makes the next get re-read the setting, because
            // each property only parses when its field is null.
            _osdSyncCycleTimeMs = null;
            _disableDisplayDFU = null;
        }
    }
}
