/*
 * Each of the two behaviors passes its base class an action that puts the caret after the last
 * character of a login field.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Behaviors
{
    public class LoginPasswordBoxCursorPositionBehavior : UIElementGotFocusBehavior<PasswordBox>
    {
        /// <summary>
        /// Select(start, length) is called with start at the password length and length 0, which
        /// leaves an empty selection at the end. For example, an 8-character password puts the
        /// caret at position 8. PasswordBox has no public caret index, so the non-public method
        /// found below is used.
        /// </summary>
        public LoginPasswordBoxCursorPositionBehavior()
            : base(pb => _selectMethodInfo.Invoke(pb, new object[] { pb.Password.Length, 0 }))
        {
        }

        private static readonly MethodInfo _selectMethodInfo = typeof(PasswordBox).GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public class LoginTextBoxCursorPostionBehavior : UIElementGotFocusBehavior<TextBox>
    {
        public LoginTextBoxCursorPostionBehavior()
            : base(tb => tb.CaretIndex = tb.Text.Length)
        {
        }
    }
}
