/*
 * Registers the application's services with the dependency injection container through extension
 * methods on IServiceCollection. UseEditorServices and UseRuntimeServices each start with shared
 * pieces, such as outgoing authorizations, and then add their own services. UseEditorServices also
 * pulls in AddActionFlowCompiler, and AddActionFlowDataCollection builds on it too. The TryAdd and
 * TryAddEnumerable calls skip a registration that already exists, so the methods can be combined
 * without duplicating those services. The plain Add calls always append another descriptor, and a
 * single resolution then returns the last one registered.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Silver.Blazor.Editor.Services;
using Silver.Configuration;
using Silver.License;
using Silver.Models.EditModel.Solution;
using Silver.Services.Authentication;
using Silver.Services.ActionFlow;
using Silver.Services.ActionFlow.Converters;
using Silver.Services.Authorizations;
using Silver.Services.Mcp;
using Silver.Services.TempFile;

namespace Silver.Services
{
    public static class Startup
    {

        /// <summary>
        /// Most editor services are singletons and live for the whole app. The container's scope
        /// validation rejects a singleton that takes one of the scoped services below as a
        /// constructor dependency.
        /// </summary>
        public static void UseEditorServices(this IServiceCollection services)
        {
            services.AddOutgoingAuthorizations();
            services.AddActionFlowCompiler();
            services.AddSingleton<EditorServices.IEditorService, EditorServices.EditorService>();
            services.AddSingleton<EditorServices.IBaseEntityEditService, EditorServices.BaseEntityEditService>();
            services.AddSingleton<EditorServices.IBusinessEntityEditService, EditorServices.BusinessEntityEditService>();
            services.AddSingleton<EditorServices.IBusinessEntityListEditService, EditorServices.BusinessEntityListEditService>();
            services.AddSingleton<EditorServices.ISilverControllerEditService, EditorServices.SilverControllerEditService>();
            services.AddSingleton<EditorServices.ILookupEditService, EditorServices.LookupEditService>();
            services.AddSingleton<EditorServices.ISilverBusinessEntityEditService, EditorServices.SilverBusinessEntityEditService>();
            services.AddSingleton<EditorServices.IBasementCallEditService, EditorServices.BasementCallEditService>();
            // Registered only if no JsonSerializerSettings exists yet, so whichever of this line
            // or the same line in UseRuntimeServices runs first wins. TypeNameHandling.Auto writes
            // a $type property when an object's runtime type differs from its declared type, which
            // lets polymorphic models round-trip. The one instance is shared, so changing it
            // affects every consumer.
            services.TryAddSingleton(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            services.TryAddSingleton<IConfigurationMaintenance, ConfigurationMaintenance>();
            services.TryAddSingleton<IDataTypeService, DataTypeService>();
            services.AddSingleton<EditorServices.ISearchEditService, EditorServices.SearchEditService>();
            services.AddSingleton<EditorServices.IConfigurationEditService, EditorServices.ConfigurationEditService>();
            // Scoped, so each circuit or request scope gets its own instance; the next two scoped
            // registrations work the same way.
            services.AddScoped<EditorServices.ICardEditorService, EditorServices.CardEditorService>();
            services.AddSingleton<EditorServices.ILayoutEditService, EditorServices.LayoutEditService>();
            services.AddScoped<EditorServices.IActionEditService, EditorServices.ActionEditService>();
            services.AddScoped<IEntityDependencyService, EntityDependencyService>();
        }

        // The runtime services, as the app's host registers them; those that use the circuit's NavigationManager are scoped.
        public static void UseRuntimeServices(this IServiceCollection services)
        {
            services.TryAddSingleton(new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            // BindConfiguration binds the named section when the options are first resolved. A
            // missing section leaves the option properties at their defaults.
            services.AddOptions<SolutionVariables>().BindConfiguration("SolutionVariables");
            services.AddOptions<TempFileOptions>().BindConfiguration("TempFiles");
            services.AddOptions<SilverMcpAuthOptions>().BindConfiguration(SilverMcpAuthOptions.SectionName);
            // Registered only if absent, so a host or test that registers its own TimeProvider
            // earlier keeps it.
            services.TryAddSingleton(TimeProvider.System);
            services.AddOutgoingAuthorizations();
            services.AddSingleton<IAccessControllerNewFacadeFactory, AccessControllerNewFacadeFactory>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<ISolutionService, SolutionService>();
            services.AddScoped<IControllerService, ControllerService>();
            services.AddScoped<IValueEvaluatorService, ValueEvaluatorService>();
            services.AddScoped<IMethodEvaluator, MethodEvaluator>();
            services.AddSingleton<IMathService, MathService>();
            services.AddScoped<IActionService, ActionService>();
            services.AddSingleton<IActionQueueService, ActionQueueService>();
            services.AddSingleton<ActionHandlerRegistry>();
            // One CircuitContext per circuit scope; it is shared by the scoped services resolved
            // in that circuit.
            services.AddScoped<CircuitContext>();
            // Registered as one of possibly several CircuitHandler implementations, which Blazor
            // Server runs on circuit events. TryAddEnumerable skips it if AppCircuitHandler is
            // already registered for CircuitHandler.
            services.TryAddEnumerable(ServiceDescriptor.Scoped<CircuitHandler, AppCircuitHandler>());
            services.AddScoped<IActionAuthorizationResolver, ActionAuthorizationResolver>();
            services.AddScoped<IEmailService, EmailService>();
            services.AddSingleton<ISilverPdfGenerator, SilverPdfGenerator>();
            // Export actions render the .cshtml templates of the application's Xml/Templates with Razor.Templating.Core.
            services.AddRazorTemplating();
            // The file provider is rooted at the path read from SilverApplication.Instance at
            // registration time. That configuration must therefore already be loaded when this
            // method runs, and later path changes are not picked up.
            services.AddMvcCore().AddRazorRuntimeCompilation(options => options.FileProviders.Add(
                new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Silver.Application.SilverApplication.Instance.Configuration.ApplicationPath)));
            // Typed client: the factory creates PdfGeneratorWebService with its own configured
            // HttpClient each time it is resolved.
            services.AddHttpClient<IPdfGeneratorWebService, PdfGeneratorWebService>();
            services.AddSingleton<IImageCompressor, ImageCompressor>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddSingleton<ISilverSharedState, SilverSharedAppState>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<ISearchService, SearchService>();
            services.AddScoped<IBuildingMenuService, BuildingMenuService>();
            services.AddSingleton<IDynamicMenuService, DynamicMenuService>();
            services.AddScoped<ICardService, CardService>();
            services.AddScoped<ILayoutService, LayoutService>();
            services.AddSingleton<IResourceService, ResourceService>();
            services.AddScoped<ISilverCsvManager, SilverCsvManager>();
            services.AddSingleton<IPackageService, PackageService>();
            // Registers IHttpClientFactory without a named configuration, for services that create
            // plain clients themselves.
            services.AddHttpClient();
            services.AddSingleton<IProjectTransportHandler, ProjectTransportHandler>();
            services.AddSingleton<IMarketService, MarketService>();
            services.AddSingleton<ITempFileService, TempFileService>();
            services.AddSingleton<SilverMcpGrantService>();
            services.AddScoped<ISilverMcpMetadataService, SilverMcpMetadataService>();
        }

        /// <summary>
        /// Every registration here uses TryAdd or TryAddEnumerable, so calling this from both
        /// UseEditorServices and AddActionFlowDataCollection still yields one compiler and one of
        /// each converter. Converters resolved as IEnumerable&lt;IActionFlowNodeConverter&gt; come
        /// back in registration order.
        /// </summary>
        public static IServiceCollection AddActionFlowCompiler(this IServiceCollection services)
        {
            services.TryAddSingleton<IActionFlowYamlSerializer, ActionFlowYamlSerializer>();
            services.TryAddSingleton<IActionFlowIdGenerator, GuidActionFlowIdGenerator>();
            services.TryAddSingleton<IActionFlowCompilerErrorLogger, ActionFlowCompilerErrorLogger>();
            services.TryAddSingleton<IActionFlowTrainingSanitizer, DefaultActionFlowTrainingSanitizer>();
            // This direct TryAddEnumerable call and the Add<T> helper register a converter in
            // exactly the same way.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, UserActionFlowNodeConverter>());
            Add<EventActionFlowNodeConverter>(services);
            Add<MethodActionFlowNodeConverter>(services);
            Add<BackgroundActionFlowNodeConverter>(services);
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, InputActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, SetVariableActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, IfActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, AlertActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, MethodCallerActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, UpdateEntityActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, CreateEntityFormActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, RefreshActionFlowNodeConverter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, WebServiceActionFlowNodeConverter>());
            Add<WhileLoopActionFlowNodeConverter>(services);
            Add<LoopActionFlowNodeConverter>(services);
            Add<BreakLoopActionFlowNodeConverter>(services);
            Add<ContinueLoopActionFlowNodeConverter>(services);
            Add<ConfirmActionFlowNodeConverter>(services);
            Add<ReturnActionFlowNodeConverter>(services);
            Add<GetEntityActionFlowNodeConverter>(services);
            Add<GetEntityListActionFlowNodeConverter>(services);
            Add<GetLookupActionFlowNodeConverter>(services);
            Add<CreateEntityActionFlowNodeConverter>(services);
            Add<UpdateEntityListActionFlowNodeConverter>(services);
            Add<UpdateEntityFormActionFlowNodeConverter>(services);
            Add<DeleteEntityActionFlowNodeConverter>(services);
            Add<DeleteEntityListActionFlowNodeConverter>(services);
            Add<LoadFileActionFlowNodeConverter>(services);
            Add<SaveFileActionFlowNodeConverter>(services);
            Add<DownloadActionFlowNodeConverter>(services);
            Add<DataParserActionFlowNodeConverter>(services);
            Add<ConvertorActionFlowNodeConverter>(services);
            Add<ExportActionFlowNodeConverter>(services);
            Add<ToastActionFlowNodeConverter>(services);
            Add<NavigationActionFlowNodeConverter>(services);
            Add<DelayActionFlowNodeConverter>(services);
            Add<ReloadActionFlowNodeConverter>(services);
            Add<LoadingActionFlowNodeConverter>(services);
            Add<SendMailActionFlowNodeConverter>(services);
            // Registered last, but resolution does not depend on this order; the converters only
            // need to be registered before the provider is built.
            services.TryAddSingleton<IActionFlowCompiler, ActionFlowCompiler>();
            return services;
        }

        /// <summary>
        /// TryAddEnumerable compares the service and implementation types. Adding the same
        /// converter type twice is therefore skipped, while a different converter type is appended.
        /// </summary>
        private static void Add<TConverter>(IServiceCollection services) where TConverter : class, IActionFlowNodeConverter
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, TConverter>());
        }

        /// <summary>
        /// Adds the compiler plus the data collection service and the request context it depends
        /// on. The HttpContextAccessor gives access to the current HTTP request where there is one.
        /// </summary>
        public static IServiceCollection AddActionFlowDataCollection(this IServiceCollection services)
        {
            services.AddActionFlowCompiler();
            services.AddHttpContextAccessor();
            // A named client with no extra configuration here; consumers request it from
            // IHttpClientFactory by this exact name.
            services.AddHttpClient("SilverAIDataCollection");
            // TryAdd keeps any license handler the host has already registered.
            services.TryAddSingleton<ISilverLicenseHandler, SilverLicenseHandler>();
            // Scoped and TryAdd, so an earlier registration of the service stays in place.
            services.TryAddScoped<IActionFlowDataCollectionService, ActionFlowDataCollectionService>();
            return services;
        }
    }
}
