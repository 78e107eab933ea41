/*
 * Pinpad version that, after the base constructor has parsed the text, replaces Version with the
 * normalized dotted form when the text contains a dot and that form parses.
 */
using System;
using System.Linq;

namespace Lanlara.BelveLix.Versions
{
    public class CTLSVersion : PinpadVersion
    {
        public CTLSVersion(string version)
            : base(version)
        {
            //"9.S.H-12/10/2013"
            // вычленяем максимальную версию вида x.x[....]
            if (version.Contains("."))
            {
                var validVersion = NormalizeVersion(version);
                if (Version.TryParse(validVersion, out var v))
                    Version = v;
            }
        }
    }
}
