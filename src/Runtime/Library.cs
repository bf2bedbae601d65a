/*
 * Library node; its constructor assigns an id and sets kind Library.
 */
using System.Reflection;

namespace Mivalix.Runtime
{
    public class Library : Assembly
    {
        public Library()
        {
            this.AssignId();
            this.kind = AssemblyKind.Library;
        }
    }
}
