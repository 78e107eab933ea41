using Lanlara.PublishLoadingCommandProcessor;
using Lanlara.Xml;

namespace Lanlara.PublishLoadingService.Automation
{
}
