using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using MobileCrm.Server.Plugins.Example;
using MobileCrm.Server.Plugins.Tracking;
using Xunit;

namespace MobileCrm.Server.Plugins.Tests
{
    /// <summary>
    /// The tracking plug-ins, registered as the example registers them, through the CRM stand-in.
    /// </summary>
    public class TrackingTests
    {
        private readonly Crm.Organization _organization = Program.CreateOrganization();
        private readonly IOrganizationService _service;

        public TrackingTests()
        {
            _service = _organization.CreateOrganizationService(null);
        }

        /// <summary>
        /// The asserts compare lists in order, so they rely on the records coming back in the order
        /// they were created.
        /// </summary>
        private List<(int Action, int ObjectTypeCode, string Tracking)> Tracking()
        {
            var query = new QueryExpression("renvaren_mobiletracking") { ColumnSet = new ColumnSet(true) };
            return _service.RetrieveMultiple(query).Entities
                .Select(e => ((int)e["renvaren_action"], (int)e["renvaren_objecttypecode"], (string)e["renvaren_tracking"]))
                .ToList();
        }

        [Fact]
        public void DeleteOfAConfiguredEntityIsTracked()
        {
            var accountId = _service.Create(new Entity("account") { ["name"] = "Contoso" });
            _service.Delete("account", accountId);

            // A configured delete is recorded with action 0, the entity's code, and the record id
            // as text.
            Assert.Equal(new[] { (0, 1, accountId.ToString()) }, Tracking());
        }

        [Fact]
        public void DeleteOfAnEntityNotConfiguredIsNotTracked()
        {
            // A team delete leaves no tracking record.
            _service.Delete("team", _service.Create(new Entity("team")));

            Assert.Empty(Tracking());
        }

        [Fact]
        public void OnlyAnUpdateThatSetsTheOwnerIsTracked()
        {
            var contactId = _service.Create(new Entity("contact"));
            // Changing another attribute leaves no record. Only an update whose target carries
            // ownerid is tracked, with action 2.
            _service.Update(new Entity("contact", contactId) { ["fullname"] = "John Doe" });
            Assert.Empty(Tracking());

            _service.Update(new Entity("contact", contactId) { ["ownerid"] = new EntityReference("systemuser", Guid.NewGuid()) });
            Assert.Equal(new[] { (2, 2, contactId.ToString()) }, Tracking());
        }

        [Fact]
        public void DisassociateGivesTheSameIdPairFromEitherSide()
        {
            var relationship = new Relationship("renvaren_chattopic_chatuser");
            var topic = new EntityReference("renvaren_chattopic", _service.Create(new Entity("renvaren_chattopic")));
            var user = new EntityReference("renvaren_chatuser", _service.Create(new Entity("renvaren_chatuser")));
            _service.Associate(topic.LogicalName, topic.Id, relationship, new EntityReferenceCollection { user });

            // Disassociating from the topic side and from the chat user side both record the topic
            // id first and the chat user id second, joined by a comma.
            _service.Disassociate(topic.LogicalName, topic.Id, relationship, new EntityReferenceCollection { user });
            _service.Disassociate(user.LogicalName, user.Id, relationship, new EntityReferenceCollection { topic });

            var pair = $"{topic.Id},{user.Id}";
            Assert.Equal(new[] { (1, 10005, pair), (1, 10005, pair) }, Tracking());
        }

        [Fact]
        public void DisassociateOnARelationshipNotConfiguredIsNotTracked()
        {
            var account = _service.Create(new Entity("account"));
            var related = new EntityReferenceCollection { new EntityReference("contact", _service.Create(new Entity("contact"))) };

            // A disassociation on this relationship leaves no record.
            _service.Disassociate("account", account, new Relationship("account_contacts"), related);

            Assert.Empty(Tracking());
        }

        [Fact]
        public void RemoveItemActionIsTrackedAsItemAndGroup()
        {
            Guid itemId = Guid.NewGuid(), groupId = Guid.NewGuid();

            // The action's ItemId and GroupId inputs are recorded as the item id, a comma, then
            // the group id.
            _service.Execute(new OrganizationRequest(Program.RemoveItemAction) { ["ItemId"] = itemId, ["GroupId"] = groupId });

            Assert.Equal(new[] { (1, 10013, $"{itemId},{groupId}") }, Tracking());
        }

        [Fact]
        public void EachStepKeepsItsOwnConfiguration()
        {
            // Extra steps with other configurations are registered before acting. The results must
            // still equal those of the example's own steps, so no step picks up another step's
            // configuration.
            _organization.RegisterStep("Update", "team", new UpdateTracking("team,9", null));
            _organization.RegisterStep("Disassociate", "account", new DisassociateTracking("account_contacts,20", null));
            _organization.RegisterStep("renvaren_RemoveGroupItem", "renvaren_questiongroup", new RemoveItemTracking("renvaren_questiongroupitem,10014", null));
            var contactId = _service.Create(new Entity("contact"));
            var user = new EntityReference("renvaren_chatuser", _service.Create(new Entity("renvaren_chatuser")));
            var topic = _service.Create(new Entity("renvaren_chattopic"));
            Guid itemId = Guid.NewGuid(), groupId = Guid.NewGuid();

            _service.Update(new Entity("contact", contactId) { ["ownerid"] = new EntityReference("systemuser", Guid.NewGuid()) });
            _service.Disassociate("renvaren_chattopic", topic, new Relationship("renvaren_chattopic_chatuser"), new EntityReferenceCollection { user });
            _service.Execute(new OrganizationRequest(Program.RemoveItemAction) { ["ItemId"] = itemId, ["GroupId"] = groupId });

            // $"{topic}" formats the Guid itself, and the disassociation was done from the topic
            // side.
            Assert.Equal(new[] { (2, 2, contactId.ToString()), (1, 10005, $"{topic},{user.Id}"), (1, 10013, $"{itemId},{groupId}") }, Tracking());
        }

        [Fact]
        public void QuestionnaireDeletesAreTrackedWithTheirObjectTypeCode()
        {
            // Each entity is created and deleted in turn, in this order, so the three tracking
            // records line up with ids[0], ids[1] and ids[2].
            var ids = new[] { "renvaren_questionnaire", "renvaren_questiongroup", "renvaren_question" }
                .Select(entity => { var id = _service.Create(new Entity(entity)); _service.Delete(entity, id); return id.ToString(); })
                .ToArray();

            Assert.Equal(new[] { (0, 10010, ids[0]), (0, 10011, ids[1]), (0, 10012, ids[2]) }, Tracking());
        }
    }
}
