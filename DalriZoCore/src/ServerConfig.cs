/*
 * Keeps three GUID settings, the store, identity and service monikers, in a config file. By
 * default the file is server.config in a folder under the user's roaming application data, and the
 * folder is created if it is missing. Each getter parses the stored string and falls back to
 * Guid.Empty, and each setter writes the GUID back as text.
 */
namespace DalriZoCore
{
    using System;
    using System.IO;

    using AppsCommon;

    /// <summary>
    /// Server Configuration class for the extender settings file.
    /// </summary>
    public class ServerConfig
    {
        /// <summary>
        /// The configuration settings store.
        /// </summary>
        private readonly Config config;

        /// <summary>
        /// Initialises a new instance of the ServerConfig class.
        /// </summary>
        public ServerConfig()
        {
            // ApplicationData is the per-user roaming folder, so each user gets a separate
            // settings file.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ExampleVendor\ExampleVendor TelePort Extender");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            path = Path.Combine(path, "server.config");
            this.config = new Config(path);
        }

        /// <summary>
        /// Initialises a new instance of the ServerConfig class.
        /// </summary>
        /// <param name="overridePath">The override for the path of the config file.</param>
        public ServerConfig(string overridePath)
        {
            // The override path is passed on as given; unlike the default constructor, no
            // directory is created for it.
            this.config = new Config(overridePath);
        }

        /// <summary>
        /// Gets or sets the storage moniker.
        /// </summary>
        public Guid StoreMoniker
        {
            get
            {
                // An absent setting defaults to the text of Guid.Empty, which parses back to
                // Guid.Empty.
                string monikerString = this.config.GetSetting("StoreMoniker", Guid.Empty.ToString());
                Guid moniker;

                try
                {
                    moniker = new Guid(monikerString);
                }
                catch (FormatException)
                {
                    // A malformed value also yields Guid.Empty, so callers cannot tell an unset
                    // moniker from a corrupt one.
                    moniker = Guid.Empty;
                }

                return moniker;
            }

            set
            {
                // Guid.ToString() writes the hyphenated 36-character form, which the getter's Guid
                // constructor parses back to the same value.
                this.config.SetSetting("StoreMoniker", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the identity moniker.
        /// </summary>
        public Guid IdentityMoniker
        {
            get
            {
                // Same parse-and-fallback rules as StoreMoniker.
                string monikerString = this.config.GetSetting("IdentityMoniker", Guid.Empty.ToString());
                Guid moniker;

                try
                {
                    moniker = new Guid(monikerString);
                }
                catch (FormatException)
                {
                    moniker = Guid.Empty;
                }

                return moniker;
            }

            set
            {
                this.config.SetSetting("IdentityMoniker", value.ToString());
            }
        }

        /// <summary>
        /// Gets or sets the service moniker.
        /// </summary>
        public Guid ServiceMoniker
        {
            get
            {
                // Same parse-and-fallback rules as StoreMoniker.
                string monikerString = this.config.GetSetting("ServiceMoniker", Guid.Empty.ToString());
                Guid moniker;

                try
                {
                    moniker = new Guid(monikerString);
                }
                catch (FormatException)
                {
                    moniker = Guid.Empty;
                }

                return moniker;
            }

            set
            {
                this.config.SetSetting("ServiceMoniker", value.ToString());
            }
        }
    }
}
