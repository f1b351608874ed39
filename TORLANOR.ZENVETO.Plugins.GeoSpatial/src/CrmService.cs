/*
 * Gathers the three services a plugin needs, reading each from the plugin's service provider once
 * at construction and exposing it read-only to ExecuteInternal and its helpers.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TORLANOR.ZENVETO.Plugins.GeoSpatial
{
    class CrmService
    {

        public IOrganizationService Service { get; }
        public ITracingService Tracing { get; }
        public IPluginExecutionContext Context { get; }

        /// <summary>
        /// Constructor, creates the context, organization service, and tracing object
        /// </summary>
        public CrmService(IServiceProvider serviceProvider)
        {
            Context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Context has to be assigned first, because the organization service is created for
            // the context's user, so its calls run as that user.
            Service = serviceFactory.CreateOrganizationService(Context.UserId);
            Tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
        }
    }
}
