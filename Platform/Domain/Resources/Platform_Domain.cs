/*
 * Gives typed access to the domain's localized strings through a resource manager created on first
 * use. Each string is looked up in Culture, and a null Culture makes ResourceManager use the
 * current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace Brimerel.MIP.Platform.Domain.Resources
{
    /// <summary>
    /// The strings of the domain, from Platform_Domain.resx.
    /// </summary>
    public class Platform_Domain
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Brimerel.MIP.Platform.Domain.Resources.Platform_Domain", typeof(Platform_Domain).Assembly);
                }

                return resourceMan;
            }
        }

        public static CultureInfo Culture { get; set; }

        public static string NewSession_DefaultName
        {
            get { return ResourceManager.GetString("NewSession_DefaultName", Culture); }
        }
    }
}
