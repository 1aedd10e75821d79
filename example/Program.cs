// The start: plays the host's part against the CRM stand-in of stubs/Crm. It registers the
// entities and each plug-in of the assembly as a CRM administrator would, then makes one
// operation for each job and prints what came of it. Pushes go to the push service stand-in
// (stubs/PushService), which prints each batch.
using System;
using System.Collections.Generic;
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using MobileCrm.Server.Plugins.Activities;
using MobileCrm.Server.Plugins.Chat;
using MobileCrm.Server.Plugins.Tracking;

namespace MobileCrm.Server.Plugins.Example
{
    /// <summary>
    /// Runs each scenario in turn against one in-memory organization; each service call runs, after
    /// its operation, the steps registered in CreateOrganization.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The custom action, defined for questionnaires, that removes an item from a group.
        /// </summary>
        public const string RemoveItemAction = "renvaren_RemoveItem";

        public static Organization CreateOrganization()
        {
            var organization = new Organization();
            organization.RegisterEntity("account", 1, "name");
            organization.RegisterEntity("contact", 2, "fullname");
            organization.RegisterEntity("systemuser", 8, "fullname");
            organization.RegisterEntity("team", 9, "name");
            organization.RegisterEntity("renvaren_chatuser", 10001, "renvaren_name");
            organization.RegisterEntity("renvaren_chattopic", 10002, "renvaren_name");
            organization.RegisterEntity("renvaren_chatpost", 10003, "renvaren_name");
            organization.RegisterEntity("renvaren_chatcomment", 10004, "renvaren_name");
            organization.RegisterEntity("renvaren_questionnaire", 10010, "renvaren_name");
            organization.RegisterEntity("renvaren_questiongroup", 10011, "renvaren_name");
            organization.RegisterEntity("renvaren_question", 10012, "renvaren_name");

            // A step with a null entity runs on its message for every entity, in the order
            // registered, so this Delete tracking also runs on each questionnaire, group and
            // question delete below, ahead of that entity's own step; the 1 and 2 in its argument
            // match the type codes given to account and contact above.
            organization.RegisterStep("Delete", null, new DeleteTracking("account,1,contact,2", null));
            organization.RegisterStep("Update", null, new UpdateTracking("account,1,contact,2", null));
            organization.RegisterStep("Disassociate", null, new DisassociateTracking("renvaren_chattopic_chatuser,10005", null));
            // Execute passes no entity for a custom action, so this step's context gets
            // renvaren_questionnaire, the entity named here, as its primary entity, with an empty
            // id.
            organization.RegisterStep(RemoveItemAction, "renvaren_questionnaire", new RemoveItemTracking("renvaren_questionnaireitem,10013", null));
            organization.RegisterStep("Delete", "renvaren_questionnaire", new PostDeleteQuestionnaire());
            organization.RegisterStep("Delete", "renvaren_questiongroup", new PostDeleteQuestionGroup());
            organization.RegisterStep("Delete", "renvaren_question", new PostDeleteQuestion());
            organization.RegisterStep("Create", "renvaren_chatpost", new PostCreate());
            organization.RegisterStep("Create", "renvaren_chatcomment", new CommentCreate());
            return organization;
        }

