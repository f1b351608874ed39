/*
 * Builds the plugin's services from the host's service provider: the execution context, the
 * tracing service, and an organization service acting as the calling user. It can also build a
 * second organization service that is not tied to that user.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TORLANOR.ZENVETO.Plugins.CustomerLocationHistory
{
    class CrmService
    {
        public IOrganizationService Service { get; }
        public ITracingService Tracing { get; }
        public IPluginExecutionContext Context { get; }
        public IOrganizationService SystemService { get; }

        public CrmService(IServiceProvider serviceProvider, bool createSystemService = false)
        {
            Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            Service = serviceFactory.CreateOrganizationService(Context.UserId);
            Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // A null user id gives a service that runs as the system user. When the flag is false,
            // SystemService stays null, so any caller that writes through it must pass true.
            SystemService = createSystemService ? serviceFactory.CreateOrganizationService(null) : null;
        }
    }
}
