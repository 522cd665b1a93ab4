/*
 * Holds the static dictionary the pool fills from XML configuration.
 */
using xEngine.Framework;

namespace MySqlClient
{
	public class MySqlClientParams
    {
        public static xParamDictionary xmlParamMap;
    }
}
