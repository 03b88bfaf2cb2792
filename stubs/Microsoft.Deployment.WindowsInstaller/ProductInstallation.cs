// Stand-in for WiX's Microsoft.Deployment.WindowsInstaller, which no registry here serves. Windows
// Installer is a host this machine does not have, so no product is ever installed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class ProductInstallation
    {
        public Version ProductVersion { get; private set; }

        /// <summary>The installed products that share the upgrade code: none here.</summary>
        public static IEnumerable<ProductInstallation> GetRelatedProducts(string upgradeCode)
        {
            return Enumerable.Empty<ProductInstallation>();
        }
    }
}
