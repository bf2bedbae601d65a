/*
 * Both methods return a new random GUID written as 32 lowercase hexadecimal digits with no
 * hyphens.
 */
using System;

namespace Mivalix.Shared
{
    public static class Methods
    {
        public static string GenerateUniqueContextId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string GenerateUniqueId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
