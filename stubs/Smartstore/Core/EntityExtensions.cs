// Stand-in for Smartstore's entity helpers (Smartstore.Core.Localization, Smartstore.Core.Seo, Smartstore.Core.Security):
// localized property values and active slugs of an entity for the current request's language, and the permission
// service (the host's sign-in stand-in makes every request the admin, who holds every permission).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Domain;

namespace Smartstore.Core.Localization
{
    /// <summary>A property value in a language; <see cref="CurrentLanguage"/> is the language the value is in.</summary>
    public class LocalizedValue<T>(T value, Language requestLanguage, Language currentLanguage)
    {
        public T Value { get; } = value;
        public Language RequestLanguage { get; } = requestLanguage;
        public Language CurrentLanguage { get; } = currentLanguage;
        public override string ToString() => Value?.ToString();
        public static implicit operator T(LocalizedValue<T> obj) => obj == null ? default : obj.Value;
    }

    public static class LocalizationExtensions
    {
        /// <summary>The value of a property in the working language; the entity's own value when there is no translation.</summary>
        public static LocalizedValue<string> GetLocalized<T>(this T entity, Expression<Func<T, string>> keySelector) where T : BaseEntity
        {
            var services = new HttpContextAccessor().HttpContext?.RequestServices;
            var language = services?.GetService<IWorkContext>()?.WorkingLanguage;
            var masterId = services?.GetService<ILanguageService>()?.GetMasterLanguageId() ?? 0;
            var own = keySelector.Compile()(entity);
            if (services == null || language == null || language.Id == masterId)
                return new LocalizedValue<string>(own, language, language);

            var key = ((MemberExpression)keySelector.Body).Member.Name;
            var value = services.GetRequiredService<ILocalizedEntityService>().GetLocalizedValue(language.Id, entity.Id, typeof(T).Name, key);
            return value.HasValue()
                ? new LocalizedValue<string>(value, language, language)
                : new LocalizedValue<string>(own, language, services.GetRequiredService<ILanguageService>().GetAllLanguages(true).FirstOrDefault(x => x.Id == masterId) ?? language);
        }
    }
}

namespace Smartstore.Core.Seo
{
    using Smartstore.Core.Localization;

    public static class SlugExtensions2
    {
        /// <summary>The entity's active slug in the working language, else in the neutral language (0).</summary>
        public static string GetActiveSlug<T>(this T entity, int? languageId = null) where T : BaseEntity, ISlugSupported
        {
            var services = new HttpContextAccessor().HttpContext?.RequestServices;
            var urlService = services?.GetService<IUrlService>();
            if (urlService == null) return null;
            var langId = languageId ?? services.GetService<IWorkContext>()?.WorkingLanguage?.Id ?? 0;
            return urlService.GetActiveSlugAsync(entity.Id, entity.GetEntityName(), langId).GetAwaiter().GetResult()
                ?? urlService.GetActiveSlugAsync(entity.Id, entity.GetEntityName(), 0).GetAwaiter().GetResult();
        }
    }
}

namespace Smartstore.Core.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName, Smartstore.Core.Identity.Customer customer = null);
    }

    /// <summary>The host's customer is the admin: every permission is granted.</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName, Smartstore.Core.Identity.Customer customer = null) => Task.FromResult(true);
    }
}
