/*
 * Writes one Disassociate tracking record per related record when a configured relationship is
 * removed. The configuration maps relationship schema names to the codes stored in the record. The
 * call is ignored unless Relationship, Target and a non-empty RelatedEntities are all present.
 */
using Microsoft.Xrm.Sdk;
using System;
using Microsoft.Crm.Sdk.Messages;
using System.Collections.Generic;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class DisassociateTracking : TrackingBase
    {
        private Dictionary<string, Int32> _relationships;

        public DisassociateTracking(String unsecureConfig, String secureConfig)
        {
            _relationships = new Configuration(unsecureConfig);
        }

        protected override void ExecuteInternal(IServiceProvider service, IPluginExecutionContext context)
        {
            ParameterCollection input = context.InputParameters;

            if (!input.Contains("Relationship") || !input.Contains("Target") || !input.Contains("RelatedEntities"))
                return;

            Relationship relationship = input["Relationship"] as Relationship;
            EntityReference target = input["Target"] as EntityReference;
            EntityReferenceCollection relatedEntities = input["RelatedEntities"] as EntityReferenceCollection;

            if (relationship == null || target == null || relatedEntities == null || relatedEntities.Count == 0)
                return;

            Int32 objectTypeCode;

            if (!_relationships.TryGetValue(relationship.SchemaName, out objectTypeCode))
                return;

            var targetId = target.Id;

            // Each pair is written as two ids, led by the one whose entity name plus 'id' sorts
            // first, so the order does not depend on which side was the target. Target account
            // with related contact gives 'accountId,contactId', and target contact with related
            // account gives the same. Only the first related entity's name decides the order for
            // all of them.
            if (String.Compare(target.LogicalName + "id", relatedEntities[0].LogicalName + "id") <= 0)
                foreach (var re in relatedEntities)
                    CreateTrackingRecord(service, Action.Disassociate, objectTypeCode, targetId.ToString() + "," + re.Id.ToString());
            else
                foreach (var re in relatedEntities)
                    CreateTrackingRecord(service, Action.Disassociate, objectTypeCode, re.Id.ToString() + "," + targetId.ToString());
        }
    }
}
