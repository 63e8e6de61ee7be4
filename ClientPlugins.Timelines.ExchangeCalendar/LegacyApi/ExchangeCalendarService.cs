/*
 * Fetches calendar entries in a date range from an Exchange Web Services endpoint over SOAP. The
 * public method builds a transport-secured binding with basic credentials and a view capped at 100
 * entries, then hands both to the private helper, which sends one FindItem request against the
 * calendar folder. A failed response becomes an exception, and an empty result becomes an empty
 * array.
 */
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	public class ExchangeCalendarService
	{
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			// The endpoint comes from the EWS_URL environment variable when it is set, otherwise
			// from the fixed default.
			var uri = new Uri(Environment.GetEnvironmentVariable("EWS_URL") ?? "https://exchange2010-f.example/ews/exchange.asmx");
			var binding = new BasicHttpBinding
			{
				Security = { Mode = BasicHttpSecurityMode.Transport, Transport = { ClientCredentialType = HttpClientCredentialType.Basic } }
			};
			var client = new ExchangeServicePortTypeClient(binding, new EndpointAddress(uri));
			client.ClientCredentials.UserName.UserName = username;
			client.ClientCredentials.UserName.Password = password;

			var calendarView = new CalendarViewType
			{
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = 100,
				MaxEntriesReturnedSpecified = true,
			};
			try
			{
				return GetCalendarItemsEnumerable(client, calendarView);
			}
			finally
			{
				// The helper is not an iterator, so the request completes before Abort shuts the
				// channel.
				client.Abort();
			}
		}

		private static IEnumerable<CalendarItemType> GetCalendarItemsEnumerable(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
		{
			var findItemRequestBody = new FindItemType();
#pragma warning disable CA1861
			findItemRequestBody.ParentFolderIds = new[] { new DistinguishedFolderIdType() };
#pragma warning restore CA1861
			((DistinguishedFolderIdType)findItemRequestBody.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

			findItemRequestBody.Traversal = ItemQueryTraversalType.Shallow;
			var itemShape = new ItemResponseShapeType
			{
				BaseShape = DefaultShapeNamesType.AllProperties, // IdOnly or AllProperties
			};
			findItemRequestBody.ItemShape = itemShape;
			findItemRequestBody.Item = calendarView;

			var findItemResponse = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequestBody));
			// Only the first response message is checked; a non-success result becomes an
			// exception carrying its code and text.
			if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
			{
				throw new Exception($"{findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}: {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
			}

			var responseMessage = (FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0];
			var items = (ArrayOfRealItemsType)responseMessage.RootFolder.Item;
			// Null Items means the range held no entries.
			if (items.Items == null)
			{
				return new CalendarItemType[0];
			}

			return items.Items.Cast<CalendarItemType>();
		}
	}
}
