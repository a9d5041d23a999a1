/*
 * Permission name strings, each built by appending a suffix to the shared root.
 */
namespace QUALARA.TranslationService
{
    internal static class DevToolsPermissions
    {
        public const string Self = "devtools";
        public const string Read = Self + ".read";
        public const string Update = Self + ".update";
    }
}
