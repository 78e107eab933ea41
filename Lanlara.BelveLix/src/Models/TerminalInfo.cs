/*
 * Collects a terminal's description from the blocks of a manifest and writes it to the log. Each
 * descriptive property takes the first non-empty flag value found across the blocks, in block
 * order. Component versions are filled the same way from a name list in ProductNames. Every flag
 * of every block is also kept in a raw dictionary, where the first value for each key wins.
 * Without a manifest, only the terminal name is set and nothing is logged.
 */
using System.Collections.Generic;
using System.Text;
using Lanlara.LogRoute;
using Lanlara.PublishLibrary;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Models
{
	public class TerminalInfo
	{
		public TerminalInfo(string termName, Manifest dirFile = null)
		{
			terminalName = termName;
			if (dirFile != null)
			{
				// This runs before the loop below because the OS build date is appended to the
				// "OS" version entry that this call fills.
				FillTerminalOSVersions(dirFile);

				foreach (BlockManifest blockManifest in dirFile.Blocks)
				{
					// A block that lacks a flag, or holds an empty one, leaves the property empty,
					// so a later block can still supply it.
					if (string.IsNullOrEmpty(terminalModel))
						terminalModel = blockManifest.FindAdditionalFlag("Model");

			        if (string.IsNullOrEmpty(terminalSoftVersion))
			            terminalSoftVersion = blockManifest.FindAdditionalFlag("VersionSoft");

                    if (string.IsNullOrEmpty(terminalProduct))
                        terminalProduct = blockManifest.FindAdditionalFlag("Product");

                    if (string.IsNullOrEmpty(terminalSubProduct))
                        terminalSubProduct = blockManifest.FindAdditionalFlag("SubProduct");

			        if (string.IsNullOrEmpty(terminalPN))
                        terminalPN = blockManifest.FindAdditionalFlag("PartitionNumber");

			        if (string.IsNullOrEmpty(osBuildDate))
			        {
			            osBuildDate = blockManifest.FindAdditionalFlag("OSBuildDate");
			            // This runs at most once, because osBuildDate is no longer empty
			            // afterwards. The date is appended with no separator, so "5.0" and "B7"
			            // give "5.0B7".
			            if (terminalOSVersions.ContainsKey("OS") && !string.IsNullOrEmpty(osBuildDate))
			                terminalOSVersions["OS"] += osBuildDate;
			        }

			        if (string.IsNullOrEmpty(pinpadModel))
						pinpadModel = blockManifest.FindAdditionalFlag("ModelPinpad");

			        if (string.IsNullOrEmpty(displayType))
			            displayType = blockManifest.FindAdditionalFlag("DisplayType");

			        if (string.IsNullOrEmpty(signType))
			            signType = blockManifest.FindAdditionalFlag("SignType");

			        if (string.IsNullOrEmpty(installType))
			            installType = blockManifest.FindAdditionalFlag("InstallType");

			        if (string.IsNullOrEmpty(controllerBT))
			            controllerBT = blockManifest.FindAdditionalFlag("ControllerBT");

			        if (string.IsNullOrEmpty(dockstationModel))
			            dockstationModel = blockManifest.FindAdditionalFlag("DockstationModel");
                }

				var sb = new StringBuilder();
				// Empty strings stand in for missing values so the localized format receives all
				// eleven arguments.
				sb.AppendFormat(Messages.Get("TerminalSendInfo1_BRAVADOR"), terminalName, terminalModel ?? "", displayType ?? "", terminalPN ?? "", pinpadModel ?? "", terminalProduct ?? "", terminalSubProduct ?? "", signType ?? "", installType ?? "", controllerBT ?? "", dockstationModel ?? "");
                sb.AppendLine();
                sb.AppendFormat(" version soft: '{0}'\n", terminalSoftVersion);
                sb.AppendFormat(" OS build date: '{0}'\n", osBuildDate);
                // Runs after the build date has been appended, so the logged "OS" line includes
                // it.
                foreach (KeyValuePair<string, string> osVersion in _terminalOSVersions)
                    sb.AppendFormat(Messages.Get("TerminalSendInfo2_BRAVADOR"), osVersion.Key, osVersion.Value);
                Log.Write(sb.ToString(), Log.LogLevel.Normal);
			}
		}

		private void FillTerminalOSVersions(Manifest dirFile)
		{
			foreach (var blockManifest in dirFile.Blocks)
			{
				foreach (var pair in ProductNames.systemComponentsAndVersions)
				{
					// An entry that no block fills keeps whatever the last block returned, so its
					// key exists even when the value is empty.
					if (!terminalOSVersions.ContainsKey(pair.First) || string.IsNullOrEmpty(terminalOSVersions[pair.First]))
						terminalOSVersions[pair.First] = blockManifest.FindAdditionalFlag(pair.Second);
				}
				foreach (var pair in blockManifest.additionalFlags)
				{
					// The ContainsKey check keeps the first value for a repeated flag;
					// Dictionary.Add would throw on a duplicate key.
					if (!_terminalUnsorteredInfo.ContainsKey(pair.First))
						_terminalUnsorteredInfo.Add(pair.First, pair.Second);
				}
			}
		}

	    private readonly Dictionary<string, string> _terminalOSVersions = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _terminalUnsorteredInfo = new Dictionary<string, string>();

        #region PROPERTIES

        public string terminalName { get; set; }

		public string terminalModel { get; set; }

        public string terminalProduct { get; set; }

        public string terminalSubProduct { get; set; }

		public string terminalSoftVersion { get; set; }

		public string terminalPN { get; set; }
	    
		public string osBuildDate { get; set; }

        public string pinpadModel { get; set; }

		/// <summary>
		/// Returns the live dictionary rather than a copy, so callers can change its entries.
		/// </summary>
		public Dictionary<string, string> terminalOSVersions {
			get { return _terminalOSVersions; }
		}

        public string displayType { get; set; }

        public string signType { get; set; }

        public string installType { get; set; }

        public string controllerBT { get; set; }

        public string dockstationModel { get; set; }

        public Dictionary<string, string> terminalUnsorteredInfo {
            get { return _terminalUnsorteredInfo; }
        }

        #endregion
	}
}
