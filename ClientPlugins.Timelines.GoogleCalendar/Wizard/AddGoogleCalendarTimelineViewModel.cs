/*
 * A wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * AuthorizeCommand runs ConnectToGoogle, which gets a credential under this page's timelineKey and
 * then loads the calendar list with that same key. For an existing timeline, OnViewLoaded loads
 * the list with the timeline's own key, pre-checks the saved calendars and disables authorization.
 * When the wizard moves on, CanMoveToNextPage runs SaveTimeline on the UI dispatcher; it creates
 * or updates the timeline in the wizard state with the checked calendar ids.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
	    /// <summary>
	    /// Non-null only while ConnectToGoogle is authenticating, which is how OnCancel tells
	    /// whether there is anything to cancel.
	    /// </summary>
	    private CancellationTokenSource cancellationTokenSource;
	    private bool calendarListVisible;
	    private bool connectionStatusVisible;
	    private DelegateCommand authorizeCommand;
        private string title;
	    private GoogleCalendarListItem[] calendarList;
	    private Google.Apis.Auth.OAuth2.UserCredential credential;
        private Exception error;
        private string connectionErrorHelpTopic;
        /// <summary>
        /// Generated once per page instance. It is passed to GetCredentialsAsync and
        /// GetCalendarList and saved as a new timeline's TimelineKey, so the authorization and the
        /// saved timeline share one key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();

        public DelegateCommand AuthorizeCommand
        {
	        get => authorizeCommand;
	        private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
                // ConnectionSuccessful does not read this flag, but it is re-announced so bound
                // views pick up its current value when the status area appears.
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }
        
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                // Notifies ConnectionSuccessful, which depends on Error, and shows the exception
                // to the user through the window host.
                OnPropertyChanged(nameof(ConnectionSuccessful));
                ViewHelper.ShowError(WindowHost, error);
            }
        }
        
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }
        
        public string ConnectionErrorHelpTopic
        {
	        get => connectionErrorHelpTopic;
	        set
	        {
		        if (connectionErrorHelpTopic == value) return;
		        connectionErrorHelpTopic = value;
		        OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
	        }
        }

        /// <summary>
        /// True when editing an existing timeline or when a credential was obtained, and no error
        /// is set. For example, if authorization succeeds but loading calendars then throws, Error
        /// is set and this becomes false.
        /// </summary>
        public bool ConnectionSuccessful => (base.State.EditedTimeline != null || credential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            base.Name = Translation.Current[Constants.DisplayName];
            Title = Translation.Current[Constants.DisplayName];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(ConnectToGoogle);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A null edited timeline means the wizard is creating a new one.
            bool isNewTimeline = base.State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                this.Title = (string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName) ? Translation.Current[Constants.TimelineNameDefault] : base.State.EditedTimeline.DisplayName);
                try
                {
                    // Load failures are routed to Error, because this is async void and an
                    // escaping exception could not be caught by the caller.
                    await this.ShowGoogleCalendarEntriesIfAvailable();
                }
                catch (Exception error)
                {
                    this.Error = error;
                }
            }
            // Only a new timeline can be authorized here; an existing one keeps using its stored
            // key.
            this.AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void ConnectToGoogle()
        {
            // Clears the backing field directly, so no notification or error dialog fires.
            // ConnectionSuccessful is re-read later, when ConnectionStatusVisible is raised at the
            // end.
            this.error = null;
            this.ConnectionStatusVisible = false;
            try
            {
                this.IsRefreshing = true;
                this.ShowCancelButton = true;

                // Each attempt gets a fresh source so that OnCancel can abort this one.
                this.cancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = this.cancellationTokenSource.Token;

                // If this throws, credential keeps its previous value. On cancellation nothing
                // clears it.
                await this.Authenticate(token);
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception error)
            {
                // Clearing the credential makes SaveTimeline refuse to create a new timeline.
                this.credential = null;
                this.Error = error;
            }
            finally
            {
                this.ShowCancelButton = false;
                this.IsRefreshing = false;
                // Cleared so that a later cancel does not act on a finished attempt.
                this.cancellationTokenSource = null;
            }
            try
            {
                // Calendars are only listed once a credential exists for this key.
                if (this.credential != null)
                {
                    await this.ShowGoogleCalendarEntriesIfAvailable();
                }
            }
            catch (Exception error)
            {
                this.Error = error;
            }
            base.OnPropertyChanged(Constants.TimelineNameDefault);
            // The status is shown only after both authorization and calendar loading have run.
            this.ConnectionStatusVisible = true;
        }

        private async Task<bool> Authenticate(CancellationToken cancellationToken)
        {
            this.credential = await this.googleCalendarService.GetCredentialsAsync(this.timelineKey, cancellationToken);
            return this.credential != null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // SaveTimeline reads and sets bound properties and may show an error dialog, so it is
            // marshalled to the UI thread with Dispatcher.Invoke.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(SaveTimeline));
        }

        private bool SaveTimeline()
        {
            // Hides the status while saving. It is shown again only when no calendar is selected.
            this.ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (base.State.EditedTimeline == null)
            {
                // Without a credential a new timeline cannot be saved. Returning false keeps the
                // wizard on this page.
                if (credential == null)
                {
                    return false;
                }
                timeline = timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarService.ProtocolName) as GoogleCalendarTimeline;
                timeline.SourceAddress = "";
                // The same key that Authenticate and GetCalendarList used.
                timeline.TimelineKey = timelineKey;
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)base.State.EditedTimeline;
            }
            // An empty or null title falls back to the translated default name.
            timeline.DisplayName = (!string.IsNullOrEmpty(Title)) ? Title : Translation.Current[Constants.TimelineNameDefault];
            timeline.UpdateInterval = TimeSpan.FromMinutes(1);
            // A list that was never loaded counts as empty. For example, with three calendars of
            // which two are checked, those two ids are stored.
            var selectedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(i => i.IsChecked).ToArray();
            if (!selectedCalendars.Any())
            {
                // Setting Error shows the message and turns ConnectionSuccessful false, and the
                // page stays open.
                this.Error = new ArgumentException(Constants.ChooseCalendar);
                this.ConnectionStatusVisible = true;
                return false;
            }
            else
            {
                timeline.CalendarsToShow = selectedCalendars.Select(i => i.Id).ToArray();
                // The same null check used at the start decides between adding and updating.
                if (base.State.EditedTimeline == null)
                {
                    base.State.AddTimeline(timeline);
                }
                else
                {
                    base.State.UpdateTimeline(timeline);
                }
                return true;

            }

        }

        private async Task ShowGoogleCalendarEntriesIfAvailable()
        {
            GoogleCalendarTimeline timeline = (GoogleCalendarTimeline)base.State.EditedTimeline;
            if (timeline == null)
            {
                // A new timeline uses the page key that Authenticate passed to the service.
                this.CalendarList = await this.googleCalendarService.GetCalendarList(this.timelineKey);
            }
            else
            {
                this.CalendarList = await this.googleCalendarService.GetCalendarList(timeline.TimelineKey);
                // Each returned calendar is checked exactly when its Id is saved on the timeline.
                // If nothing was saved, items keep the IsChecked value they came with.
                if (timeline.CalendarsToShow != null)
                {
                    foreach (GoogleCalendarListItem googleCalendarListItem in this.CalendarList)
                    {
                        googleCalendarListItem.IsChecked = timeline.CalendarsToShow.Contains(googleCalendarListItem.Id);
                    }
                }
            }
            CalendarListVisible = true;

        }


        /// <summary>
        /// This is the only page, so finishing happens through CanMoveToNextPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        
        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // When no authentication is running, this override neither cancels nor requests
            // closing.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }

}
