// Stand-in for Smartstore's web framework (Smartstore.Web.Controllers, Smartstore.Web.Modelling): the module
// controller base, the admin and permission attributes, model bases and the settings binding attributes.
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Smartstore.Core;
using Smartstore.Core.Configuration;
using Smartstore.Core.Localization;
using Smartstore.Core.Stores;

namespace Smartstore.Web.Modelling
{
    /// <summary>
    /// Imitates the web layer's model bases, display and settings attributes, admin and permission
    /// attributes, and controller bases; the settings filters load each settings argument for the
    /// current store before the action, and the save filter writes them back afterwards unless the
    /// action threw an unhandled exception.
    /// </summary>
    public abstract class ModelBase
    {
        public Dictionary<string, object> CustomProperties { get; set; } = new();
    }

    public abstract class EntityModelBase : ModelBase
    {
        public virtual int Id { get; set; }
    }

    /// <summary>Display name from a language resource; "*Key" is appended to the class-level prefix.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false)]
    public class LocalizedDisplayAttribute(string name) : System.ComponentModel.DisplayNameAttribute(name)
    {
        public string Name { get; } = name;

        public string ResolveKey(MemberInfo member)
        {
            if (!Name.StartsWith('*')) return Name;
            var prefix = member.DeclaringType?.GetCustomAttribute<LocalizedDisplayAttribute>()?.Name ?? string.Empty;
            return prefix + Name[1..];
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CustomModelPartAttribute : Attribute { }

    public interface ILocalizedModel { }
    public interface ILocalizedLocaleModel { int LanguageId { get; set; } }
}

namespace Smartstore.Web.Modelling.Settings
{
    /// <summary>Loads each <see cref="ISettings"/> action argument for the current store scope.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class LoadSettingAttribute : ActionFilterAttribute
    {
        public bool BindParameterFromStore { get; set; } = true;

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var factory = context.HttpContext.RequestServices.GetRequiredService<ISettingFactory>();
            var storeId = context.HttpContext.RequestServices.GetRequiredService<IStoreContext>().CurrentStoreIdIfMultiStoreMode;
            foreach (var p in context.ActionDescriptor.Parameters.Where(p => typeof(ISettings).IsAssignableFrom(p.ParameterType)))
                context.ActionArguments[p.Name] = await factory.LoadSettingsAsync(p.ParameterType, storeId);
            await next();
        }
    }

    /// <summary>Loads each <see cref="ISettings"/> argument, runs the action, then saves the (changed) settings.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SaveSettingAttribute : LoadSettingAttribute
    {
        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            await base.OnActionExecutionAsync(context, async () =>
            {
                var executed = await next();
                if (executed.Exception != null && !executed.ExceptionHandled) return executed;
                var factory = context.HttpContext.RequestServices.GetRequiredService<ISettingFactory>();
                var storeId = context.HttpContext.RequestServices.GetRequiredService<IStoreContext>().CurrentStoreIdIfMultiStoreMode;
                foreach (var arg in context.ActionArguments.Values.OfType<ISettings>())
                    await factory.SaveSettingsAsync(arg, storeId);
                return executed;
            });
        }
    }

    /// <summary>Saves settings for the store scope chosen in the admin.</summary>
    public class MultiStoreSettingHelper(ISettingFactory settingFactory)
    {
        public int StoreScope { get; private set; }

        public void Contextualize(int storeScope) => StoreScope = storeScope;

        /// <summary>
        /// The form and the property filter are ignored here, so the whole settings object is saved
        /// for the store scope; the library's helper reads the form's per-store override choices.
        /// </summary>
        public Task UpdateSettingsAsync(object settings, IFormCollection form, string propNameFilter = null)
            => settingFactory.SaveSettingsAsync((ISettings)settings, StoreScope);
    }
}

namespace Smartstore.Core.Security
{
    /// <summary>Admin area access. The host's sign-in stand-in makes every request the admin.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute { }

    /// <summary>Permission check; the admin holds every permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class PermissionAttribute(string systemName) : Attribute
    {
        public PermissionAttribute(string systemName, bool showUnauthorizedMessage) : this(systemName)
            => ShowUnauthorizedMessage = showUnauthorizedMessage;

        /// <summary>
        /// Nothing in this stub reads SystemName, so no permission is checked; the library's
        /// attribute is a filter that refuses access without the permission.
        /// </summary>
        public string SystemName { get; } = systemName;
        public bool ShowUnauthorizedMessage { get; }
    }
}

namespace Smartstore.Web.Controllers
{
    public abstract class SmartController : Controller
    {
        private Localizer _t;

        public ICommonServices Services => HttpContext.RequestServices.GetRequiredService<ICommonServices>();

        public Microsoft.Extensions.Logging.ILogger Logger { get; set; } = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

        public Localizer T
        {
            get => _t ??= (key, args) =>
            {
                var value = HttpContext?.RequestServices.GetService<ILocalizationService>()?.GetResource(key) ?? key;
                return new LocalizedString(key, args?.Length > 0 ? string.Format(value, args) : value);
            };
            set => _t = value;
        }

        public const string NotificationsKey = "sm.notifications";

        protected virtual void NotifySuccess(string message, bool durable = true) => Notify("success", message);
        protected virtual void NotifyError(string message, bool durable = true) => Notify("error", message);

        private void Notify(string type, string message)
        {
            if (TempData == null) return;
            var existing = TempData.Peek(NotificationsKey) as string;
            TempData[NotificationsKey] = (existing == null ? "" : existing + "\n") + type + ":" + message;
        }
    }

    public abstract class PublicController : SmartController { }
    [Microsoft.AspNetCore.Mvc.Area("Admin")]
    public abstract class AdminController : SmartController { }
    public abstract class ModuleController : SmartController { }
}
