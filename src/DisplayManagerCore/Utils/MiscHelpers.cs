/*
 * Value equality for settings: two List<DisplaySetting> objects are compared element by element on
 * their Value, and everything else uses object.Equals.
 */
using HP.ExternalDisplayControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayManagerCore.Utils
{
    public class Comparator
    {
        /// <summary>
        /// The list path runs only when both arguments are List&lt;DisplaySetting&gt;. If only one
        /// of them is, object.Equals compares references and returns false for two distinct
        /// objects. Two nulls are equal through object.Equals.
        /// </summary>
        public static bool AreValuesEqual(object a, object b)
        {
            // here we handle the cases which need exceptions
            if (a as List<DisplaySetting> != null)
            {
                if (b as List<DisplaySetting> != null)
                {
                    return CompareCompoundValues(a as List<DisplaySetting>, b as List<DisplaySetting>);
                }
            }

            // default case
            return object.Equals(a, b);
        }

        /// <summary>
        /// Order matters: [x, y] and [y, x] differ. A null list, or a null element at any index,
        /// makes the result false, even when both lists have null at the same index.
        /// </summary>
        public static bool CompareCompoundValues(List<DisplaySetting> a, List<DisplaySetting> b)
        {
            if (a == null || b == null)
            {
                return false;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] == null || b[i] == null)
                {
                    return false;
                }

                if (!a[i].Value.Equals(b[i].Value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
