/*
 * Holds a notification's subject, body and timestamp, and derives a has-subject flag and a short
 * date label for display.
 */
using System;
using System.Globalization;

namespace JalmeRix.Model
{
    public class NotificationMessage
    {
        public NotificationMessage()
        {
        }

        // MARK: public
        public string Subject { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }

        public bool HasSubject
        {
            get
            {
                if (string.IsNullOrEmpty(Subject))
                {
                    return false;
                }

                return true;
            }
        }

        public string DateString
        {
            get
            {
                // Only the calendar day is compared with the local clock: a message from today
                // shows its time, such as 14:05, while any other day shows month and day, such as
                // Mar, 7.
                if (Date.Date == DateTime.Now.Date)
                {
                    return Date.ToString("HH:mm", CultureInfo.InvariantCulture);
                }
                else
                {
                    return Date.ToString("MMM, d", CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
