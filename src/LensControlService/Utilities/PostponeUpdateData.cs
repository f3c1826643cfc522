using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace LensControlService.Utilities
{
    public class PostponeUpdateData
    {
        /// <summary>
        /// Starts at -1 rather than 0, so an unset value differs from zero allowed postpones.
        /// </summary>
        public int AllowedNumberOfPostpones { get; set; } = -1;
        public int NumberOfPostpones { get; set; }
        public System.DateTime? DateWhenPostponeFinishes { get; set; }
        public string Version { get; set; } = string.Empty;
        public string ArchiveUrl { get; set; } = string.Empty;
        /// <summary>
        /// If "SilentUpdateProcessed" is "True" it will say that update is already downloaded 
        /// and that we just need to notify user there is a task update ready to be installed.
        /// </summary>
        public bool? SilentUpdateProcessed { get; set; } = false;

        public string ReleaseNotesUrl { get; set; } = string.Empty;
        /// <summary>
        /// Null until set; there is no default choice.
        /// </summary>
        public bool? UseLatest { get; set; }
        public List<string> SteppedVersionsList { get; set; } = new List<string>();

        /// <summary>
        /// Specifies whether the update refers to an explicit version of the device's firmware/software
        /// from the distribution list. If the value is false, the update refers to "the latest" version of the device's firmware/software
        /// from a specified distribution list.
        /// </summary>
        public bool IsExplicitTarget { get; set; }

        public bool IgnorePolicyDfuAndUseReleaseChannel { get; set; }
    }
}
