using System;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Имена полей, которые могут быть использованы в группах дополнительных настроек XML-документа или в полях подстановки.
    /// </summary>
    public class NodeNames
    {
        /// <summary>
        /// Имя узла лог-файла приложения
        /// </summary>
        internal const string pathToLog = @"UNIPOS.Common\LogPreset\Log";
        /// <summary>
        /// Путь к каталогу с лог-файлами
        /// </summary>
        internal const string pathToLogFiles = @"log/files";
        /// <summary>
        /// Путь к узлу отметки о наличии эталонного SN
        /// </summary>
        internal const string pathToLicensedFlag = @"licensed";
        /// <summary>
        /// Путь к узлу эталонного SN
        /// </summary>
        internal const string pathToSerialNumber = @"SerialNo"; 
        /// <summary>
        /// Путь к узлу IN
        /// </summary>
        internal const string pathToIN = @"InventoryNo";
        /// <summary>
        /// Путь к узлу разрешения на загрузку во все (незалицензированные) устройства
        /// </summary>
        internal const string pathToWKeys = @"./PossessorLinks/PossessorLink/TerminalProfileLinks/TerminalProfileLink/RegisteredTerminals/RegisteredTerminal/SecurityKeys/WKey/Enabled";
        /// <summary>
        /// Путь к узлу опции проверки соответствия SN устройства и эталонного SN
        /// </summary>
        internal const string pathToSerialNoCheck = @"SerialNoCheck"; 
        /// <summary>
        /// Путь к узлу установки ПО
        /// </summary>
        internal const string pathToInstallation = @"UNIPOS.Common\InstallationPreset\Installation";
        /// <summary>
        /// Путь к узлу имени файла установки ПО
        /// </summary>
        internal const string pathToInstallationFileName = @"UNIPOS.Common\InstallationPreset\Installation\FileName"; 
        /// <summary>
        /// Путь к узлу серийного номера терминала(полный)
        /// </summary>
        internal const string pathToSerialNumberFull = @"UNIPOS.Common\TerminalPreset\Terminal\SerialNo";
        /// <summary>
        /// Путь к разделу ПО ОС в профилях установки
        /// </summary>
        internal const string pathToInstallationOS = @"UNIPOS.Common\InstallationOSPreset\Installation";
        /// <summary>
        /// Имя узла установки
        /// </summary>
        internal const string InstallationNodeName = "Installation";
        /// <summary>
        /// Пароль для архивов ОС
        /// </summary>
        internal const string passwordForOSesZIP = "<zip-password>";
        /// <summary>
        /// Имя узла версии
        /// </summary>
        internal const string versionOSNodeName = "Version";
        /// <summary>
        /// Имя узла минимальной версии ОС
        /// </summary>
        internal const string minVersionOSNodeName = "MinVersionOS";
        /// <summary>
        /// Имя узла минимальной версии EOS
        /// </summary>
        internal const string minVersionEOSNodeName = "MinVersionEOS";
        /// <summary>
        /// Имя узла минимальной версии CTLS
        /// </summary>
        internal const string minVersionCTLSNodeName = "MinVersionCTLS";
        /// <summary>
        /// Имя узла моделей устройств
        /// </summary>
        internal const string deviceModelsNodeName = "DeviceModels";
        /// <summary>
        /// Имя узла продукта
        /// </summary>
        internal const string productNodeName = "Product";
        /// <summary>
        /// Имя узла имени установки
        /// </summary>
        internal const string installNameNodeName = "InstallName";
        /// <summary>
        /// Имя узла имени файла
        /// </summary>
        internal const string fileNameNodeName = "FileName";
        /// <summary>
        /// Имя узла порядка загрузки
        /// </summary>
        internal const string loadOrderNodeName = "LoadOrder";
        /// <summary>
        /// Имя узла подпродукта
        /// </summary>
        internal const string subProductNodeName = "SubProduct";
        /// <summary>
        /// Имя узла минимальной версии схемы
        /// </summary>
        internal const string minVersionSchemaNodeName = "MinVersionSchema";
        /// <summary>
        /// Имя узла даты сборки
        /// </summary>
        internal const string dateStampNodeName = "DateStamp";
        /// <summary>
        /// Имя узла номера партии
        /// </summary>
        internal const string partitionNumberNodeName = "PartitionNumber";
        /// <summary>
        /// Имя узла даты сборки дистрибутива
        /// </summary>
        internal const string buildDateNodeName = "BuildDate";
        /// <summary>
        /// Имя узла типа установки
        /// </summary>
        internal const string installTypeNodeName = "InstallType";
        /// <summary>
        /// Имя узла типа подписи
        /// </summary>
        internal const string signTypeNodeName = "SignType";
        /// <summary>
        /// Имя узла ControllerBT
        /// </summary>
        internal const string controllerBTNodeName = "ControllerBT";
        /// <summary>
        /// Имя узла исключения из версии
        /// </summary>
        internal const string excludingComponentNodeName = "ExcludingComponent";
        /// <summary>
        /// Имя узла версии исключения из версии
        /// </summary>
        internal const string excludingComponentVersionNodeName = "ExcludingComponentVersion";
        /// <summary>
        /// Имя узла имени графы таблицы версий исключения из версии
        /// </summary>
        internal const string excludingComponentVersionNameNodeName = "ExcludingComponentVersionName";
        /// <summary>
        /// Указание типа установки в новой схеме Cut&amp;Paste
        /// </summary>
        internal const string excludingComponentFlagName = "ExcludingComponentFlag";
        /// <summary>
        /// Полное имя кастомного плагина схемы, распознающего BRAVADORAdmin
        /// </summary>
        internal const string customSchemeEditorName = "CustomSchemePlugin.dll#Lanlara.CustomSchemePlugin.CustomSchemePluginDialog";
    }
}
