/*
 * Wizard page where the user picks Outlook calendar folders, a title, an update interval in
 * seconds and whether to use categories, and which turns those choices into a new or edited
 * Outlook calendar timeline in the wizard state. On load it reads the folder list, pre-checks the
 * folders already on a timeline being edited and copies that timeline's settings into the bound
 * properties. CanMoveToNextPage cleans up the interval and calls ValidateConnection, which writes
 * the selections into the timeline, registers it with the state and runs a trial import of today's
 * events. A false result keeps the page open. The page has no successor, so it is the last page of
 * the wizard.
 */
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel
    : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory m_TimelineFactory;
    private readonly ITimelineEntityFactory m_TimelineEntityFactory;
    private readonly GlobalAppSettings m_GlobalAppSettings;

    private string? m_UpdateInterval;

    public string? UpdateInterval
    {
        get => m_UpdateInterval;
        set
        {
            if (m_UpdateInterval == value) return;
            m_UpdateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    private string? m_Title;

    public string? Title
    {
        get => m_Title;
        set
        {
            if (m_Title == value) return;
            m_Title = value;
            OnPropertyChanged("Title");
        }
    }

    private List<OutlookCalendarModelItem>? m_OutlookCalendars;

    public List<OutlookCalendarModelItem>? OutlookCalendars
    {
        get => m_OutlookCalendars;
        set
        {
            if (m_OutlookCalendars == value) return;
            m_OutlookCalendars = value;

            OnPropertyChanged("OutlookCalendars");
        }
    }

    private bool m_ConnectionStatusVisible;

    public bool ConnectionStatusVisible
    {
        get => m_ConnectionStatusVisible;
        set
        {
            if (m_ConnectionStatusVisible == value) return;
            m_ConnectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    private Exception? m_Error;

    public Exception? Error
    {
        get => m_Error;
        set
        {
            if (m_Error == value) return;
            m_Error = value;
            OnPropertyChanged("Error");
        }
    }

    /// <summary>
    /// A null list counts as multiple so the calendar choice is shown before loading; one folder
    /// gives false. Its setter raises no change notification of its own, so OnViewLoaded raises it
    /// by hand once the list is set.
    /// </summary>
    public bool MultipleCalendars
    {
        get
        {
            return OutlookCalendars is not null ? OutlookCalendars.Count > 1 : true;
        }
    }

    private bool m_UseCategories;

    public bool UseCategories
    {
        get => m_UseCategories;
        set
        {
            if (m_UseCategories == value) return;
            m_UseCategories = value;
            OnPropertyChanged("UseCategories");
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        m_TimelineFactory = timelineFactory;
        m_TimelineEntityFactory = timelineEntityFactory;
        m_GlobalAppSettings = globalAppSettings;

        Name = Translation.Current["Outlook Calendar"];
        Title = Translation.Current["Outlook Calendar"];
        // The interval is held as text in seconds, so "60" means one minute once
        // ValidateConnection turns it into a TimeSpan.
        UpdateInterval = "60";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // If Outlook cannot be read, the error is shown and the wizard closes with Cancel, so
            // the code below can rely on OutlookCalendars being set.
            var outlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = outlookCalendars.Select(v => new OutlookCalendarModelItem() { OutlookCalendarFolder = v }).ToList();
        }
        catch (Exception ex)
        {
            ViewHelper.ShowError(WindowHost, ex);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // A lone folder is checked automatically, so a single-calendar user has a selection
        // without ticking anything.
        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }

        if (State.EditedTimeline is not null)
        {
            // Folders are matched to the edited timeline's calendars by Id; saved calendars that
            // Outlook no longer returns get no item and drop out when ValidateConnection replaces
            // the list.
            OutlookCalendars.Where(s => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(d => d.OutlookCalendarId == s.OutlookCalendarFolder.Id)).Each(d => d.IsChecked = true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Outlook Calendar"] : State.EditedTimeline.DisplayName;
            // TotalSeconds is a double; a whole value such as 90 becomes "90", and a fractional
            // one fails int.TryParse later and is reset to 60.
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged("MultipleCalendars");
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The check runs on the UI dispatcher, where the bound properties live, and Task.Run wraps
        // that blocking call in the Task the base class expects.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
        {
            // Empty or non-numeric text is reset to "60" so that Int32.Parse in ValidateConnection
            // gets a number.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int _))
            {
                UpdateInterval = "60";
            }

            if (ValidateConnection() == false)
            {
                ConnectionStatusVisible = true;

                return false;
            }

            return true;
        }));
    }

    /// <summary>
    /// Editing keeps the color already stored for a calendar; calendars new to the timeline get a
    /// fixed default color built from RGB components.
    /// </summary>
    private int GetColorFromExistingCalendar(string outlookCalendarId)
    {
        if (State.EditedTimeline is not null)
        {
            var existingCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == outlookCalendarId);

            if (existingCalendar is not null)
                return existingCalendar.Color;
        }

        return ColorHelper.RgbValuesToColor(0x1d, 0xbc, 0x9c);
    }

    private bool ValidateConnection()
    {
        try
        {
            var selectedOutlookCalendars = OutlookCalendars.Where(d => d.IsChecked).Select(v => new OutlookCalendar() { Name = v.OutlookCalendarFolder.Name, OutlookCalendarId = v.OutlookCalendarFolder.Id, Color = GetColorFromExistingCalendar(v.OutlookCalendarFolder.Id)}).ToList();

            // With nothing checked the page stays open without setting Error, so only the
            // connection status is shown.
            if (selectedOutlookCalendars.Count == 0)
            {
                return false;
            }

            OutlookCalendarTimeline outlookCalendarTimeline;

            // A new timeline is created with the plugin's type name and source type, while an
            // edited one is changed in place.
            if (State.EditedTimeline is null)
            {
                outlookCalendarTimeline = (OutlookCalendarTimeline)m_TimelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                outlookCalendarTimeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else
            {
                outlookCalendarTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            outlookCalendarTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Outlook Calendar"] : Title;
            outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 60 : Int32.Parse(UpdateInterval));
            outlookCalendarTimeline.OutlookCalendars = selectedOutlookCalendars;
            outlookCalendarTimeline.UseCategories = UseCategories;
            outlookCalendarTimeline.SourceAddress = "";

            // The timeline is added or updated before the trial import, so an import exception
            // returns false after the state has already changed.
            if (State.EditedTimeline is null)
            {
                State.AddTimeline(outlookCalendarTimeline);
            }
            else
            {
                State.UpdateTimeline(outlookCalendarTimeline);
            }

            // Trial import for one day, with both start and end set to today's date and the
            // day-start shift from settings. The factories tie new groups and activities to this
            // timeline. The events are discarded, and only whether the call throws matters.
            OutlookCalendarImporter.GetEvents(selectedOutlookCalendars, UseCategories, () => m_TimelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => m_TimelineEntityFactory.Create<Activity>(outlookCalendarTimeline), Clock.Now().Date, Clock.Now().AddDays(0).Date, m_GlobalAppSettings.GetSnapshot().GetDayStartShift());
        }
        catch (Exception ex)
        {
            // Storing the exception lets the view show it while the false result keeps the page
            // open.
            Error = ex;

            return false;
        }

        return true;
    }

    /// <summary>
    /// With no next page and IsLastPage true, finishing here ends the wizard.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState>? GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;
}
