using System.Security.Cryptography;
using System.IO.Ports;
using Lanlara.SmartCard;

namespace Lanlara.SmartCard.ICC
{
}
