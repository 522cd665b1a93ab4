using System.Resources;

namespace InstallServerV20.Properties
{
    /// <summary>
    /// The part's string resources (Resources.resx): the templates of the settings files.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("InstallServerV20.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>The web service's appsettings.json (Kestrel Https end point, ApiDb).</summary>
        internal static string appsettingsdefault
        {
            get { return ResourceManager.GetString("appsettingsdefault"); }
        }

        /// <summary>The LORVOLIX settings file.</summary>
        internal static string wpdssettingdefault
        {
            get { return ResourceManager.GetString("wpdssettingdefault"); }
        }
    }
}
