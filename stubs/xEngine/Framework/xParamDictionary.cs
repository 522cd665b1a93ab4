// Stand-in for the maker's xEngine framework (xEngine.Framework.xParamDictionary): a string to
// string parameter map.
using System;
using System.Collections.Generic;

namespace xEngine.Framework
{
    [Serializable]
    public class xParamDictionary : Dictionary<string, string>
    {
        /// <summary>The value under key_, or default_ when the key is missing or its value is null.</summary>
        public string ParamString(string key_, string default_)
        {
            string value;
            return TryGetValue(key_, out value) && value != null ? value : default_;
        }
    }
}
