// Stands in for Dataverse: the execution context, tracing and service provider handed to a plug-in.
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace Dataverse
{
    public class ServiceProvider : IServiceProvider, IOrganizationServiceFactory
    {
        public PluginContext Context { get; } = new PluginContext();
        public OrganizationService Service { get; } = new OrganizationService();
        public TracingService Tracing { get; } = new TracingService();

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
                return Context;
            if (serviceType == typeof(IOrganizationServiceFactory))
                return this;
            if (serviceType == typeof(ITracingService))
                return Tracing;
            return null;
        }

        /// <summary>
        /// Every user id, and null for the system user, gets the same in-memory service.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return Service;
        }
    }

    public class TracingService : ITracingService
    {
        public List<string> Lines { get; } = new List<string>();

        public void Trace(string format, params object[] args)
        {
            Lines.Add(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class PluginContext : IPluginExecutionContext
    {
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public int Depth { get; set; } = 1;
        /// <summary>
        /// Stage stays 0 unless a caller sets it, while Dataverse always gives the step's
        /// registered stage, such as 10, 20 or 40.
        /// </summary>
        public int Stage { get; set; }
        public Guid UserId { get; set; } = Guid.NewGuid();
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();

        public int Mode => 0;
        public int IsolationMode => 2;
        public Guid? RequestId => null;
        public string SecondaryEntityName => "none";
        public Guid InitiatingUserId => UserId;
        public Guid BusinessUnitId => Guid.Empty;
        public Guid OrganizationId => Guid.Empty;
        public string OrganizationName => "stand-in";
        /// <summary>
        /// Always Guid.Empty here, while Dataverse gives the id of the record the message acts on.
        /// </summary>
        public Guid PrimaryEntityId => Guid.Empty;
        public EntityReference OwningExtension => null;
        public Guid CorrelationId => Guid.Empty;
        public bool IsExecutingOffline => false;
        public bool IsOfflinePlayback => false;
        public bool IsInTransaction => true;
        public Guid OperationId => Guid.Empty;
        /// <summary>
        /// A new time on every read, unlike Dataverse, where it is fixed for the operation.
        /// </summary>
        public DateTime OperationCreatedOn => DateTime.UtcNow;
        public IPluginExecutionContext ParentContext => null;
    }
}
