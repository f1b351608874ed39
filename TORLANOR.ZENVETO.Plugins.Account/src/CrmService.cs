/*
 * Gathers the plugin execution context, the tracing service and an organization service acting as
 * the calling user from the service provider, plus an optional second organization service created
 * with a null user id.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TORLANOR.ZENVETO.Plugins.Account
{
    internal class CrmService
    {
        public IOrganizationService Service { get; }
        public ITracingService Tracing { get; }
        public IPluginExecutionContext Context { get; }
        public IOrganizationService SystemService { get; }

        public CrmService(IServiceProvider serviceProvider, bool createSystemService = false)
        {
            Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            Service = factory.CreateOrganizationService(Context.UserId);
            Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Passing null creates a service that runs as the system user; when the flag is false
            // this property stays null, so a plugin must ask for it before using SystemService.
            SystemService = createSystemService ? factory.CreateOrganizationService(null) : null;
        }
    }
}
