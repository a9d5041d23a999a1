// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): computes a module's licence
// state from its store and options. No licence is ever valid here (there is no signature verification), so the
// module is operational only during a trial: TrialDays > 0 and first use less than TrialDays ago.
using QUALARA.Licensing.Models;
using QUALARA.Licensing.Storage;

namespace QUALARA.Licensing.Services
{
    public class QualaraLicenseService : IQualaraLicenseService
    {
        private readonly QualaraLicenseOptions _options;
        private readonly ILicenseStateStore _store;
        private readonly ActivationClient _activationClient;
        private readonly QualaraLicenseClient _client;
        private readonly Func<string> _shopUrl;
        private readonly LicenseHeartbeat _heartbeat;
        private LicenseStatusInfo _cached;

        public QualaraLicenseService(
            QualaraLicenseOptions options,
            ILicenseStateStore store,
            ActivationClient activationClient,
            QualaraLicenseClient client,
            Func<string> shopUrl,
            LicenseHeartbeat heartbeat)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _activationClient = activationClient ?? new ActivationClient(options);
            _client = client ?? new QualaraLicenseClient(options.ModuleName, options.ModuleVersion, options.LicenseServerUrl);
            _shopUrl = shopUrl;
            _heartbeat = heartbeat ?? new LicenseHeartbeat(options);
        }

        public async Task<LicenseStatusInfo> GetStatusAsync(CancellationToken cancellationToken = default)
        {
            if (_cached != null)
                return _cached;

            var now = DateTime.UtcNow;
            var trialDays = Math.Max(0, _options.TrialDays);
            var record = await _store.ReadAsync(cancellationToken) ?? new LicenseStateRecord();

            // The trial starts at first use: record it once.
            if (trialDays > 0 && record.TrialStartedUtc == null)
            {
                record.TrialStartedUtc = now;
                await _store.WriteAsync(record, cancellationToken);
            }

            var info = new LicenseStatusInfo
            {
                DisplayLicenseKey = Mask(record.LicenseKey),
                TrialDays = trialDays,
                GraceRemainingDays = 0, // grace applies to a licence; none exists here
                ValidUntilUtc = null,
                LastServerPingUtc = record.LastServerPingUtc,
                RemoteKillReason = record.RemoteKillReason
            };

            if (!string.IsNullOrWhiteSpace(record.RemoteKillReason))
            {
                info.State = LicenseState.RemoteKilled;
            }
            else
            {
                // A stored licence key counts for nothing: it cannot be verified.
                var elapsed = record.TrialStartedUtc.HasValue ? now - record.TrialStartedUtc.Value : TimeSpan.MaxValue;
                var inTrial = trialDays > 0
                    && elapsed >= TimeSpan.FromMinutes(-5) // a start date in the future is no trial
                    && elapsed < TimeSpan.FromDays(trialDays);
                info.State = inTrial ? LicenseState.Trial : LicenseState.TrialExpired;
                info.TrialRemainingDays = inTrial
                    ? Math.Max(1, (int)Math.Ceiling(trialDays - Math.Max(0, elapsed.TotalDays)))
                    : 0;
            }

            _cached = info;
            return info;
        }

        public bool IsOperational()
        {
            var info = _cached ?? GetStatusAsync().GetAwaiter().GetResult();
            return info.State == LicenseState.Trial;
        }

        public async Task<ActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            InvalidateCache();
            if (string.IsNullOrWhiteSpace(licenseKey))
                return new ActivationResult { Success = false, Error = "Please enter a license key." };

            // Whatever the server answers, nothing is stored and no licence results.
            var result = await _activationClient.ActivateAsync(licenseKey.Trim(), ShopUrl(), cancellationToken);
            result.Success = false;
            result.ValidFromUtc = result.ValidUntilUtc = null;
            return result;
        }

        public async Task RemoveLicenseAsync(CancellationToken cancellationToken = default)
        {
            var record = await _store.ReadAsync(cancellationToken) ?? new LicenseStateRecord();
            record.LicenseKey = null;
            record.SignedLicense = null;
            await _store.WriteAsync(record, cancellationToken);
            // The admin removed it on purpose: do not auto-activate it again.
            await _store.WriteAutoActivationSuppressedAsync(true, cancellationToken);
            InvalidateCache();
        }

        public async Task<TriggerHeartbeatResult> TriggerHeartbeatAsync(CancellationToken cancellationToken = default)
        {
            InvalidateCache();
            var stateAtCall = (await GetStatusAsync(cancellationToken)).State;
            var record = await _store.ReadAsync(cancellationToken) ?? new LicenseStateRecord();

            var result = await _heartbeat.SendAsync(record.LicenseKey, ShopUrl(), cancellationToken);
            if (result.Sent && result.Status != LicenseHeartbeat.StatusUnreachable)
            {
                record.LastServerPingUtc = DateTime.UtcNow;
                await _store.WriteAsync(record, cancellationToken);
            }

            result.StateAtCall = stateAtCall;
            result.AutoActivated = false;
            result.AutoActivationLicenseKey = null;
            InvalidateCache();
            return result;
        }

        public void InvalidateCache() => _cached = null;

        private string ShopUrl()
        {
            try { return _shopUrl?.Invoke() ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        private static string Mask(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;
            key = key.Trim();
            return key.Length <= 4 ? new string('*', key.Length) : new string('*', key.Length - 4) + key[^4..];
        }
    }
}
