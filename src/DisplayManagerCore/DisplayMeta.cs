/*
 * Property bag describing one display setting: name, type string, default, allowed values or an
 * integer range with a step, a read-only flag, nested Compound entries, and Enable and Visible
 * flags that start true.
 */
using System;
using System.Collections.Generic;

namespace DisplayManagerCore
{
    public class DisplayMeta
    {
        public object DefaultValue { get; set; }
        public object DefaultValueString { get; set; }
        public string Name { get; set; }
        public List<string> PossibleValues { get; set; }
        public int? RangeMax { get; set; }
        public int? RangeMin { get; set; }
        public int? RangeStep { get; set; }
        public bool ReadOnly { get; set; }
        public string Type { get; set; }
        public List<DisplayMeta> Compound { get; set; }
        public bool Enable { get; set; } = true;
        public bool Visible { get; set; } = true;
    }
}
