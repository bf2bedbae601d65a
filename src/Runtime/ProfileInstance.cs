/*
 * Declares an empty class whose constructor does nothing and holds no state.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime
{
    public class ProfileInstance
    {
        public ProfileInstance()
        {
        }
    }
}
