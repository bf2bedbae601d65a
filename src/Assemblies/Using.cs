/*
 * Stores a using directive's dotted path and its parts, so "A.B" gives "A" and "B".
 */
using System;

namespace Mivalix.Assemblies{
    public class Using{
        public string usings;
        public string[] usingList;

        public int start, end;

        public Using(string usings){
            this.usings = usings;
            usingList = usings.Split(".");
        }
    }
}
