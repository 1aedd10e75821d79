/*
 * Common plugin entry for the tracking plugins: Execute fetches the execution context and passes
 * it with the service provider to the subclass. The subclass then calls CreateTrackingRecord to
 * add a renvaren_mobiletracking row.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace MobileCrm.Server.Plugins.Tracking
{
    public abstract class TrackingBase : IPlugin
    {
        /// <summary>
        /// Stored as its integer value in renvaren_action, so these numbers must stay as they are
        /// for records already written.
        /// </summary>
        protected enum Action
        {
            Delete = 0,
            Disassociate = 1,
            Update = 2
        }

        protected abstract void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context);

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ExecuteInternal(serviceProvider, context);
        }

        protected void CreateTrackingRecord(IServiceProvider service, Action action, Int32 objectTypeCode, String tracking)
        {
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)service.GetService(typeof(IOrganizationServiceFactory));
            // A null user id asks the factory for a service running as the system user rather than
            // the calling user.
            IOrganizationService organization = serviceFactory.CreateOrganizationService(null);

            Entity target = new Entity("renvaren_mobiletracking");
            target["renvaren_mobiletrackingid"] = Guid.NewGuid();
            target["renvaren_action"] = (int)action;
            target["renvaren_objecttypecode"] = objectTypeCode;
            target["renvaren_tracking"] = tracking;

            organization.Create(target);
        }
    }
}
