/*
 * Wraps the three services a plugin pulls from the service provider, so handlers get the execution
 * context, an organization service and tracing from one object.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TORLANOR.ZENVETO.Plugins.Opportunity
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
            // Calls made through Service run as the user named by the context's UserId.
            Service = factory.CreateOrganizationService(Context.UserId);
            Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
        }
    }
}
