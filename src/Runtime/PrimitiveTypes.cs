/*
 * Lists the primitive value types, with None as the zero default and Void kept separate.
 */
namespace Mivalix.Runtime
{
    [System.Serializable]
    public enum PrimitiveTypes
    {
        None,
        Void,
        Int,
        Float,
        String,
        Bool
    }
}
