// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the licence states.
// The modules name some states by two names (Trial/TrialActive, Licensed/LicensedActive,
// RemoteKilled/ServerLocked/Locked); those are aliases of one value.
namespace QUALARA.Licensing
{
    public enum LicenseState
    {
        TrialActive,
        TrialExpired,
        LicensedActive,
        LicensedInGrace,
        LicensedExpired,
        RemoteKilled,

        Trial = TrialActive,
        Licensed = LicensedActive,
        ServerLocked = RemoteKilled,
        Locked = RemoteKilled
    }
}
