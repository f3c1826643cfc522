/*
 * Declares the calls a manager receives: Initialize with a Setting list, then notifications for
 * session start, setting changes and audio service status or enablement, plus RestartMIRIVO and
 * Stop.
 */
using System.Collections.Generic;
using LensControlService.BraroRa;

namespace LensControlService.MtrSettings
{
    public interface IMtrAppManager
    {
        void Initialize(IEnumerable<Setting> mtrSettings);
        void SessionStarted();
        void AppSettingsChanged(string settingName, object newValue);
        void RestartMIRIVO();
        void HandleAudioServiceStatus(bool audioServiceEnabled, bool osServiceEnabled, bool serviceRunning);
        void HandleAudioServiceEnabled(bool audioServiceEnabled);

        void Stop();
    }
}
