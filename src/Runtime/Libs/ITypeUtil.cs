/*
 * Declares UniData type lookup by name or by int code, and conversion to a type given by such a
 * code.
 */
using Mivalix.RuntimeData;

namespace Mivalix.Runtime.Libs
{
    /// <summary>
    /// 类型工具接口
    /// </summary>
    public interface ITypeUtil
    {
        string GetTypeName(UniData value);
        int GetType(UniData value);
        UniData Convert(UniData value, int newType);
    }
}
