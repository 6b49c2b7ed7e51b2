// Stand-in for the Microsoft.Xaml.Behaviors.Wpf package (not served here): Behavior<T> with
// AssociatedObject, OnAttached and OnDetaching (UIElementGotFocusBehavior and the login
// behaviors), and the attached Interaction.Behaviors collection that attaches them in XAML.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            AssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>Attaches each behavior added to it to its owner and detaches each one removed.</summary>
    public class BehaviorCollection(DependencyObject owner) : Collection<Behavior>
    {
        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(owner);
        }

        protected override void SetItem(int index, Behavior item)
        {
            this[index].Detach();
            base.SetItem(index, item);
            item.Attach(owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this)
                behavior.Detach();
            base.ClearItems();
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty ShadowBehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        /// <summary>The element's collection, made on first use (XAML adds to it through this getter).</summary>
        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj.GetValue(ShadowBehaviorsProperty) is not BehaviorCollection behaviors)
                obj.SetValue(ShadowBehaviorsProperty, behaviors = new BehaviorCollection(obj));
            return behaviors;
        }
    }
}

// Imported by RootViewModel.Properties.cs; nothing in it is used.
namespace Microsoft.Xaml.Behaviors.Core { internal static class NamespaceMarker { } }
