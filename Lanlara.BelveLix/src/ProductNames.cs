/*
 * Names the products an order can contain and builds empty per-product counters from them.
 * systemComponents lists the ten components other than the OS, and GetAvailableProducts appends
 * the OS to make eleven. The order helpers map those eleven names to zero, matching names in any
 * case. systemComponentsAndVersions pairs the OS and each component with a second name, not always
 * of the form Version plus product.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanlara.BelveLix
{
    public class ProductNames
    {
        /// <summary>
        /// Soft and Schema are in neither list, so the lookups below never return them.
        /// </summary>
        internal const string productSoft = "Soft";
        internal const string productSchema = "Schema";
        internal const string ProductWiFi03Mpatch = "WiFi03Mpatch";
        internal const string ProductWiFi01Mpatch = "WiFi01Mpatch";
        internal const string ProductApiSo = "ApiSo";
        internal const string ProductBaseSo = "BaseSo";
        internal const string productOS = "OS";
        internal const string productEOS = "EOS";
        internal const string productCTLS = "CTLS";
        internal const string productPinpadFirmware = "EXTPP_FW";
        internal const string ProductLibBT = "LibBT";
        internal const string ProductDockstation = "DOCKSTATION_FW";
        internal const string ProductSBI = "SBI";
        internal static string[] systemComponents = new[]
        {
            productEOS,
            productCTLS,
            ProductApiSo,
            ProductBaseSo,
            ProductWiFi01Mpatch,
            ProductWiFi03Mpatch,
            productPinpadFirmware,
            ProductLibBT,
            ProductDockstation,
            ProductSBI
        };

        /// <summary>
        /// The second names are irregular, for example DockstationOS and SBIVersion, so they cannot
        /// be derived from the product name.
        /// </summary>
        internal static Xml.Pair<string, string>[] systemComponentsAndVersions = new[]
        {
            new Xml.Pair<string, string>(productOS, "VersionOS"),
            new Xml.Pair<string, string>(productEOS, "VersionEOS"),
            new Xml.Pair<string, string>(productCTLS, "VersionCTLS"),
            new Xml.Pair<string, string>(ProductApiSo, "VersionApiSo"),
            new Xml.Pair<string, string>(ProductBaseSo, "VersionBaseSo"),
            new Xml.Pair<string, string>(ProductWiFi01Mpatch, "VersionWiFi01Mpatch"),
            new Xml.Pair<string, string>(ProductWiFi03Mpatch, "VersionWiFi03Mpatch"),
            new Xml.Pair<string, string>(productPinpadFirmware, "VersionFirmwarePinpad"),
            new Xml.Pair<string, string>(ProductLibBT, "VersionLibBT"),
            new Xml.Pair<string, string>(ProductDockstation, "DockstationOS"),
            new Xml.Pair<string, string>(ProductSBI, "SBIVersion")
        };

        internal static List<string> GetAvailableProducts()
        {
            // Builds a fresh list on each call with the OS appended last, so callers may change it
            // without touching systemComponents.
            var available = GetAvailableSystemComponents();
            available.Add(productOS);
            return available;
        }

        internal static List<string> GetAvailableSystemComponents()
        {
            return new List<string>(systemComponents);
        }

        internal static string GetProductName(string src)
        {
            // Returns the canonical spelling of a name matched in any case: "eos" gives "EOS",
            // while unknown names, Soft and Schema give null.
            return GetAvailableProducts().FirstOrDefault(c => string.Equals(c, src, StringComparison.InvariantCultureIgnoreCase));
        }

        internal static Dictionary<string, int> GetEmptyOrderItem()
        {
            var available = GetAvailableProducts();
            // Each product maps to 0 under OrdinalIgnoreCase, so item["wifi01mpatch"] finds the
            // WiFi01Mpatch counter.
            return available.ToDictionary(product => product, product => 0, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes one empty order item per product, the OS included, eleven with the current lists.
        /// </summary>
        internal static List<Dictionary<string, int>> GetNewOrders()
        {
            // The product count sets both the list capacity and the number of items, and each item
            // is a separate new dictionary.
            var available = GetAvailableProducts().Count;
            var result = new List<Dictionary<string, int>>(available);
            for (int i = 0; i < available; i++)
            {
                result.Add(GetEmptyOrderItem());
            }
            return result;
        }
    }
}
