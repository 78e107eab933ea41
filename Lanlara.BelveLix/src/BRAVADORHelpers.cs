/*
 * Support routines for the plugin. One copies named plugin parameters from a terminal schema
 * element into the path fields of PluginParametersInfo. Others merge the underscore-separated load
 * orders of release infos into one product sequence: FillOrder counts how often each product name
 * appears at each position, and GetLoadOrder picks one product per position from those counts.
 * GetModel reads the "Model" flag from manifest blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Schema;

using Lanlara.ConfigMaster.Automation;
using Lanlara.BelveLix.Models;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;

namespace Lanlara.BelveLix
{
    public class BRAVADORHelpers
    {
        internal static void ParsePluginParameters(XmlSchemaElement terminalNodeSchema, PluginParametersInfo pluginParameters)
        {
            // Parameters are looked up under this assembly's name. Unrecognised names are ignored,
            // and a repeated name leaves the last value.
            var parameters = Application.GetPluginParameters(terminalNodeSchema,
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            foreach (var pair in parameters)
            {
                switch (pair.First)
                {
                    case "SoftProduct":
                        pluginParameters.pathToProduct = pair.Second;
                        break;

                    case "SoftFileName":
                        pluginParameters.pathToInstalledSoftName = pair.Second;
                        break;

                    case "SoftVersion":
                        pluginParameters.pathToSoftwareVersion = pair.Second;
                        break;

                    case "SoftInstallFlag":
                        pluginParameters.pathToInstalledFlag = pair.Second;
                        break;

                    case "LicenseFiles":
                        pluginParameters.pathToLicenseFiles = pair.Second;
                        break;
                    
                    case "SignKey":
                        pluginParameters.pathToSignPublicKeyName = pair.Second;
                        break;

                    case "OSInstallFlag":
                        pluginParameters.pathToInstalledOSFlag = pair.Second;
                        break;

                    case "OSFileName":
                        pluginParameters.pathToInstalledOSName = pair.Second;
                        break;

                    case "UploadLogsFlag":
                        pluginParameters.pathToUploadLogsFlag = pair.Second;
                        break;

                    case "LoadSoftDateTimeNode":
                        pluginParameters.pathToLoadSoftDateTime = pair.Second;
                        break;
                }
            }
        }

        /// <summary>
        /// Splits, for example, "A_B" and adds 1 to order[0]["A"] and order[1]["B"]. order needs a
        /// level for every segment position. Returns true if at least one segment matched a known
        /// product.
        /// </summary>
        internal static bool FillOrder(List<Dictionary<string, int>> order, string loadOrder)
        {
            var flag = false;
            if (!string.IsNullOrEmpty(loadOrder))
            {
                var productQueue = loadOrder.Split('_');
                for (var i = 0; i < productQueue.Length; i++)
                {
                    var currentProductName = productQueue[i].ToUpper(); //нужно для поиска в словаре-продукте
                    if (order[i].ContainsKey(currentProductName))
                    {
                        order[i][currentProductName]++;
                        flag = true;
                    }
                    else
                    {
                        // An unknown name is logged in its original case and does not count
                        // towards the true result.
                        Log.Write(string.Format(Messages.Get("UnknownProduct_BelveLix"), productQueue[i]), Log.LogLevel.Error);
                    }

                }
            }

            return flag;
        }

        internal static List<string> GetLoadOrder(Dictionary<string, ReleaseTxtInfo> releaseTxtInfoInstallations,
            StringBuilder loadOrderLog)
        {
            List<string> loadOrder = null;
            // Each level is a dictionary from product name to occurrence count at that position,
            // starting fresh for every call.
            var currentOrder = ProductNames.GetNewOrders();
            var isLoadOrderFound = false;
            foreach (var releaseTxtInfoInstallation in releaseTxtInfoInstallations)
            {
                if (releaseTxtInfoInstallation.Value != null)
                {
                    isLoadOrderFound |= FillOrder(currentOrder, releaseTxtInfoInstallation.Value.loadOrder);
                }
            }

            // A null result tells the caller that no usable load order was found; in that case the
            // log lists all available products instead.
            if (isLoadOrderFound)
            {
                loadOrder = new List<string>();
                for (var i = 0; i < currentOrder.Count; i++)
                {
                    // For each position this picks the not yet chosen product with the smallest
                    // positive count below Count+1; ties go to the first in enumeration order.
                    // With two levels and level 0 {A:2, B:1}, min starts at 3 and B is chosen. If
                    // nothing qualifies, null is added and the log gets just "_".
                    var min = currentOrder.Count + 1;
                    string productMin = null;
                    foreach (var curOrderLevelItem in currentOrder[i])
                    {
                        if ((curOrderLevelItem.Value > 0) &&
                            (curOrderLevelItem.Value < min) &&
                            !loadOrder.Contains(curOrderLevelItem.Key))
                        {
                            min = curOrderLevelItem.Value;
                            productMin = curOrderLevelItem.Key;
                        }
                    }
                    loadOrder.Add(productMin);
                    loadOrderLog.AppendFormat("{0}_", productMin);
                }
            }
            else
            {
                var pName = string.Join("_", ProductNames.GetAvailableProducts());
                loadOrderLog.Append(pName);
            }
            return loadOrder;
        }

        /// <summary>
        /// Returns the first non-empty "Model" flag in block order. The result is null for a null
        /// manifest or one with no blocks; otherwise, if no block has a non-empty flag, it is the
        /// last block's lookup result.
        /// </summary>
        internal static string GetModel(Manifest manifestResponse)
        {
            string model = null;
            if (manifestResponse != null)
            {
                foreach (var blockManifest in manifestResponse.Blocks)
                {
                    model = blockManifest.FindAdditionalFlag("Model");
                    if (!string.IsNullOrEmpty(model))
                    {
                        break;
                    }
                }
            }

            return model;
        }

    }
}
