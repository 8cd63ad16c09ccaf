/*
 * Keeps the store and identity monikers as Guid settings in a config file. The file is at the
 * given path or, when none is given, is client.config under the user's application-data folder.
 */
using System;
using System.IO;
using AppsCommon;

namespace DalriZoCore
{
    public class ClientConfig
    {
        public ClientConfig(String overridePath)
        {
            if (String.IsNullOrEmpty(overridePath))
            {
                // The folder is created first when it is missing, so the config file has a
                // directory to live in.
                string pathRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ExampleVendor\ExampleVendor TelePort Extender");
                if (!Directory.Exists(pathRoot))
                {
                    Directory.CreateDirectory(pathRoot);
                }

                string path = Path.Combine(pathRoot, "client.config");

                this.config = new AppsCommon.Config(path);
            }
            else
            {
                this.config = new AppsCommon.Config(overridePath);
            }
        }

        readonly AppsCommon.Config config;

        public Guid StoreMoniker
        {
            get
            {
                // Parses the stored text; when no setting exists the default is the empty Guid's
                // string form. new Guid throws FormatException if the stored text is not a Guid.
                return new Guid(this.config.GetSetting("StoreMoniker", Guid.Empty.ToString()));
            }
            set
            {
                this.config.SetSetting("StoreMoniker", value.ToString());
            }
        }

        public Guid IdentityMoniker
        {
            get
            {
                return new Guid(this.config.GetSetting("IdentityMoniker", Guid.Empty.ToString()));
            }
            set
            {
                this.config.SetSetting("IdentityMoniker", value.ToString());
            }
        }
    }
}
