/*
 * Writes a Delete tracking record, holding the deleted record's id, when a record of a configured
 * entity is deleted. The unsecure configuration lists entity names with their object type codes.
 * Unlisted entities, or messages whose Target is missing or not an EntityReference, produce
 * nothing.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class DeleteTracking : TrackingBase
    {
        private Dictionary<string, Int32> _entities;

        public DeleteTracking(String unsecureConfig, String secureConfig)
        {
            _entities = new Configuration(unsecureConfig);
        }

        protected override void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context)
        {
            Int32 objectTypeCode;

            if (_entities.TryGetValue(context.PrimaryEntityName, out objectTypeCode))
            {
                ParameterCollection input = context.InputParameters;

                if (!input.Contains("Target"))
                    return;

                EntityReference target = input["Target"] as EntityReference;

                if (target == null)
                    return;

                CreateTrackingRecord(service, Action.Delete, objectTypeCode, target.Id.ToString());
            }
        }
    }
}
