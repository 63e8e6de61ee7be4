/*
 * Bindable row pairing an Outlook calendar folder with a checked flag, raising PropertyChanged
 * only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class OutlookCalendarModelItem : INotifyPropertyChanged {
    private bool isChecked;
    private OutlookCalendarFolder outlookCalendarFolder;

    public bool IsChecked {
        get => isChecked;
        set {
            // Skipping equal values avoids redundant change notifications to bindings.
            if (isChecked == value) {
                return;
            }

            isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
        }
    }

    public OutlookCalendarFolder OutlookCalendarFolder {
        get => outlookCalendarFolder;
        set {
            // Compared by reference, so assigning a different but equivalent folder object still
            // notifies.
            if (ReferenceEquals(outlookCalendarFolder, value)) {
                return;
            }

            outlookCalendarFolder = value;
            OnPropertyChanged(nameof(OutlookCalendarFolder));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName) {
        // The null-conditional call does nothing when no handler is subscribed.
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
