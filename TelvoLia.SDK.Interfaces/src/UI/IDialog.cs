/*
 * Minimal dialog contract that mirrors WPF's ShowDialog, Close, Owner and nullable DialogResult.
 */
using System.Windows;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IDialog
    {
        bool? ShowDialog();

        void Close();

        Window Owner { get; set; }

        bool? DialogResult { get; set; }
    }
}
