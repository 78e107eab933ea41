/*
 * A serializable record of a plug-in name, one of its event names and that event's parameters,
 * printed as "plugin:event".
 */
using System;

namespace Lanlara.PublishLoadingService.Automation
{
    [Serializable]
    public class PluginEventParameters
    {
        public string PluginName;
        public string EventName;
        public object Parameters;
        public override string ToString()
        {
            // Parameters stays out of the text, and a null name prints as empty, e.g. "Publish:".
            return string.Format("{0}:{1}", PluginName, EventName);
        }
    }
}
