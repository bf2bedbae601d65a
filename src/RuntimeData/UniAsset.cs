/*
 * Splits a dotted reference id into bundle and item parts and joins them back into one id.
 */
using System;

namespace Mivalix.RuntimeData
{
    public class UniAsset
    {
        public string bundle;
        public string item;
        
        public UniAsset(string referenceId)
        {
            if (referenceId is not null)
            {
                // Only the first two parts are kept: "a.b.c" gives bundle "a" and item "b", "a."
                // gives item null, and null input leaves both fields null.
                string[] dependency = referenceId.Split('.');
                if (dependency.Length > 1)
                {
                    bundle = dependency[0];
                    item = string.IsNullOrEmpty(dependency[1]) ? null : dependency[1];
                }
                else if (dependency.Length > 0)
                    bundle = dependency[0];
            }
        }

        public string GetReferenceId()
        {
            if (string.IsNullOrEmpty(bundle))
            {
                // With no bundle the item is promoted and the fields change: ".b" becomes bundle
                // "b", item null, and returns "b".
                bundle = item;
                item = null;
            }
            return string.IsNullOrEmpty(item) ? bundle : bundle + "." + item;
        }
    }
}
