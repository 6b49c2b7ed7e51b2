/*
 * Attached properties that let bindings see whether a PasswordBox is empty, since its Password is
 * not a dependency property. Turning TrackPasswordChanged on hooks a shared static handler to
 * PasswordChanged, which rewrites IsPasswordEmpty after every change.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Behaviors
{
    public class PasswordBoxBehaviors
    {
        /// <summary>
        /// Defaults to true and is only updated by the handler, so a box whose password was set
        /// before tracking began reads true until its next change.
        /// </summary>
        public static readonly DependencyProperty IsPasswordEmptyProperty =
            DependencyProperty.RegisterAttached("IsPasswordEmpty", typeof(bool),
                typeof(PasswordBoxBehaviors), new UIPropertyMetadata(true));

        public static bool GetIsPasswordEmpty(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsPasswordEmptyProperty);
        }

        public static void SetIsPasswordEmpty(DependencyObject obj, bool value)
        {
            obj.SetValue(IsPasswordEmptyProperty, value);
        }

        public static readonly DependencyProperty TrackPasswordChangedProperty =
            DependencyProperty.RegisterAttached("TrackPasswordChanged", typeof(bool), typeof(PasswordBoxBehaviors),
                new UIPropertyMetadata(false, OnTrackPasswordChangedChange));

        public static bool GetTrackPasswordChanged(DependencyObject obj)
        {
            return (bool)obj.GetValue(TrackPasswordChangedProperty);
        }

        public static void SetTrackPasswordChanged(DependencyObject obj, bool value)
        {
            obj.SetValue(TrackPasswordChangedProperty, value);
        }

        /// <summary>
        /// Runs only when the value actually changes, so setting true twice does not subscribe
        /// twice; targets that are not a PasswordBox are ignored.
        /// </summary>
        private static void OnTrackPasswordChangedChange(DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is PasswordBox passwordBox)
            {
                if ((bool)e.NewValue)
                {
                    passwordBox.PasswordChanged += PB_PwdChanged;
                }
                else
                {
                    passwordBox.PasswordChanged -= PB_PwdChanged;
                }
            }
        }

        /// <summary>
        /// One static handler with no state serves every tracked box, and a null or empty Password
        /// both count as empty.
        /// </summary>
        private static void PB_PwdChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                PasswordBoxBehaviors.SetIsPasswordEmpty(sender as DependencyObject, string.IsNullOrEmpty(passwordBox.Password));
            }
        }
    }
}
