/*
 * Base for delete plugins that need no configuration: the object type code comes from the entity's
 * metadata, and the deleted record's id is written as a Delete tracking record.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;

namespace MobileCrm.Server.Plugins.Tracking
{
    public abstract class PostDeleteBase : TrackingBase
    {
        /// <summary>
        /// -1 means not yet looked up; once set, later executions on the same instance skip the
        /// metadata request.
        /// </summary>
        private int _objectTypeCode = -1;

        protected override void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context)
        {
            if (_objectTypeCode == -1)
                _objectTypeCode = GetObjectTypeCode(service, context);

            var paramCollection = context.InputParameters;
            EntityReference target = paramCollection.Contains("Target") ? paramCollection["Target"] as EntityReference : null;

            if (target != null)
            {
                CreateTrackingRecord(service, Action.Delete, _objectTypeCode, target.Id.ToString());
            }
        }

        protected int GetObjectTypeCode(IServiceProvider service, IPluginExecutionContext context)
        {
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)service.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService organization = serviceFactory.CreateOrganizationService(null);

            // Metadata is read for the message's primary entity, so each subclass reports the code
            // of whichever entity it runs on.
            OrganizationRequest request = new RetrieveEntityRequest { LogicalName = context.PrimaryEntityName };
            RetrieveEntityResponse response = (RetrieveEntityResponse)organization.Execute(request);

            return response.EntityMetadata.ObjectTypeCode.Value;
        }
    }
}
