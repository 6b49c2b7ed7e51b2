/*
 * Holds a callout's target, message and lifetime. Its image is looked up by resource key in the
 * application's merged dictionary whose source ends with Images.xaml.
 */
using System.Windows;
using System.Windows.Media;
using LanguageExt;
using Application = System.Windows.Application;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class CalloutNotificationContext
    {
        public CalloutNotificationContext(
            CalloutNotificationTarget target,
            string message,
            int lifetime,
            string imageResourceName
        )
        {
            Target = target;
            Message = message;
            Lifetime = lifetime;

            // Dictionaries without a Source are skipped. If no dictionary matches, or the resource
            // is not an ImageSource, Image stays null.
            Application.Current.Resources.MergedDictionaries.Find(a => a.Source?.ToString().EndsWith("Images.xaml") ?? false)
                .IfSome(dictionary =>  Image = dictionary[imageResourceName] as ImageSource);
        }

        public CalloutNotificationTarget Target { get; }
        public string Message { get; }
        public int Lifetime { get; }

        public ImageSource Image { get; set; }
    }
}
