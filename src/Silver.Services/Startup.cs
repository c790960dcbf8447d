using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Silver.Services.ActionFlow;
using Silver.Services.ActionFlow.Converters;
using Silver.Services.Authorizations;

namespace Silver.Services
{
    public static class Startup
    {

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
        }

        public static IServiceCollection AddActionFlowCompiler(this IServiceCollection services)
        {
            services.TryAddSingleton<IActionFlowYamlSerializer, ActionFlowYamlSerializer>();
            services.TryAddSingleton<IActionFlowIdGenerator, GuidActionFlowIdGenerator>();
            services.TryAddSingleton<IActionFlowCompilerErrorLogger, ActionFlowCompilerErrorLogger>();
            services.TryAddSingleton<IActionFlowTrainingSanitizer, DefaultActionFlowTrainingSanitizer>();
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
            services.TryAddSingleton<IActionFlowCompiler, ActionFlowCompiler>();
            return services;
        }

        private static void Add<TConverter>(IServiceCollection services) where TConverter : class, IActionFlowNodeConverter
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IActionFlowNodeConverter, TConverter>());
        }

        public static IServiceCollection AddActionFlowDataCollection(this IServiceCollection services)
        {
            services.AddActionFlowCompiler();
            services.AddHttpContextAccessor();
            services.AddHttpClient("SilverAIDataCollection");
            services.TryAddScoped<IActionFlowDataCollectionService, ActionFlowDataCollectionService>();
            return services;
        }
    }
}
