/*
 * Turns an argument array into a name/value dictionary: prefixed "name=value" arguments map the
 * trimmed name to the trimmed value, and bare prefixed flags map to "true".
 */
using System;
using System.Collections.Generic;
using xEngine.Framework;

namespace CommandLineParser { public class CommandLineParse
{

    public static xParamDictionary ParseCmdLine(string[] args, string delimiter_)
    {
        xParamDictionary kParams = new xParamDictionary();

        foreach (string arg in args)
        {
            // Arguments without the prefix are skipped. A repeated name keeps its last value.
            if (arg.StartsWith(delimiter_))
            {
                // With prefix "--", "--port=80" becomes "port=80".
                string arg_ = arg.Substring(delimiter_.Length).Trim();
                if (arg_.Contains("="))
                {
                    // The limit of two parts keeps later '=' in the value, so "key=a=b" gives
                    // "key" and "a=b".
                    string[] tokens = arg_.Split(new char[] { '=' }, 2);
                    ((Dictionary<string, string>)kParams)[tokens[0].Trim()] = tokens[1].Trim();
                }
                else
                {
                    ((Dictionary<string, string>)kParams)[arg_] = "true";
                }
            }
        }
        return kParams;
    }
}
}
