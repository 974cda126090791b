// Stand-in for the maker's Karmian framework: the entry point PS3Merge initialises at start.
using Karmian.Framework.Common.NetUpdate;

namespace Karmian.Framework
{
    public static class Cadre
    {
        /// <summary>
        /// The update client; set up by Initialize.
        /// </summary>
        public static NetUpdateClient NetUpdate { get; private set; }

        public static void Initialize()
        {
            NetUpdate = new NetUpdateClient();
        }
    }
}
