// The Exchange Web Services client that LegacyApi/ExchangeCalendarService calls: FindItem alone, with the
// element and attribute names of EWS's messages and types schemas, sent as SOAP 1.1 by the WCF client.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// The two XML namespaces of EWS. The messages namespace holds the request and response
    /// elements, and the types namespace holds the data types inside them.
    /// </summary>
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// With XmlSerializerFormat, WCF serializes through XmlSerializer, so the XmlType, XmlElement,
    /// XmlAttribute and XmlArrayItem attributes below decide the wire shape.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages)]
    [XmlSerializerFormat]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// Action is sent as the SOAPAction of the call. ReplyAction "*" accepts a reply whatever
        /// action it carries.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// The caller supplies the binding and the endpoint address. ClientBase creates the channel
    /// that FindItem goes through.
    /// </summary>
    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        : ClientBase<ExchangeServicePortType>(binding, remoteAddress)
    {
        /// <summary>
        /// Each call is one blocking request and reply over the channel.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped, so the FindItem element is written as the direct child of the SOAP body, with no
    /// element named after the operation around it.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        /// <summary>
        /// This header is written in the types namespace. Its enum's only member, Seconds, is also
        /// the field's default.
        /// </summary>
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>The impersonation, security context, culture, server version and time zone headers
        /// are not sent by this client.</summary>
        public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
            object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    /// <summary>
    /// Unwrapped like the request, so the body's single child element is read straight into
    /// FindItemResponse1.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// C# forbids a member named like its enclosing type, hence the suffix on the field; Name
        /// restores the element name FindItemResponse.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        /// <summary>
        /// The field is typed as the abstract base, but CalendarViewType is the only type given an
        /// element name here, so a calendar view is the only paging shape this client can send.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType))]
        public BasePagingType Item;

        /// <summary>
        /// Written as a ParentFolderIds wrapper around one DistinguishedFolderId element per entry.
        /// Those elements go in the types namespace, while their wrapper stays in the messages
        /// namespace.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds;

        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    /// <summary>
    /// XmlSerializer writes enum members by name, so each member's spelling is the schema's token
    /// as sent.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        AllProperties,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BasePagingType
    {
        /// <summary>
        /// Following XmlSerializer's Specified convention, this attribute is written only when
        /// MaxEntriesReturnedSpecified is true. XmlIgnore keeps the flag itself off the wire.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned;

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// Written as xs:dateTime. Whether an offset or Z is written depends on the DateTime's
        /// Kind.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Lower case because this is the token that goes on the wire.
        /// </summary>
        calendar,
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are mapped, each to FindItemResponseMessageType.
        /// XmlSerializer skips elements it has no mapping for.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;

        /// <summary>
        /// ResponseClass tells Success, Warning and Error apart. MessageText and ResponseCode come
        /// as child elements beside it.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error,
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Typed as object. Only an Items element maps here, to ArrayOfRealItemsType, so a reader
        /// has to cast the value to that type.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Each CalendarItem element becomes a CalendarItemType held in the ItemType array.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;

        /// <summary>
        /// Read from a Categories wrapper with one String child per category.
        /// </summary>
        [XmlArrayItem("String")]
        public string[] Categories;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
