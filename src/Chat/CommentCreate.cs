/*
 * Runs on creation of a chat comment: it reads the comment's post, looks up that post's topic, and
 * hands topic, post id and the comment entity to the inherited SendPushNotifications. It returns
 * silently when the entity differs, the post reference is absent or the post has no topic.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace MobileCrm.Server.Plugins.Chat
{
    public class CommentCreate : ChatBase
    {
        protected override void ExecuteInternal(IOrganizationService organization, IPluginExecutionContext context, Entity target)
        {
            if (context.PrimaryEntityName != "renvaren_chatcomment")
                return;

            if (!target.Attributes.TryGetValue("renvaren_chatpostid", out object value))
                return;

            var postId = ((EntityReference)value).Id;

            Entity postEntity = organization.Retrieve("renvaren_chatpost", postId, new ColumnSet("renvaren_chattopicid"));

            if (postEntity == null || !postEntity.Attributes.TryGetValue("renvaren_chattopicid", out value))
                return;

            var topicId = ((EntityReference)value).Id;

            SendPushNotifications(organization, context.OrganizationId, topicId, postId, target);
        }
    }
}
