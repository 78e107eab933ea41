using System;
using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;

namespace Lanlara.PublishLoadingService.Automation
{
    public delegate void StartedHandler();
    /// <summary>
    /// Unlike the other handlers this one returns a string, so a subscriber can hand a value back
    /// to the caller while a terminal connects.
    /// </summary>
    public delegate string TerminalConnectingExHandler(TerminalConnectingExHandlerArgs args);
    public delegate void TerminalConnectingHandler(TerminalConnectingHandlerArgs args);
    public delegate void TerminalPublishedHandler(NodePublishedInternalHandlerArgs args);
    public delegate void TerminalProcessedHandler(TerminalProcessedHandlerArgs args);
    /// <summary>
    /// Opened and closed callbacks take the same DatabaseInfo type, so one handler can match a
    /// session's open and close.
    /// </summary>
    public delegate void DatabaseOpenedHandler(CommandProcessor.DatabaseInfo args);
    public delegate void DatabaseClosedHandler(CommandProcessor.DatabaseInfo args);

    public interface IDownloadServerPlugin
    {
        /// <summary>
        /// Write-only: the host assigns its application object, and the plugin cannot read it back
        /// through this interface.
        /// </summary>
        DownloadServerApplication Application { set; } 

        #region Предопределенные свойства

        /// <summary>
        /// Имя плагина.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Версия плагина.
        /// </summary>
        string Version { get; }

        #endregion

        #region Предопределенные методы

        /// <summary>
        /// Метод вызывается для приема сообщений плагином
        /// </summary>
        /// <param name="messageName">Сообщение</param>
        /// <param name="parameter">Параметр</param>
        /// <returns>Обработанный параметр</returns>
        object SendMessage(string messageName, object parameter);

        /// <summary>
        /// Возвращает описание конфигурационной схемы плагина.
        /// </summary>
        /// <returns>Описание конфигурационной схемы плагина.</returns>
        string GetConfigSchema();

        /// <summary>
        /// Возвращает локализацию конфигурационной схемы плагина.
        /// </summary>
        /// <returns>Локализация конфигурационной схемы плагина.</returns>
        string GetConfigSchemaLocalization();

        /// <summary>
        /// Вызывается перед выгрузкой плагина
        /// </summary>
        void Unload();

        #endregion
    }

    public delegate void SendEventFromPluginHandler(PluginEventParameters parameters);
}
