/*
 * Groups the LinkInfo entries that belong to one anchor and a dictionary name. Links starts empty,
 * and callers fill it after construction.
 */
using System;
using System.Collections.Generic;
using Lanlara.Xml;

namespace Lanlara.DB
{
    [Serializable]
    public class LinksInfo
    {
        #region Properties

        public CAnchor Id { get; private set; }

        public string Dictionary { get; private set; }

        public List<LinkInfo> Links { get; private set; }

        #endregion

        #region Constructor

        public LinksInfo(CAnchor id, string dictionary)
        {
            Id = id;
            Dictionary = dictionary;
            Links = new List<LinkInfo>();
        }

        #endregion
    }
}
