/*
 * Runs on creation of a chat post and passes its topic, its own id and the post entity to the
 * inherited SendPushNotifications; posts without a topic reference are skipped.
 */
using Microsoft.Xrm.Sdk;

namespace MobileCrm.Server.Plugins.Chat
{
    public class PostCreate : ChatBase
    {
        protected override void ExecuteInternal(IOrganizationService organization, IPluginExecutionContext context, Entity target)
        {
            if (context.PrimaryEntityName != "renvaren_chatpost")
                return;

            if (!target.Attributes.TryGetValue("renvaren_chattopicid", out object value))
                return;

            var topicId = ((EntityReference)value).Id;

            SendPushNotifications(organization, context.OrganizationId, topicId, target.Id, target);
        }
    }
}
