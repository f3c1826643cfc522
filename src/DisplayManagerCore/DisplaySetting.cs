using System.Collections.Generic;

namespace DisplayManagerCore
{
    /// <summary>
    /// One display setting, which can nest child settings through ValueCompound to form a tree. The
    /// constructor sets nothing, so every property, including ValueCompound and DisplayMeta, stays
    /// null until assigned; check for null before walking children.
    /// </summary>
    public class DisplaySetting
    {
        /// <summary>
        /// Gets or sets the name of the display setting.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or set the type of the display setting.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the value of the display setting.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the string representation of the display setting value.
        /// </summary>
        public object ValueString { get; set; }

        /// <summary>
        /// Gets or sets additional metadata for the display setting.
        /// </summary>
        public DisplayMeta DisplayMeta { get; set; }

        /// <summary>
        /// Gets or set the list of complex values, if any.
        /// </summary>
        public List<DisplaySetting> ValueCompound { get; set; }

        /// <summary>
        /// Initializes a new instance of the DisplaySetting class.
        /// </summary>
        public DisplaySetting()
        {
        }
    }
}
