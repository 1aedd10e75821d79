/*
 * Writes a Disassociate tracking record for a message whose primary entity name plus 'item' is a
 * configured key; for example, entity x is looked up as 'xitem'.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class RemoveItemTracking : TrackingBase
    {
        private Dictionary<string, Int32> _relationships;

        public RemoveItemTracking(String unsecureConfig, String secureConfig)
        {
            _relationships = new Configuration(unsecureConfig);
        }

        protected override void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context)
        {
            String key = context.PrimaryEntityName + "item";

            Int32 objectTypeCode;

            if (!_relationships.TryGetValue(key, out objectTypeCode))
                return;

            //expected input parameters are: item ID and group/questionnaire Id
            if (context.InputParameters.Count != 2)
                return;

            // Every parameter value must be a Guid or the cast throws. The two ids are written in
            // the order the parameter collection enumerates them, as 'firstId,secondId'.
            List<Guid> trackingIds = new List<Guid>();

            foreach (var input in context.InputParameters)
                trackingIds.Add((Guid)input.Value);

            CreateTrackingRecord(service, Action.Disassociate, objectTypeCode, $"{trackingIds[0]},{trackingIds[1]}");
        }
    }
}
