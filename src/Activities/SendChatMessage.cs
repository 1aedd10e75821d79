/*
 * Posts a chat message from a workflow step to a chat topic. The topic comes from the Topic input
 * if given; otherwise it is looked up through ChatService for either a lookup attribute on the
 * primary record, named by Target, or the primary record itself. The message then has its tags
 * replaced and is sent as the initiating user's chat user. A null message or an unresolved topic
 * sends nothing.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using MobileCrm.Server.Plugins.Chat;

namespace MobileCrm.Server.Plugins.Activities
{
    public class SendChatMessage : CodeActivity
    {
        [Input("Message")]
        [RequiredArgument]
        public InArgument<string> Message { get; set; }

        [Input("Topic")]
        [ReferenceTarget("renvaren_chattopic")]
        public InArgument<EntityReference> Topic { get; set; }

        [Input("Target")]
        public InArgument<string> Target { get; set; }

        protected override void Execute(CodeActivityContext executionContext)
        {
            var context = executionContext.GetExtension<IWorkflowContext>();
            // The service acts as context.UserId, but the chat user and topic lookup below use
            // InitiatingUserId.
            var orgService = executionContext.GetExtension<IOrganizationServiceFactory>().CreateOrganizationService(context.UserId);
            var chatService = new ChatService(orgService);
            EntityReference topicRecord = null;
            var topic = Topic.Get(executionContext);
            if (topic == null)
            {
                var attributeName = Target.Get(executionContext);
                if (!string.IsNullOrEmpty(attributeName))
                {
                    // Only the column named by Target is fetched.
                    var record = orgService.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(attributeName));
                    if (record.Contains(attributeName))
                    {
                        // A set lookup becomes the record the topic is found for; an empty one
                        // leaves topicRecord null, and then nothing is sent rather than failing.
                        if (record[attributeName] != null)
                        {
                            topicRecord = record[attributeName] as EntityReference;
                            // A set value that is not a lookup, such as a text field, fails the
                            // cast and throws here.
                            if (topicRecord == null)
                                throw new InvalidOperationException($"Invalid attribute type '{attributeName}'. Expected type is Lookup.");
                        }
                    }
                    else throw new InvalidOperationException($"Entity attribute '{attributeName}' not found.");
                }
                else
                {
                    // With neither Topic nor Target, the topic is found for the workflow's own
                    // record.
                    topicRecord = new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId);
                }
            }
            var message = Message.Get(executionContext);
            if (topic != null || topicRecord != null)
            {
                if (message != null)
                {
                    var chatUser = chatService.GetChatUser(context.InitiatingUserId);
                    if (topic == null)
                        topic = chatService.GetChatTopic(topicRecord, context.InitiatingUserId, chatUser);
                    if (topic != null)
                    {
                        // Literal backslash-n pairs in the input become real line breaks.
                        message = message.Replace("\\n", "\n");
                        message = chatService.ReplaceTag(message, "{entity}", context.PrimaryEntityName, context.PrimaryEntityId, null);
                        message = chatService.ReplaceTag(message, "{user}", chatUser.LogicalName, chatUser.Id, null);
                        // The send time is stamped in UTC at this moment.
                        chatService.SendMessage(topic, message, DateTime.UtcNow, chatUser);
                    }
                }
            }
        }
    }
}
