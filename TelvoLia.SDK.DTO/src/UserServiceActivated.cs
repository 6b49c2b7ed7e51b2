/*
 * Record holding one settable Activated flag, false until something sets it.
 */
using LanguageExt;

namespace TelvoLia.SDK.DTO
{
    public record UserServiceActivated
    {
        public bool Activated { get; set; } = false;
    }
}
