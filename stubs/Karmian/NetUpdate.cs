// Stand-in for the maker's Karmian framework: the update server cannot be reached, so this
// client reads updates.xml beside the exe, which maps a product Guid to its newest version and
// the location of its package.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Karmian.Framework.Common.NetUpdate
{
    public class UpdateInfo
    {
        public static readonly UpdateInfo Empty = new UpdateInfo(null, null);

        public Version Version { get; private set; }
        public string Location { get; private set; }

        public UpdateInfo(Version version, string location)
        {
            Version = version;
            Location = location;
        }
    }

    public class NetUpdateClient
    {
        /// <summary>
        /// The feed's entry for the product, or UpdateInfo.Empty when it has none or cannot be read.
        /// </summary>
        public UpdateInfo GetUpdateInfo(Guid product)
        {
            try
            {
                var entry = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.xml"))
                    .Root.Elements("product").FirstOrDefault(e => new Guid((string)e.Attribute("guid")) == product);
                return entry == null ? UpdateInfo.Empty : new UpdateInfo(new Version((string)entry.Attribute("version")), (string)entry.Attribute("location"));
            }
            catch (Exception)
            {
                return UpdateInfo.Empty;
            }
        }

        public Updater GetUpdater(UpdateInfo info)
        {
            return new Updater(info);
        }
    }

    public class Updater
    {
        private readonly UpdateInfo info;

        public Updater(UpdateInfo info)
        {
            this.info = info;
        }

        /// <summary>
        /// Launches the update's package.
        /// </summary>
        public void Start()
        {
            Process.Start(info.Location);
        }
    }
}
