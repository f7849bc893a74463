// Stand-in for the outside library PSI.Interface.Xceed: only the class that TORSATOR uses.
using System;
using System.Collections.Generic;

namespace PSI.Interface.Xceed
{
    /// <summary>
    /// A string-to-string dictionary whose keys ignore case.
    /// </summary>
    public class CaseInsensitiveStringDictionary : Dictionary<string, string>
    {
        public CaseInsensitiveStringDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
