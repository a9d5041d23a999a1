/*
 * Stores a module's license record and an auto-activation flag as two rows of Smartstore's Setting
 * table with StoreId 0, under keys built from the module name. The record is serialised to JSON
 * and encrypted with IEncryptor before it is written. On read it is decrypted and then
 * deserialised. The flag is stored as plain text. Each read or write creates its own
 * SmartDbContext from the factory and disposes it, so no tracked entity outlives a call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QUALARA.Licensing.Storage;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Engine;

namespace QUALARA.HybridSearch.Services.Licensing
{
    /// <summary>
    /// Keeps the module's license state encrypted in the shop's settings table.
    /// </summary>
    public class SmartstoreLicenseStateStore : ILicenseStateStore
    {
        private readonly string _stateKey;
        private readonly string _suppressedKey;
        private readonly IDbContextFactory<SmartDbContext> _dbFactory;
        private readonly IEncryptor _encryptor;
        private readonly IApplicationContext _appContext;

        public SmartstoreLicenseStateStore(string moduleName, IDbContextFactory<SmartDbContext> dbFactory, IEncryptor encryptor, IApplicationContext appContext)
        {
            // The module name is part of each key, so every module that uses this class gets its
            // own rows. For example, a module name of Search gives the key
            // QualaraLicense.Search.State.
            _stateKey = $"QualaraLicense.{moduleName}.State";
            _suppressedKey = $"QualaraLicense.{moduleName}.AutoActivationSuppressed";
            _dbFactory = dbFactory;
            _encryptor = encryptor;
            _appContext = appContext;
        }

        public async Task<LicenseStateRecord> ReadAsync(CancellationToken cancellationToken = default)
        {
            var value = await ReadValueAsync(_stateKey, cancellationToken);
            // A missing row or an empty value reads as no record (null). Any other value is
            // decrypted first and then deserialised, which is the reverse of the order WriteAsync
            // uses.
            return string.IsNullOrEmpty(value) ? null : JsonSerializer.Deserialize<LicenseStateRecord>(_encryptor.DecryptText(value));
        }

        /// <summary>
        /// Writing null does not delete the row. It sets the row's value to null, and ReadAsync
        /// then reports that as no record.
        /// </summary>
        public Task WriteAsync(LicenseStateRecord record, CancellationToken cancellationToken = default)
            => WriteValueAsync(_stateKey, record == null ? null : _encryptor.EncryptText(JsonSerializer.Serialize(record)), cancellationToken);

        /// <summary>
        /// The comparison is ordinal against bool.ToString's "True", so a missing row, a null value
        /// or a lowercase "true" all read as false.
        /// </summary>
        public async Task<bool> ReadAutoActivationSuppressedAsync(CancellationToken cancellationToken = default)
            => await ReadValueAsync(_suppressedKey, cancellationToken) == "True";

        public Task WriteAutoActivationSuppressedAsync(bool suppressed, CancellationToken cancellationToken = default)
            => WriteValueAsync(_suppressedKey, suppressed.ToString(), cancellationToken);

        private async Task<string> ReadValueAsync(string key, CancellationToken cancellationToken)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // Reads and writes both filter on the same Name and StoreId 0, so they address the
            // same row.
            return await db.Set<Setting>().Where(x => x.Name == key && x.StoreId == 0).Select(x => x.Value).FirstOrDefaultAsync(cancellationToken);
        }

        private async Task WriteValueAsync(string key, string value, CancellationToken cancellationToken)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
            // This is an upsert inside one context. The row is loaded tracked, so changing Value
            // is enough for SaveChangesAsync to issue an update, and otherwise an insert is
            // issued.
            var setting = await db.Set<Setting>().FirstOrDefaultAsync(x => x.Name == key && x.StoreId == 0, cancellationToken);
            if (setting == null)
            {
                db.Set<Setting>().Add(new Setting { Name = key, Value = value, StoreId = 0 });
            }
            else
            {
                setting.Value = value;
            }
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
