// Stand-in for the maker's xEngine framework (xEngine.Framework.xParamDictionary): a string to
// string parameter map.
using System;
using System.Collections.Generic;

namespace xEngine.Framework
{
    [Serializable]
    public class xParamDictionary : Dictionary<string, string>
    {
    }
}