        public static void Main()
        {
            var organization = CreateOrganization();
            // A null user makes the service run as the organization's system user, as both user
            // and initiating user, for every call made through it.
            var service = organization.CreateOrganizationService(null);
            var bobId = service.Create(new Entity("systemuser") { ["fullname"] = "Bob Stone" });

            var accountId = service.Create(new Entity("account") { ["name"] = "Contoso" });
            // The row is removed from its table before the Delete steps run, and they get an
            // EntityReference to the account as Target.
            service.Delete("account", accountId);

            var contactId = service.Create(new Entity("contact") { ["fullname"] = "John Doe" });
            // Update merges the one attribute into the stored row and stamps modifiedon, but hands
            // the Update steps this partial entity, not the full row, as Target.
            service.Update(new Entity("contact", contactId) { ["ownerid"] = new EntityReference("systemuser", bobId) });

            var topicId = service.Create(new Entity("renvaren_chattopic") { ["renvaren_name"] = "Contoso" });
            var members = new EntityReferenceCollection { new EntityReference("renvaren_chatuser", service.Create(new Entity("renvaren_chatuser"))) };
            // Associate stores one intersect row per member, holding renvaren_chattopicid and
            // renvaren_chatuserid; no step is registered on Associate, while Disassociate then
            // removes those rows and runs DisassociateTracking.
            service.Associate("renvaren_chattopic", topicId, new Relationship("renvaren_chattopic_chatuser"), members);
            service.Disassociate("renvaren_chattopic", topicId, new Relationship("renvaren_chattopic_chatuser"), members);

            // ItemId and GroupId become the registered step's input parameters; without a step of
            // this name Execute would throw NotSupportedException.
            service.Execute(new OrganizationRequest(RemoveItemAction) { ["ItemId"] = Guid.NewGuid(), ["GroupId"] = Guid.NewGuid() });

            // Each record is created and at once deleted, so each delete runs both the general
            // Delete tracking and that entity's post-delete step.
            foreach (var entity in new[] { "renvaren_questionnaire", "renvaren_questiongroup", "renvaren_question" })
                service.Delete(entity, service.Create(new Entity(entity)));

            // Chat: Ann's workflow posts on the account's topic, then to the private channel with
            // its owner, Bob, whose phone gets the post; Bob's comment reaches Ann's tablet.
            var annId = service.Create(new Entity("systemuser") { ["fullname"] = "Ann Lee" });
            service.Create(new Entity("renvaren_mobiledevice") { ["renvaren_ownerid"] = annId.ToString(), ["renvaren_pushid"] = "ann-tablet", ["renvaren_deviceos"] = "Android 14" });
            service.Create(new Entity("renvaren_mobiledevice") { ["renvaren_ownerid"] = bobId.ToString(), ["renvaren_pushid"] = "bob-phone", ["renvaren_deviceos"] = "iOS 17" });
            var account = new EntityReference("account", service.Create(new Entity("account") { ["name"] = "Fabrikam", ["ownerid"] = new EntityReference("systemuser", bobId) }));
            // Ann becomes user and initiating user of the services the step creates; the inputs
            // bind by name to the step's arguments.
            organization.RunWorkflow(new SendChatMessage(), account, annId, new Dictionary<string, object> { ["Message"] = "{user} won {entity}" });
            // The escaped backslash leaves a literal backslash and n in the text, not a line
            // break.
            organization.RunWorkflow(new SendChatMessage(), account, annId, new Dictionary<string, object> { ["Message"] = "Call them today\\nthanks", ["Target"] = "ownerid" });
            var posts = service.RetrieveMultiple(new QueryExpression("renvaren_chatpost") { ColumnSet = new ColumnSet(true) }).Entities;
            foreach (var post in posts)
                Console.WriteLine($"chat post: {post["renvaren_text"]}");
            var owner = new ChatService(service).GetChatUser(bobId);
            // Creating the comment runs CommentCreate; with fewer than two posts retrieved, the
            // index throws.
            service.Create(new Entity("renvaren_chatcomment") { ["renvaren_chatpostid"] = posts[1].ToEntityReference(), ["renvaren_chatuserid"] = owner, ["renvaren_text"] = "Will do" });

            // A notification to the account's owner, from a workflow on the account.
            organization.RunWorkflow(new SendEntityNotification(), account, annId, new Dictionary<string, object>
            {
                ["Message"] = "{entity} needs a call",
                ["Category"] = "accounts",
                ["User"] = new EntityReference("systemuser", bobId),
            });

            var tracking = service.RetrieveMultiple(new QueryExpression("renvaren_mobiletracking") { ColumnSet = new ColumnSet(true) });
            foreach (var record in tracking.Entities)
                Console.WriteLine($"tracking: action {record["renvaren_action"]}, object type {record["renvaren_objecttypecode"]}, {record["renvaren_tracking"]}");
        }
    }
}
