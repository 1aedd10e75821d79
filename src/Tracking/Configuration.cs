/*
 * Parses configuration of the form 'name,code,name,code' into a name-to-number map; blank input
 * yields an empty map, while an odd item count or a duplicate name throws.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class Configuration : Dictionary<string, Int32>
    {
        public Configuration(String values)
        {
            if (String.IsNullOrWhiteSpace(values)) return;
            var items = values.Split(',');

            for (int i = 0; i < items.Length; i += 2)
                base.Add(items[i], System.Convert.ToInt32(items[i + 1]));
        }
    }
}
