/*
 * Writes an Update tracking record, holding the record id, when an update of a configured entity
 * carries ownerid in its Target. Entity names and object type codes come from the unsecure
 * configuration. Other entities, updates that leave ownerid out, or a Target that is not an Entity
 * produce nothing.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class UpdateTracking : TrackingBase
    {
        private Dictionary<string, Int32> _entities;

        public UpdateTracking(String unsecureConfig, String secureConfig)
        {
            _entities = new Configuration(unsecureConfig);
        }

        protected override void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context)
        {
            Int32 objectTypeCode;

            if (!_entities.TryGetValue(context.PrimaryEntityName, out objectTypeCode))
                return;

            ParameterCollection input = context.InputParameters;

            if (!input.Contains("Target"))
                return;

            Entity target = input["Target"] as Entity;

            if (target == null || !target.Contains("ownerid"))
                return;

            CreateTrackingRecord(service, Action.Update, objectTypeCode, target.Id.ToString());
        }
    }
}
