/*
 * Lists the result codes for verifying or publishing a node, each tagged with a localized
 * description key and bound to EnumTypeConverter as its TypeConverter.
 */
using System.ComponentModel;
using Lanlara.Xml;

namespace Lanlara.PublishLoadingCommandProcessor
{
    [TypeConverter(typeof(EnumTypeConverter))]
    public enum NodeVerifyPublishErrorCode
    {
        /// <summary>
        /// Zero is the default for any unassigned field of this enum, so a code that was never set
        /// reads as Unknown.
        /// </summary>
        [DescriptionAttributeLocalized("NodeVerifyPublishErrorCodeUnknown_DS")]
        Unknown = 0,

        [DescriptionAttributeLocalized("NodeVerifyPublishErrorCodeSuccess_DS")]
        Success = 1,

        [DescriptionAttributeLocalized("NodeVerifyPublishErrorCodeNodeNotFound_DS")]
        NodeNotFound = 2,

        [DescriptionAttributeLocalized("NodeVerifyPublishErrorCodeVerified_DS")]
        Verified = 3,

        [DescriptionAttributeLocalized("NodeVerifyPublishErrorCodePublished_DS")]
        Published = 4,
}
}
