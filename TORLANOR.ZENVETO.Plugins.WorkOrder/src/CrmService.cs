/*
 * Pulls the plugin execution context, an organization service and the tracing service out of the
 * service provider once, so plugin code can share them through one object.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;

namespace TORLANOR.ZENVETO.Plugins.WorkOrder
{
    class CrmService
    {
        public IOrganizationService Service { get; }
        public ITracingService Tracing { get; }
        public IPluginExecutionContext Context { get; }

        public CrmService(IServiceProvider serviceProvider)
        {
            Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through Service run under the UserId taken from the execution context.
            Service = factory.CreateOrganizationService(Context.UserId);
            Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
        }
    }
}
