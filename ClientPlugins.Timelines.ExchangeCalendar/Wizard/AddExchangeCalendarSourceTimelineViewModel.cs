/*
 * Drives a single wizard page that adds or edits an Exchange calendar source timeline through
 * Office 365 sign-in. When an existing timeline is loaded, its stored credentials are restored and
 * a connection test runs. The test refreshes the token, loads the calendar list and re-checks the
 * calendars saved before. Moving on validates the interval, copies credentials and selected
 * calendars into the timeline, and adds or updates it in State. The cancellation source is shared
 * between the running test and OnCancel, which can abort it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly Office365Authentication authentication;
		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService _calendarService;

		/// <summary>
		/// Set only when an edited timeline is loaded and never cleared here, so the token refresh
		/// receives false only on that path.
		/// </summary>
		private bool firstTimeRefreshToken;
		private DelegateCommand testConnectionCommand;

		/// <summary>
		/// Seconds held as text for binding, for example "3600" for one hour.
		/// </summary>
		private string updateInterval;
		private string title;
		private bool connectionStatusVisible;
		private bool isAuthSuccess;
		private Exception error;
		private bool noCalendarsSelectedMessageVisible;
		private string connectionErrorHelpTopic;
		private bool calendarListVisible;
		private Office365CalendarViewModelItem[] calendarList;
		/// <summary>
		/// Non-null only while a connection test is running; whichever of the test's finally block
		/// or OnCancel takes it first through Interlocked.Exchange disposes it.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public DelegateCommand TestConnectionCommand
		{
			get => testConnectionCommand;
		    set => testConnectionCommand = value;
		}

		public string UpdateInterval
		{
			get => updateInterval;
		    set
			{
				if (updateInterval == value)
					return;

				updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string Title
		{
			get => title;
		    set
			{
				if (title == value)
					return;

				title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public bool ConnectionStatusVisible
		{
			get => connectionStatusVisible;
		    set
			{
				if (connectionStatusVisible == value)
					return;

				connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public bool IsAuthSuccess
		{
			get => isAuthSuccess;
		    set
			{
				if (isAuthSuccess == value)
					return;

				isAuthSuccess = value;
				OnPropertyChanged(nameof(IsAuthSuccess));
			}
		}

		public Exception Error
		{
			get => error;
		    set
			{
				if (error == value)
					return;

				error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		public bool NoCalendarsSelectedMessageVisible
		{
			get => noCalendarsSelectedMessageVisible;
		    set
			{
				if (noCalendarsSelectedMessageVisible == value)
					return;

				noCalendarsSelectedMessageVisible = value;
				OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
			}
		}

		public string ConnectionErrorHelpTopic 
		{ 
			get => connectionErrorHelpTopic;
		    set 
			{
				if (connectionErrorHelpTopic == value)
					return;
	
				connectionErrorHelpTopic = value;
				OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
			}
		}

		public bool CalendarListVisible
		{
			get => calendarListVisible;
		    set
			{
				if (calendarListVisible == value)
					return;

				calendarListVisible = value;
				OnPropertyChanged(nameof(CalendarListVisible));
			}
		}

		public Office365CalendarViewModelItem[] CalendarList
		{
			get => calendarList;
		    set
			{
				if (calendarList == value)
					return;

				calendarList = value;
				OnPropertyChanged(nameof(CalendarList));
			}
		}

		public AddExchangeCalendarSourceTimelineViewModel(
			ITimelineFactory timelineFactory,
			Office365Credentials credentials,
			Office365Authentication authentication,
			Office365CalendarService office365CalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.credentials = credentials;
			this.authentication = authentication;
			this._calendarService = office365CalendarService;
			Name = Translation.Current["Wizards.Exchange.PageGeneral.Header"];
			Title = Translation.Current["Wizards.Exchange.PageGeneral.Header"];
			// Default of 60 seconds, the same fallback used when validation finds the text empty
			// or not an integer.
			UpdateInterval = "60";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;
			IsAuthSuccess = false;
			TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			if (State.EditedTimeline != null)
			{
				// The cast assumes that any edited timeline on this page is an Exchange calendar
				// timeline; another type throws InvalidCastException.
				var timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[ViewConstants.NewSourceTimelineDefaultDisplayName] : State.EditedTimeline.DisplayName;
				if (timeline.AccessToken != null)
				{
					credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
				}

				firstTimeRefreshToken = true;
				// TestConnection is async void, so it returns at its first await and the button is
				// disabled right after; a failed test re-enables it from the catch block.
				TestConnection();
				TestConnectionCommand.CanExecute = false;

				// TotalSeconds is a double, so 90.5 seconds becomes "90.5"; that text fails
				// int.TryParse later and is reset to "60".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
			}
		}

		private async void TestConnection()
		{
			Error = null;
			ConnectionStatusVisible = false;
			NoCalendarsSelectedMessageVisible = false;

			try
			{
				try
				{
					IsRefreshing = true;
					ShowCancelButton = true;
					cancellationTokenSource = new CancellationTokenSource();
					// ConfigureAwait(false) means the rest of this method, including property
					// setters, may run on a thread-pool thread rather than the UI thread.
					await authentication.RefreshTokenSilentlyAsync(!firstTimeRefreshToken, cancellationTokenSource.Token)
					                    .ConfigureAwait(false);

					await PopulateCalendarList().ConfigureAwait(false);
					IsAuthSuccess = true;
				}
				catch (Exception ex)
				{
					Error = ex;
					IsAuthSuccess = false;
					ConnectionStatusVisible = true;
					CalendarListVisible = false;
					// The command is re-enabled through the dispatcher because after
					// ConfigureAwait(false) this catch may not run on the UI thread.
					Application.Current.Dispatcher.Invoke<bool>(EnableTestButton);
					ApplicationLog.WriteError(ex);
				}
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				Interlocked.Exchange(ref cancellationTokenSource, null)?.Dispose();
			}
		}
		
		private async Task PopulateCalendarList()
		{
			// The list is replaced wholesale on each test, so any check marks from an earlier test
			// are lost before saved selections are reapplied.
			CalendarList = await _calendarService.GetCalendarViewModelItems();

			var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
			if(timeline != null && timeline.SelectedCalendars != null)
			{
				// Each calendar whose Id is in the saved selection is checked; unchecked items are
				// left as the service returned them.
				EnumerableHelper.Each(CalendarList, d =>
				                                    {
					                                    if (timeline.SelectedCalendars.Contains(d.Id))
						                                    d.IsChecked = true;
				                                    });
			}
			CalendarListVisible = true;
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Runs on a pool thread that blocks on the UI dispatcher, so validation, which may
			// show a message box over the main window, runs on the UI thread while the caller
			// still gets a task.
			return Task.Run(MoveToNextPageOnDispatcher); 
		}

		private bool MoveToNextPageOnDispatcher()
		{
			return Application.Current.Dispatcher.Invoke<bool>(ValidateAndMoveToNextPage);
		}

		private bool ValidateAndMoveToNextPage()
		{
			// Text such as "abc" or "1.5" is reset before MoveToNextPage, so its int.Parse does
			// not throw on it.
			if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
			{
				UpdateInterval = "60";
			}

			if (MoveToNextPage())
				return true;

			// A missing calendar selection already has its own message, so connection status is
			// shown only for other failures.
			ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
			return false;
		}

		private int GetColor()
		{
			// An edited timeline keeps its colour; a new one gets the fixed RGB value 255, 0, 252.
			return State.EditedTimeline != null
				       ? ((ExchangeCalendarTimeline)State.EditedTimeline).Color
				       : ColorHelper.RgbValuesToColor(255, 0, 252);
		}
		
		bool MoveToNextPage()
		{
			try
			{
				var timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
				if (timeline == null)
				{
					// A new timeline exists only in memory until State.AddTimeline is called
					// below; returning false before that discards it.
					timeline = (ExchangeCalendarTimeline) timelineFactory.Create(ExchangeCalendarPlugin.UniqueName,
					                                                             ExchangeCalendarPlugin.UniqueName);
					timeline.SourceTypeName = ExchangeCalendarPlugin.UniqueName;
				}
				timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Wizards.Exchange.LabelDefault"] : Title;
				timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : int.Parse(UpdateInterval));
				timeline.AccessToken = credentials.AccessToken;
				timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
				// Removing the entry with a discarded out value succeeds whether or not the key
				// was present.
				timeline.Properties.TryRemove("EwsAuthHeader", out _);

				if (credentials.SerializedTokenCache != null)
				{
					// Each cache element is converted to int before storing; with no cache, the
					// timeline keeps its previous value.
					timeline.SerializedTokenCache =
						credentials.SerializedTokenCache.Select(d => (int) d).ToArray();
				}

				timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
				timeline.Color = GetColor();
				timeline.Properties.TryRemove("SourceData", out _);
				timeline.SourceAddress = "";
				// If no connection test ever filled CalendarList, it is null here and Where
				// throws, which the catch below turns into Error.
				var updatedCalendars = CalendarList.Where(d => d.IsChecked).ToArray();
				if (updatedCalendars.Any() == false)
				{
					ViewHelper.ShowMessage(Application.Current.MainWindow,
					                       Translation.Current["Wizards.Exchange.PageAccountSelection.Tooltip.HeadLine"],
										   Translation.Current["Wizards.Exchange.PageAccountSelection.Tooltip.Text"],
					                       MessageButtons.Ok);
					NoCalendarsSelectedMessageVisible = true;
					return false;
				}

				NoCalendarsSelectedMessageVisible = false;
				timeline.SelectedCalendars = updatedCalendars.Select(d => d.Id).ToArray();
				// The choice between add and update follows whether the page opened with an
				// existing timeline, not whether one was created above.
				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}

				return true;
			}
			catch (Exception ex)
			{
				// Any failure while filling the timeline is reported through Error and marks
				// authentication as failed, so the page stays open.
				IsAuthSuccess = false;
				Error = ex;
			}

			return false;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// The page is the wizard's only page, so there is no next page to return.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Cancel only acts while a connection test holds a source: it aborts the token refresh
			// and closes the wizard, otherwise nothing happens here.
			var source = Interlocked.Exchange(ref cancellationTokenSource, null);
			if (source != null)
			{
				source.Cancel();
				source.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}
		
		private bool EnableTestButton()
		{
			// Returns the assigned value, always true, so the method fits Dispatcher.Invoke<bool>.
			return TestConnectionCommand.CanExecute = true;
		}
	}
}
