/*
 * Abstract base for toast notifications that can stand for a group of identical notifications,
 * exposing a bindable Message that changes with the group size. The base is built with an empty
 * string, and the displayed text is taken from NotificationInfo instead. Each time
 * GroupedNotificationsCount is assigned, PropertyChanged is raised for Message, so a bound view
 * re-reads the text.
 */
#region

using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using LanguageExt;
using ToastNotifications.Core;
using TelvoLia.SDK.UI.Properties;

#endregion

namespace TelvoLia.SDK.UI.Views.ToastNotification
{
    public abstract class CustomNotificationBase : NotificationBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 1, meaning a single notification with no grouping.
        /// </summary>
        private uint _groupedNotificationsCount = 1;

        public CustomNotificationBase(Option<NotificationInfo> notificationInfo, MessageOptions messageOptions) :
            base(string.Empty, messageOptions)
        {
            // NotificationInfo is assigned only when the option holds a value; otherwise it keeps
            // its default.
            notificationInfo.IfSome(info => NotificationInfo = info);

            GroupedNotificationsCount = 1;
        }

        public string Message 
        {  
            get
            {
                // With a count of 1 the plain message is shown; with a count of 3 the grouping
                // template is formatted with 3 as its first argument.
                if(GroupedNotificationsCount == 1)
                {
                    return NotificationInfo.Message;
                }
                else
                {
                    return string.Format(NotificationInfo.GroupingMessageTemplate, GroupedNotificationsCount);
                }
               
            }
        }

        public NotificationInfo NotificationInfo { get; private set; }

        public uint GroupedNotificationsCount
        {
            get => _groupedNotificationsCount;
            set
            {
                _groupedNotificationsCount = value;
                // Raises the change for Message rather than for this property, because Message is
                // what views display.
                OnPropertyChanged(nameof(Message));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each concrete notification supplies how long it stays visible.
        /// </summary>
        public abstract TimeSpan Lifetime { get; }
    }
}
