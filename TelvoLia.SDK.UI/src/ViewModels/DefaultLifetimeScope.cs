/*
 * Implements ILifetimeScope with no members of its own.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class DefaultLifetimeScope : ILifetimeScope
    {
    }
}
