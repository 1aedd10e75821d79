// Part of the CRM stand-in (see Organization.cs): what CRM hands a plug-in or a workflow step.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Crm
{
    internal class ExecutionContext : IExecutionContext
    {
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        /// <summary>
        /// Operations started by a step also get 1 here, unlike CRM, which counts the depth up for
        /// each nested call.
        /// </summary>
        public int Depth { get; set; } = 1;
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; } = "none";
        public ParameterCollection InputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; set; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; set; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; set; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; set; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
    }

    internal class PluginExecutionContext : ExecutionContext, IPluginExecutionContext
    {
        /// <summary>
        /// Only this post-operation stage is ever used; CRM also runs pre-validation (10) and
        /// pre-operation (20) steps.
        /// </summary>
        public int Stage { get; set; } = 40; // post-operation
        public IPluginExecutionContext ParentContext { get; set; }
    }

    internal class WorkflowContext : ExecutionContext, IWorkflowContext
    {
        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
        public IWorkflowContext ParentContext { get; set; }
    }

    internal class ServiceProvider : IServiceProvider
    {
        private readonly object[] _services;

        public ServiceProvider(params object[] services)
        {
            _services = services;
        }

        public object GetService(Type serviceType)
        {
            return _services.FirstOrDefault(serviceType.IsInstanceOfType);
        }
    }

    /// <summary>
    /// The factory handed to a step: its services keep the user who started the operation as the
    /// initiating user; no user means the system user.
    /// </summary>
    internal class ServiceFactory : IOrganizationServiceFactory
    {
        private readonly Organization _organization;
        private readonly Guid _initiatingUserId;

        public ServiceFactory(Organization organization, Guid initiatingUserId)
        {
            _organization = organization;
            _initiatingUserId = initiatingUserId;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new OrganizationService(_organization, userId ?? _organization.SystemUserId, _initiatingUserId);
        }
    }
}
