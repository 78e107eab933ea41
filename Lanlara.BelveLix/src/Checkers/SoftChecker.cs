/*
 * Decides whether a release package described by a ReleaseTxtInfo may be installed on a terminal
 * described by a TerminalInfo, and returns a CheckSoftOSResult together with a string of localized
 * failure reasons, each preceded by a space. CheckSoftForTerminalHelper handles application
 * software: it rejects forbidden versions and a too-old schema, then delegates to
 * CheckSoftForTerminalHelperHelper for model, product and type matching. CheckOSForTerminalHelper
 * and CheckSystemComponentForTerminalHelper do the same job for OS images and system components.
 * Every path that passes its own checks ends in CheckMinVersionsHelper, which compares the
 * terminal's OS, EOS and CTLS versions with per-model minimums taken from the release.
 */
using System;
using System.Collections.Generic;
using Lanlara.BelveLix.Helpers;
using Lanlara.BelveLix.Models;
using Lanlara.BelveLix.Versions;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Checkers
{
    /// <summary>
    /// Проверка ПО на терминале/эквайере
    /// </summary>
    public class SoftChecker
    {
        /// <summary>
        /// Outcome of a check. Each method starts from Failed, so a skipped branch or a caught
        /// exception yields Failed. FailedMinVersion means only a minimum OS/EOS/CTLS version was
        /// not met. FailedForbiddenSoftForUpdateOS is produced only by CheckOSForTerminalHelper.
        /// </summary>
        internal enum CheckSoftOSResult
        {
            Success,
            Failed,
            FailedMinVersion,
            FailedForbiddenSoftForUpdateOS
        }

        /// <summary>
        /// Bit flags carried as the third comma-separated field of a forbidden-version entry in
        /// CheckSoftForTerminalHelper. An absent or non-numeric field parses to 0, which is
        /// DoNotAllowAny.
        /// </summary>
        [Flags]
        internal enum ForbiddenFlags
        {
            DoNotAllowAny = 0x00,
            /// <summary>
            /// Lifts the block on loading a forbidden version; it is tested when the release
            /// version matches the entry.
            /// </summary>
            AllowLoadVersionIntoTerminal = 0x01,
            /// <summary>
            /// Lifts the block on updating a terminal that already runs a forbidden version; it is
            /// tested when the installed version matches the entry.
            /// </summary>
            AllowUpdateExistVersionInTerminal = 0x02
        }

        #region Проверка устройства на соответствие заявленному программному обеспечению

        /// <summary>
        /// Проверка устройства на соответствие заявленному программному обеспечению
        /// </summary>
        /// <param name="releaseTxtInfo">Информация о "заявленном" приложении</param>
        /// <param name="terminalInfo">Информация о текущем "установленном" приложении</param>
        /// <param name="checkVersionAndOther">Выполнять проверку версий</param>
        /// <param name="reasonFail">Рекомендации по обновлению</param>
        /// <returns>может ли быть произведено обновление</returns>
        internal static CheckSoftOSResult CheckSoftForTerminalHelperHelper(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo, bool checkVersionAndOther, out string reasonFail)
        {
            // Stays Failed unless every field check passes and the minimum-version check runs. An
            // empty release version or device model also leaves it Failed, with an empty reason.
            CheckSoftOSResult checkSoftOSResult = CheckSoftOSResult.Failed;
            reasonFail = "";
            try
            {
                if (!string.IsNullOrEmpty(releaseTxtInfo.version) && !string.IsNullOrEmpty(releaseTxtInfo.deviceModel))
                {
                    // A negative index means the terminal model is not among the release's models.
                    // A non-negative index also selects which '_'-separated minimum version
                    // applies in CheckMinVersionsHelperHelper.
                    int modelIndex = BRAVADORComparers.CheckModelHelper(terminalInfo.terminalModel, releaseTxtInfo.deviceModel);
                    // Product passes when either side is empty, so only two known, differing
                    // products fail.
                    bool okForProduct = string.IsNullOrEmpty(terminalInfo.terminalProduct) ||
                                          string.IsNullOrEmpty(releaseTxtInfo.product) ||
                                          BRAVADORComparers.CheckProductHelper(terminalInfo.terminalProduct, releaseTxtInfo.product);
                    // && binds tighter than ||. Sub-products pass when both are set and equal, or
                    // when both are empty. One set and the other empty fails.
                    bool okForSubProduct = !string.IsNullOrEmpty(terminalInfo.terminalSubProduct) &&
                                           !string.IsNullOrEmpty(releaseTxtInfo.subProduct) &&
                                           String.Equals(terminalInfo.terminalSubProduct, releaseTxtInfo.subProduct) ||
                                           string.IsNullOrEmpty(terminalInfo.terminalSubProduct) && string.IsNullOrEmpty(releaseTxtInfo.subProduct);
                    // With checkVersionAndOther false, this check and the remaining type checks
                    // all pass. An unknown installed version also passes. The false argument here
                    // differs from the true passed for minimum-version comparisons.
                    bool okForVersion = !checkVersionAndOther ||
                                          string.IsNullOrEmpty(terminalInfo.terminalSoftVersion) ||
                                          BRAVADORComparers.CompareVersions(terminalInfo.terminalSoftVersion, releaseTxtInfo.version, false, "Soft");
                    // Compares the terminal display type with the release's installType field. An
                    // empty release installType passes whatever the terminal reports.
                    bool okForDisplayType = !checkVersionAndOther ||
                                            (string.IsNullOrEmpty(terminalInfo.displayType) && string.IsNullOrEmpty(releaseTxtInfo.installType)) ||
                                            (!string.IsNullOrEmpty(terminalInfo.displayType) &&
                                             string.IsNullOrEmpty(releaseTxtInfo.installType)) ||
                                            BRAVADORComparers.CheckDisplayType(terminalInfo.displayType, releaseTxtInfo.installType);
                    // Sign type fails only when the terminal reports one that differs from the
                    // release's, including when the release gives none.
                    bool okForSignType = !checkVersionAndOther ||
                                         (string.IsNullOrEmpty(terminalInfo.signType) &&
                                          string.IsNullOrEmpty(releaseTxtInfo.signType)) ||
                                         (string.IsNullOrEmpty(terminalInfo.signType) &&
                                          !string.IsNullOrEmpty(releaseTxtInfo.signType)) ||
                                         string.Equals(terminalInfo.signType, releaseTxtInfo.signType);
                    // Install type fails only when both sides are set and differ.
                    bool okForInstallType = !checkVersionAndOther ||
                                            (string.IsNullOrEmpty(terminalInfo.installType) &&
                                             string.IsNullOrEmpty(releaseTxtInfo.installType)) ||
                                            (!string.IsNullOrEmpty(terminalInfo.installType) &&
                                             string.IsNullOrEmpty(releaseTxtInfo.installType)) ||
                                            (string.IsNullOrEmpty(terminalInfo.installType) &&
                                             !string.IsNullOrEmpty(releaseTxtInfo.installType)) ||
                                            string.Equals(terminalInfo.installType, releaseTxtInfo.installType);
                    // Passes unless a short installation finds a listed excluded component at a
                    // different version on the terminal; see CheckExcludedComponent.
                    bool canInstallWithExcludedComponent = !checkVersionAndOther ||
                                                           CheckExcludedComponent(releaseTxtInfo, terminalInfo);
                    // Every failing check appends its own message, so the caller receives all
                    // reasons at once rather than only the first.
                    if (modelIndex < 0)
                    {
                        reasonFail += " " + Messages.Get("WrongModel_BRAVADOR");
                    }
                    if (!okForProduct)
                    {
                        reasonFail += " " + Messages.Get("WrongProduct_BRAVADOR");
                    }
                    if (!okForSubProduct)
                    {
                        reasonFail += " " + Messages.Get("WrongSubProduct_BRAVADOR");
                    }
                    if (!okForVersion)
                    {
                        reasonFail += " " + Messages.Get("WrongVersion_BRAVADOR");
                    }
                    if (!okForDisplayType)
                    {
                        reasonFail += " " + Messages.Get("WrongDisplayType_BRAVADOR");
                    }
                    if (!okForSignType)
                    {
                        reasonFail += " " + Messages.Get("WrongSignType_BRAVADOR");
                    }
                    if (!okForInstallType)
                    {
                        reasonFail += " " + Messages.Get("WrongInstallType_BRAVADOR");
                    }
                    if (!canInstallWithExcludedComponent)
                    {
                        reasonFail += " " + Messages.Get("WrongExcludedComponents_BRAVADOR");
                    }
                    // Minimum versions are checked only after all field checks pass. The result of
                    // that check, not a plain Success, is what gets returned.
                    if (modelIndex >= 0 &&
                         okForProduct &&
                         okForSubProduct &&
                         okForVersion &&
                         okForDisplayType &&
                         okForSignType &&
                         okForInstallType &&
                         canInstallWithExcludedComponent)
                    {
                        checkSoftOSResult = CheckMinVersionsHelper(releaseTxtInfo, terminalInfo, modelIndex, ref reasonFail);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. The result stays Failed, and reasonFail
                // keeps whatever was appended before the throw.
                LogRoute.Log.Write(ex);
            }
            return checkSoftOSResult;
        }

        /// <summary>
        /// Checks OS, then EOS, then CTLS, stopping at the first result that is not Success. A
        /// component the terminal does not report counts as Success, so a terminal with none of the
        /// three keys passes. The extra min-version message is appended once, and only when the
        /// result it stops on is FailedMinVersion.
        /// </summary>
        internal static CheckSoftOSResult CheckMinVersionsHelper(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo, int modelIndex, ref string reasonFail)
        {
            CheckSoftOSResult needUpdateProduct;
            string terminalVer;
            if (terminalInfo.terminalOSVersions.TryGetValue("OS", out terminalVer))
            {
                needUpdateProduct = CheckMinVersionsHelperHelper(releaseTxtInfo.minVersionOS, terminalVer, "OS", modelIndex, ref reasonFail);
            }
            else
            {
                needUpdateProduct = CheckSoftOSResult.Success;
            }
            if (needUpdateProduct == CheckSoftOSResult.Success)
            {
                if (terminalInfo.terminalOSVersions.TryGetValue("EOS", out terminalVer))
                {
                    needUpdateProduct = CheckMinVersionsHelperHelper(releaseTxtInfo.minVersionEOS, terminalVer, "EOS",
                                                                      modelIndex, ref reasonFail);
                }
                else
                {
                    needUpdateProduct = CheckSoftOSResult.Success;
                }
                if (needUpdateProduct == CheckSoftOSResult.Success)
                {
                    if (terminalInfo.terminalOSVersions.TryGetValue("CTLS", out terminalVer))
                    {
                        needUpdateProduct = CheckMinVersionsHelperHelper(releaseTxtInfo.minVersionCTLS, terminalVer, "CTLS",
                                                                          modelIndex, ref reasonFail);
                    }
                    else
                    {
                        needUpdateProduct = CheckSoftOSResult.Success;
                    }
                }
            }
            if (needUpdateProduct == CheckSoftOSResult.FailedMinVersion)
            {
                reasonFail += " " + Messages.Get("MinVersionCheckFailed2_BRAVADOR");
            }
            return needUpdateProduct;
        }

        /// <summary>
        /// Returns Success without comparing when either version is empty or the minimum is a zero
        /// version. The minimum string holds one version per model position, separated by '_'. For
        /// "2.1_3.0" with modelIndex 1, the terminal must reach "3.0". With modelIndex 2 there is
        /// no entry, so the release is reported as badly formatted and the result is Failed, not
        /// FailedMinVersion.
        /// </summary>
        private static CheckSoftOSResult CheckMinVersionsHelperHelper(string minVersion, string terminalVersion,
                                                                     string productName, int modelIndex, ref string reasonFail)
        {
            CheckSoftOSResult result = CheckSoftOSResult.Success;
            if (!string.IsNullOrEmpty(minVersion) && !string.IsNullOrEmpty(terminalVersion) && !VersionBase.IsZeroVersion(minVersion))
            {
                string[] minVersions = minVersion.Split('_');
                if (modelIndex < minVersions.Length)
                {
                    // Passes true to CompareVersions, as every minimum-version comparison does,
                    // while the release-version comparisons pass false.
                    result = BRAVADORComparers.CompareVersions(terminalVersion, minVersions[modelIndex], true, productName) ?
                        CheckSoftOSResult.Success :
                        CheckSoftOSResult.FailedMinVersion;
                }
                else
                {
                    reasonFail += " " + Messages.Get("WrongVersionFormatInReleaseTxt_BRAVADOR");
                    result = CheckSoftOSResult.Failed;
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Entry point for application software. Order matters: forbidden versions are checked
        /// first and return at once, then the schema minimum, and only then the field checks. This
        /// method has no try/catch, so exceptions raised directly here reach the caller.
        /// </summary>
        internal static CheckSoftOSResult CheckSoftForTerminalHelper(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo,
                                                   Dictionary<string, string> reqOSVersions, bool checkVersionAndOther,
                                                   string forbiddenVersions, out string reasonFail, string terminalName, string schemaVersion)
        {
            CheckSoftOSResult result = CheckSoftOSResult.Failed;
            if (!string.IsNullOrEmpty(forbiddenVersions))
            {
                // forbiddenVersions is a ';'-separated list of entries of the form
                // "version[,model[,flags]]", and empty entries are dropped. For example,
                // "1.2.3,ModelA,2" still lets a ModelA terminal already running 1.2.3 be updated,
                // because flag 2 is set.
                string[] forbiddenSoftVersionsList = forbiddenVersions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var terminalSoftVersion = VersionFactory.CreateVersion("Soft", terminalInfo.terminalSoftVersion);
                foreach (var terminalVersion in forbiddenSoftVersionsList)
                {
                    var terminalVersionStr = terminalVersion.Split(',');
                    string model = terminalVersionStr.Length > 1 ? terminalVersionStr[1] : null;
                    ForbiddenFlags flags;
                    int flagInt;
                    // TryParse leaves flagInt at 0 when the field is missing or malformed, which
                    // gives DoNotAllowAny.
                    int.TryParse(terminalVersionStr.Length > 2 ? terminalVersionStr[2] : null, out flagInt);
                    flags = (ForbiddenFlags)flagInt;
                    var versionFromFile = VersionFactory.CreateVersion("Soft", terminalVersionStr[0]);
                    // First rule: the terminal already runs this entry's version. An entry without
                    // a model blocks every terminal. An entry with a model blocks only matching
                    // models, unless AllowUpdateExistVersionInTerminal is set.
                    if (versionFromFile == terminalSoftVersion)
                    {
                        if (!string.IsNullOrEmpty(model))
                        {
                            if (BRAVADORComparers.CheckModelHelper(terminalInfo.terminalModel, model) >= 0 &&
                                ((flags & ForbiddenFlags.AllowUpdateExistVersionInTerminal) !=
                                 ForbiddenFlags.AllowUpdateExistVersionInTerminal))
                            {
                                reasonFail = string.Format(Messages.Get("ForbiddenVersionInTerminal_BRAVADOR"), terminalInfo.terminalSoftVersion);
                                return result;
                            }
                        }
                        else
                        {
                            reasonFail = string.Format(Messages.Get("ForbiddenVersionInTerminal_BRAVADOR"), terminalInfo.terminalSoftVersion);
                            return result;
                        }
                    }
                    // Second rule, with the same shape: the release itself is this entry's
                    // version, and AllowLoadVersionIntoTerminal is the flag that lifts the block.
                    // Either rule returns Failed with the offending version formatted into
                    // reasonFail.
                    var currentTerminalSoftVersion = VersionFactory.CreateVersion("Soft", releaseTxtInfo.version);
                    if (versionFromFile == currentTerminalSoftVersion)
                    {
                        if (!string.IsNullOrEmpty(model))
                        {
                            if (BRAVADORComparers.CheckModelHelper(terminalInfo.terminalModel, model) >= 0 &&
                                ((flags & ForbiddenFlags.AllowLoadVersionIntoTerminal) !=
                                 ForbiddenFlags.AllowLoadVersionIntoTerminal))
                            {
                                reasonFail = string.Format(Messages.Get("ForbiddenVersion_BRAVADOR"), releaseTxtInfo.version);
                                return result;
                            }
                        }
                        else
                        {
                            reasonFail = string.Format(Messages.Get("ForbiddenVersion_BRAVADOR"), releaseTxtInfo.version);
                            return result;
                        }
                    }
                }
            }
            // When the release gives a minimum schema, schemaVersion must reach it. On failure,
            // reasonFail gets the message unformatted, the log gets it with both versions filled
            // in, and the result stays Failed.
            if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionSchema) &&
                 !BRAVADORComparers.CompareVersions(schemaVersion, releaseTxtInfo.minVersionSchema, true, "Schema"))
            {
                reasonFail = Messages.Get("WrongSoftSchemaVersion_BRAVADOR");
                LogRoute.Log.Write(string.Format(Messages.Get("WrongSoftSchemaVersion_BRAVADOR"), releaseTxtInfo.minVersionSchema, schemaVersion));
            }
            else
            {
                // reasonFail is overwritten here, so only the field and minimum-version reasons
                // reach the caller.
                result = CheckSoftForTerminalHelperHelper(releaseTxtInfo, terminalInfo, checkVersionAndOther,
                                                           out reasonFail);
                if (result == CheckSoftOSResult.Success)
                {
                    LogRoute.Log.Write(string.Format(Messages.Get("CorrectInstallationSoft_BRAVADOR"), releaseTxtInfo.version, terminalName));
                }
                else if (result == CheckSoftOSResult.FailedMinVersion)
                {
                    // On FailedMinVersion, the release's raw minimums, still '_'-joined per model,
                    // are copied into reqOSVersions for the caller. Dictionary.Add throws if the
                    // caller's dictionary already holds one of these keys.
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionOS))
                    {
                        reqOSVersions.Add("OS", releaseTxtInfo.minVersionOS);
                    }
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionEOS))
                    {
                        reqOSVersions.Add("EOS", releaseTxtInfo.minVersionEOS);
                    }
                    if (!string.IsNullOrEmpty(releaseTxtInfo.minVersionCTLS))
                    {
                        reqOSVersions.Add("CTLS", releaseTxtInfo.minVersionCTLS);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks an OS image. Forbidden entries here take the form "version[,model]" and are
        /// compared with the terminal's soft version, both sides built as "OS" versions. Any third
        /// field is ignored, so no flag can lift a block, and a hit returns
        /// FailedForbiddenSoftForUpdateOS.
        /// </summary>
        internal static CheckSoftOSResult CheckOSForTerminalHelper(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo, bool checkVersion,
            string forbiddenSoftVersions, out string reasonFail)
        {
            CheckSoftOSResult checkOSResult = CheckSoftOSResult.Failed;
            reasonFail = "";
            try
            {
                if (!string.IsNullOrEmpty(forbiddenSoftVersions))
                {
                    string[] forbiddenSoftVersionsList = forbiddenSoftVersions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    var terminalSoftVersion = VersionFactory.CreateVersion("OS", terminalInfo.terminalSoftVersion);
                    foreach (var terminalVersion in forbiddenSoftVersionsList)
                    {
                        var terminalVersionStr = terminalVersion.Split(',');
                        var versionFromFile = VersionFactory.CreateVersion("OS", terminalVersionStr[0]);
                        if (versionFromFile == terminalSoftVersion)
                        {
                            if (terminalVersionStr.Length > 1)
                            {
                                if (BRAVADORComparers.CheckModelHelper(terminalInfo.terminalModel, terminalVersionStr[1]) >= 0)
                                {
                                    reasonFail = string.Format(Messages.Get("ForbiddenVersionInTerminalForUpdateOS_BRAVADOR"),
                                                                terminalInfo.terminalSoftVersion);
                                    checkOSResult = CheckSoftOSResult.FailedForbiddenSoftForUpdateOS;
                                    return checkOSResult;
                                }
                            }
                            else
                            {
                                reasonFail = string.Format(Messages.Get("ForbiddenVersionInTerminalForUpdateOS_BRAVADOR"),
                                                            terminalInfo.terminalSoftVersion);
                                checkOSResult = CheckSoftOSResult.FailedForbiddenSoftForUpdateOS;
                                return checkOSResult;
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(releaseTxtInfo.version) && !string.IsNullOrEmpty(releaseTxtInfo.deviceModel))
                {
                    int modelIndex = BRAVADORComparers.CheckModelHelper(terminalInfo.terminalModel, releaseTxtInfo.deviceModel);
                    // The release version has buildDate appended before the comparison. A terminal
                    // without an "OS" entry fails this check without throwing.
                    var okForVersion = terminalInfo.terminalOSVersions.ContainsKey("OS") &&
                        BRAVADORComparers.CompareVersions(terminalInfo.terminalOSVersions["OS"], releaseTxtInfo.version + (releaseTxtInfo.buildDate ?? ""), false, "OS");
                    var okForPN = BRAVADORComparers.ComparePartitionNumbers(terminalInfo.terminalPN, releaseTxtInfo.partitionNumber);
                    if (modelIndex < 0)
                    {
                        reasonFail += " " + Messages.Get("WrongModel_BRAVADOR");
                    }
                    if (!okForVersion)
                    {
                        reasonFail += " " + Messages.Get("WrongVersion_BRAVADOR");
                    }
                    if (!okForPN)
                    {
                        reasonFail += " " + Messages.Get("WrongPN_BRAVADOR");
                    }
                    // With checkVersion false, a version mismatch still adds its message to
                    // reasonFail but does not block the result. Model and partition number must
                    // always pass.
                    if (modelIndex >= 0 &&
                         okForPN &&
                         (!checkVersion || okForVersion))
                    {
                        checkOSResult = CheckMinVersionsHelper(releaseTxtInfo, terminalInfo, modelIndex, ref reasonFail);
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return checkOSResult;
        }

        /// <summary>
        /// Checks a system component named by currentProduct. When modelForCheck is not null, it
        /// replaces the terminal's own model for matching. Unlike CheckOSForTerminalHelper, this
        /// method reads the installed version without first checking that the key is present.
        /// </summary>
        internal static CheckSoftOSResult CheckSystemComponentForTerminalHelper(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo, string modelForCheck, bool checkVersion, string currentProduct,
                                           out string reasonFail)
        {
            CheckSoftOSResult checkOSResult = CheckSoftOSResult.Failed;
            reasonFail = "";
            try
            {
                if (!string.IsNullOrEmpty(releaseTxtInfo.version) && !string.IsNullOrEmpty(releaseTxtInfo.deviceModel))
                {
                    string model = modelForCheck ?? terminalInfo.terminalModel;
                    int modelIndex = BRAVADORComparers.CheckModelHelper(model, releaseTxtInfo.deviceModel);
                    // Passes an extra true argument to CompareVersions that the other version
                    // comparisons in this file omit.
                    var okForVersion = BRAVADORComparers.CompareVersions(terminalInfo.terminalOSVersions[currentProduct],
                        releaseTxtInfo.version + (releaseTxtInfo.buildDate ?? ""), false, currentProduct, true);
                    var okForPN = BRAVADORComparers.ComparePartitionNumbers(terminalInfo.terminalPN, releaseTxtInfo.partitionNumber);
                    var okForControllerBT = BRAVADORComparers.CompareControllerBT(terminalInfo.controllerBT,
                                                                               releaseTxtInfo.controllerBT);
                    if (modelIndex < 0)
                    {
                        reasonFail += " " + Messages.Get("WrongModel_BRAVADOR");
                    }
                    if (!okForVersion)
                    {
                        reasonFail += " " + Messages.Get("WrongVersion_BRAVADOR");
                    }
                    if (!okForPN)
                    {
                        reasonFail += " " + Messages.Get("WrongPN_BRAVADOR");
                    }
                    if (!okForControllerBT)
                    {
                        reasonFail += " " + Messages.Get("WrongControllerBT_BRAVADOR");
                    }
                    // The Bluetooth controller joins model and partition number as checks that
                    // always gate the result. The version check gates it only when checkVersion is
                    // true.
                    if (modelIndex >= 0 &&
                         okForPN &&
                         okForControllerBT &&
                         (!checkVersion || okForVersion))
                    {
                        checkOSResult = CheckMinVersionsHelper(releaseTxtInfo, terminalInfo, modelIndex, ref reasonFail);
                    }
                }
            }
            catch (Exception ex)
            {
                LogRoute.Log.Write(ex);
            }
            return checkOSResult;
        }

        /// <summary>
        /// Returns true when the release names no excluded component or is not a short
        /// installation. Otherwise the '_'-separated names and versions are paired by position:
        /// names "A_B" with versions "1_2" pair A with 1 and B with 2. A name the terminal reports
        /// with a different value fails the check, and a name it does not report is ignored.
        /// </summary>
        private static bool CheckExcludedComponent(ReleaseTxtInfo releaseTxtInfo, TerminalInfo terminalInfo)
        {
            if (string.IsNullOrEmpty(releaseTxtInfo.excludingComponent))
            {
                return true;
            }
            var versionNames = releaseTxtInfo.excludingComponentVersionName.Split(new[] { "_" },
                                                                                   StringSplitOptions.
                                                                                       RemoveEmptyEntries);
            var versions = releaseTxtInfo.excludingComponentVersion.Split(new[] { "_" },
                                                                           StringSplitOptions.RemoveEmptyEntries);

            if (releaseTxtInfo.IsShortInstallation())
            {
                for (int i = 0; i < versionNames.Length; i++)
                {
                    string versionName = versionNames[i];
                    string terminalVersion;
                    if (terminalInfo.terminalUnsorteredInfo.TryGetValue(versionName, out terminalVersion))
                    {
                        if (terminalVersion != versions[i])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
