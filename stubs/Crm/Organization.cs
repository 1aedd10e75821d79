// A plain stand-in for the Dynamics CRM server: one in-memory organization with only what the
// project's code calls, doing that work for real. It keeps the records, answers the organization
// service, runs the plug-in steps registered on each message as CRM does after the operation, and
// runs a workflow step on a record.
using System;
using System.Activities;
using System.Collections.Generic;
using System.Net;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace Crm
{
    public class Organization : IOrganizationServiceFactory
    {
        private readonly List<(string Message, string Entity, IPlugin Plugin)> _steps = new List<(string, string, IPlugin)>();
        internal readonly Dictionary<string, Dictionary<Guid, Entity>> Tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        internal readonly Dictionary<string, EntityMetadata> Metadata = new Dictionary<string, EntityMetadata>();

        /// <summary>
        /// The code posts to the push service's fixed address; it goes to the address in the
        /// setting PUSH_SERVICE_URL instead, where stubs/PushService listens, so that nothing
        /// leaves this machine.
        /// </summary>
        static Organization()
        {
            WebRequest.RegisterPrefix("https://svc.renvaren.net/", new PushServiceRoute());
        }

        private class PushServiceRoute : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var pushService = new Uri(Environment.GetEnvironmentVariable("PUSH_SERVICE_URL") ?? "http://127.0.0.1:5080/");
                return WebRequest.CreateHttp(new Uri(pushService, uri.PathAndQuery));
            }
        }

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// The user that a service created for no user runs as.
        /// </summary>
        public Guid SystemUserId { get; } = Guid.NewGuid();

        /// <summary>
        /// The entity's metadata, as its customization gives it; the primary id is &lt;entity&gt;id.
        /// </summary>
        public void RegisterEntity(string logicalName, int objectTypeCode, string primaryNameAttribute)
        {
            var metadata = new EntityMetadata { LogicalName = logicalName };
            // CRM alone fills these: the SDK's setters are internal.
            typeof(EntityMetadata).GetProperty("ObjectTypeCode").SetValue(metadata, (int?)objectTypeCode);
            typeof(EntityMetadata).GetProperty("PrimaryIdAttribute").SetValue(metadata, logicalName + "id");
            typeof(EntityMetadata).GetProperty("PrimaryNameAttribute").SetValue(metadata, primaryNameAttribute);
            Metadata[logicalName] = metadata;
        }

        /// <summary>
        /// A plug-in step on a message and a primary entity; a null entity is any entity. For a
        /// custom action, the entity is the one the action is defined for.
        /// </summary>
        public void RegisterStep(string message, string primaryEntityName, IPlugin plugin)
        {
            _steps.Add((message, primaryEntityName, plugin));
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new OrganizationService(this, userId ?? SystemUserId, userId ?? SystemUserId);
        }

        /// <summary>
        /// Runs a workflow step on a record as a user, with the step's inputs by name.
        /// </summary>
        public void RunWorkflow(CodeActivity activity, EntityReference record, Guid userId, IDictionary<string, object> inputs)
        {
            var invoker = new WorkflowInvoker(activity);
            invoker.Extensions.Add(new WorkflowContext
            {
                PrimaryEntityName = record.LogicalName,
                PrimaryEntityId = record.Id,
                UserId = userId,
                InitiatingUserId = userId,
                OrganizationId = Id,
                OperationId = Guid.NewGuid(),
            });
            invoker.Extensions.Add(new ServiceFactory(this, userId));
            invoker.Invoke(inputs);
        }

        /// <summary>
        /// Calls every step registered on the message and entity, post-operation, and tells how
        /// many ran. A null entity name is a custom action, which takes the entity of its step.
        /// </summary>
        internal int RunSteps(string message, string entityName, Guid entityId, ParameterCollection input, Guid userId, Guid initiatingUserId)
        {
            var operationId = Guid.NewGuid();
            var ran = 0;
            foreach (var step in _steps.ToArray())
            {
                if (step.Message != message || (entityName != null && step.Entity != null && step.Entity != entityName))
                    continue;
                var context = new PluginExecutionContext
                {
                    MessageName = message,
                    PrimaryEntityName = entityName ?? step.Entity ?? "none",
                    PrimaryEntityId = entityId,
                    OrganizationId = Id,
                    OperationId = operationId,
                    UserId = userId,
                    InitiatingUserId = initiatingUserId,
                    InputParameters = input,
                };
                step.Plugin.Execute(new ServiceProvider(context, new ServiceFactory(this, initiatingUserId)));
                ran++;
            }
            return ran;
        }
    }
}
