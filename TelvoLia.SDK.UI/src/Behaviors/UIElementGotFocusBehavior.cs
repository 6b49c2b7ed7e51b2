/*
 * Runs a callback, passed to the constructor, with the attached element each time that element
 * raises GotFocus.
 */
using System;
using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace TelvoLia.SDK.UI.Behaviors
{
    public class UIElementGotFocusBehavior<T> : Behavior<T> where T : UIElement
    {
        private T _control;
        private readonly Action<T> _gotFocusAction;
        
        public UIElementGotFocusBehavior(Action<T> gotFocusAction) => this._gotFocusAction = gotFocusAction;
        
        protected override void OnAttached()
        {
            base.OnAttached();
            this._control = base.AssociatedObject;
            if (this._control == null)
                return;
            this._control.GotFocus += new RoutedEventHandler(this.GotFocus);
        }
        
        protected override void OnDetaching()
        {
            // A null control means OnAttached subscribed nothing, so detaching returns early
            // without calling base.OnDetaching.
            if (this._control == null)
                return;
            this._control.GotFocus -= new RoutedEventHandler(this.GotFocus);
            base.OnDetaching();
        }
        
        /// <summary>
        /// GotFocus bubbles, so this also fires when a focused descendant's event reaches the
        /// element.
        /// </summary>
        private void GotFocus(object sender, RoutedEventArgs routedEventArgs) => this._gotFocusAction(this._control);
    }
}
