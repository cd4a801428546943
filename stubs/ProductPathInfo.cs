// Stand-in for the host platform's product path library: where the product keeps its data files
// and its settings in the registry.
using System;

namespace ProductPathInfo
{
    public static class ProductPathInfo
    {
        /// The product's application-data folder: the environment variable PAPERTRADING_APPDATA
        /// when it is set, else the user's application-data folder.
        public static string ApplicationData
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PAPERTRADING_APPDATA");
                if (!String.IsNullOrEmpty(folder))
                    return folder;
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
        }

        /// The product's registry path under HKEY_CURRENT_USER.
        public static string RegisterPath
        {
            get { return @"Software\PaperTrading"; }
        }
    }
}
