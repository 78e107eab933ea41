/*
 * Reads a firmware manifest out of a .zip or .aip archive and splits it into named blocks of
 * lines. ParseFirmwareManifest finds the first manifest entry, decodes it as ASCII and hands the
 * text to ParseFirmwareManifestString, then records the file name and the block named common.
 * GetModelBlock and each block's CheckName and CheckLine answer lookups against those blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.LogRoute;

namespace Lanlara.BelveLix.Models
{
	public class FirmwareManifestInfo
	{
		private static readonly char[] _firmwareManifestSplitter = { '\n', '\r' };

		public bool ParseFirmwareManifest(string fileName)
		{
			var result = false;
			try
			{
				// Any other extension, or none, leaves the instance untouched and returns false.
				switch (Path.GetExtension(fileName)?.ToLower())
				{
					case ".zip":
					case ".aip":
						List<string> manifestNames = new List<string>
													 {
														 "firmware_manifest.ini",
														 "1/firmware_manifest.ini"
													 };
						
						if (!string.IsNullOrEmpty(fileName))
						{
							using (var zf = new ZipFile(fileName))
							{
								for (var iEntry = 0; iEntry < zf.Count; iEntry++)
								{
									var ze = zf[iEntry];

									// Matches the entry's full path, lowercased, against either
									// manifest location; the first match is parsed and the loop
									// stops.
									if (ze.IsFile && ze.CanDecompress && manifestNames.Contains(ze.Name.ToLower()))
									{
										var stringBuilder = new System.Text.StringBuilder();
										using (var binaryReader = new BinaryReader(zf.GetInputStream(ze)))
										{
											using (var stringWriter = new StringWriter(stringBuilder))
											{
												stringWriter.Write(System.Text.Encoding.ASCII.GetString(binaryReader.ReadBytes((int)ze.Size)));
											}
										}

										ParseFirmwareManifestString(stringBuilder.ToString(), this);
										result = true;
										break;
									}
								}
							}

							// Set whenever the archive opens, even if no manifest entry was found.
							FileName = fileName;

							// Blocks is never cleared, so a second call on one instance appends to
							// the earlier blocks.
							foreach (var block in Blocks)
							{
								if (block.IsCommonBlock)
								{
									CommonBlock = block;
									break;
								}
							}
						}

						break;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return result;
		}

		/// <summary>
		/// Returns the last block whose name matches, or null when none does.
		/// </summary>
		public FirmareManifestBlockInfo GetModelBlock(string terminalModel)
		{
			FirmareManifestBlockInfo modelBlock = null;
			foreach (var block in Blocks)
			{
				if (block.CheckName(terminalModel))
				{
					modelBlock = block;
				}
			}

			return modelBlock;
		}

		private static void ParseFirmwareManifestString(string firmwareManifestString, FirmwareManifestInfo firmwareManifestInfo)
		{
			// Splitting on both CR and LF with empty entries removed turns CRLF endings into
			// single lines and drops blank ones.
			var firmwareManifestLines = firmwareManifestString.Split(_firmwareManifestSplitter, StringSplitOptions.RemoveEmptyEntries);
			FirmareManifestBlockInfo firmareManifestBlockInfo = null;

			foreach (var line in firmwareManifestLines)
			{
				var trimmedLine = line.Trim(' ');
				// A bracketed line closes the current block and opens a new one; lines before the
				// first bracket are dropped.
				if (trimmedLine.StartsWith("[") & trimmedLine.EndsWith("]"))
				{
					if (firmareManifestBlockInfo != null)
					{
						firmwareManifestInfo.Blocks.Add(firmareManifestBlockInfo);
					}

					// For example, "[ X100_X200 ]" gives the name X100_X200.
					firmareManifestBlockInfo = new FirmareManifestBlockInfo()
					{
						BlockName = trimmedLine.Substring(1, trimmedLine.Length - 2).Trim(' ')
					};
				}
				else if (firmareManifestBlockInfo != null)
				{
					firmareManifestBlockInfo.BlockLines.Add(trimmedLine);
				}
			}

			if (firmareManifestBlockInfo != null)
			{
				firmwareManifestInfo.Blocks.Add(firmareManifestBlockInfo);
			}
		}

		public string FileName { get; set; }
		private readonly List<FirmareManifestBlockInfo> blocks = new List<FirmareManifestBlockInfo>();
		public List<FirmareManifestBlockInfo> Blocks => blocks;
		public FirmareManifestBlockInfo CommonBlock { get; private set; }

		public class FirmareManifestBlockInfo
		{
			public string BlockName;
			public List<string> BlockLines = new List<string>();

			/// <summary>
			/// Matches any underscore-separated part of BlockName, ignoring case, so X100_X200
			/// matches x200 but not the whole string X100_X200.
			/// </summary>
			public bool CheckName(string checkString)
			{
				var names = BlockName.Split('_');
				foreach (var name in names)
				{
					if (name.Equals(checkString, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}

				return false;
			}

			public bool CheckLine(string lineString)
			{
				foreach (var blockLine in BlockLines)
				{
					// Leading dots and slashes are stripped from the manifest line only, so
					// ./fw/app.bin matches fw/app.bin.
					var trimmedBlockLine = blockLine.TrimStart('.', '/');
					if (trimmedBlockLine.Equals(lineString, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}

				return false;
			}

			public bool IsCommonBlock => BlockName != null && BlockName.Equals("common", StringComparison.OrdinalIgnoreCase);
		}
	}
}
