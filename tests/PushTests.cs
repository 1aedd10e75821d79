/*
 * Shared base for the tests that push. PushFixture starts one PushServer on a free loopback port,
 * shared by every class in the push collection, and each test instance gets a fresh organization
 * built as the example builds it. Helpers create users, chat users, devices, accounts and topics
 * through the organization service, and run activities through Organization.RunWorkflow. Batches
 * keeps only the batches whose organization line matches this instance, because the server holds
 * every batch from every test.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using MobileCrm.Server.Plugins.Chat;
using MobileCrm.Server.Plugins.Example;
using PushService;
using Xunit;

namespace MobileCrm.Server.Plugins.Tests
{
    /// <summary>
    /// One push service stand-in on a free loopback port for every test that pushes.
    /// </summary>
    public class PushFixture : IDisposable
    {
        public PushServer Server { get; }

        public PushFixture()
        {
            // Binding port 0 lets the system pick a free port. The probe is then stopped so the
            // push server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Environment.SetEnvironmentVariable("PUSH_SERVICE_URL", url);
            Server = new PushServer(url);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit gives every class in this collection the one PushFixture and runs those classes one
    /// after another. They therefore share the server and the environment variable.
    /// </summary>
    [CollectionDefinition("push")]
    public class PushCollection : ICollectionFixture<PushFixture>
    {
    }

    /// <summary>
    /// An organization set up as the example sets it up, and the batches pushed for it.
    /// </summary>
    [Collection("push")]
    public abstract class PushTests
    {
        private readonly PushServer _push;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own organization and
        /// organization id.
        /// </summary>
        protected readonly Organization Organization = Program.CreateOrganization();
        protected readonly IOrganizationService Service;

        protected PushTests(PushFixture fixture)
        {
            _push = fixture.Server;
            Service = Organization.CreateOrganizationService(null);
        }

        protected string[][] Batches()
        {
            // Index 1 of a batch holds the organization id.
            return _push.Batches.Where(batch => batch[1] == Organization.Id.ToString()).ToArray();
        }

        protected List<Entity> Records(string entityName)
        {
            return Service.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();
        }

        protected Guid User(string name)
        {
            return Service.Create(new Entity("systemuser") { ["fullname"] = name });
        }

        protected EntityReference ChatUser(Guid userId)
        {
            return new ChatService(Service).GetChatUser(userId);
        }

        /// <summary>
        /// The owner is stored as the user id in text. Setting modifiedon back by daysAgo lets a
        /// test make a device old.
        /// </summary>
        protected void Device(Guid ownerId, string pushId, string os, int daysAgo = 0, string voipToken = null)
        {
            Service.Create(new Entity("renvaren_mobiledevice")
            {
                ["renvaren_ownerid"] = ownerId.ToString(),
                ["renvaren_pushid"] = pushId,
                ["renvaren_deviceos"] = os,
                ["renvaren_voiptoken"] = voipToken,
                ["modifiedon"] = DateTime.UtcNow.AddDays(-daysAgo),
            });
        }

        protected EntityReference Account(string name, Guid ownerId)
        {
            return new EntityReference("account", Service.Create(new Entity("account") { ["name"] = name, ["ownerid"] = new EntityReference("systemuser", ownerId) }));
        }

        /// <summary>
        /// Every topic is named Sales, the name that shows at index 8 of chat batches. Null
        /// regarding values make a topic about no record.
        /// </summary>
        protected EntityReference Topic(string regardingEntity, string regardingId, params EntityReference[] members)
        {
            var topic = new EntityReference("renvaren_chattopic", Service.Create(new Entity("renvaren_chattopic")
            {
                ["renvaren_name"] = "Sales",
                ["renvaren_regardingobjectentity"] = regardingEntity,
                ["renvaren_regardingobjectid"] = regardingId,
            }));
            Service.Associate(topic.LogicalName, topic.Id, new Relationship("renvaren_chattopic_chatuser"), new EntityReferenceCollection(members));
            return topic;
        }

        protected void Run(CodeActivity activity, EntityReference record, Guid userId, Dictionary<string, object> inputs)
        {
            Organization.RunWorkflow(activity, record, userId, inputs);
        }
    }
}
