/*
 * Holds the name and id of one Outlook calendar folder as plain settable values.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        private string m_name;
        private string m_id;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string Id
        {
            get { return m_id; }
            set { m_id = value; }
        }
    }
}
