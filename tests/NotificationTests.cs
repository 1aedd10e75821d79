using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using MobileCrm.Server.Plugins.Activities;
using Xunit;

namespace MobileCrm.Server.Plugins.Tests
{
    /// <summary>
    /// SendEntityNotification run by Bob on an account he owns; only his phone has push.
    /// </summary>
    public class NotificationTests : PushTests
    {
        private readonly Guid _ann, _bob;
        private readonly EntityReference _account, _team;

        public NotificationTests(PushFixture fixture) : base(fixture)
        {
            _ann = User("Ann Lee");
            _bob = User("Bob Stone");
            Device(_bob, "bob-phone", "iOS 17");
            _account = Account("Fabrikam", _bob);
            // Membership is its own record, and it is the only link between the team and Bob, so
            // the Team case reaches Bob through it.
            _team = new EntityReference("team", Service.Create(new Entity("team") { ["name"] = "Sales" }));
            Service.Create(new Entity("teammembership") { ["teamid"] = _team.Id, ["systemuserid"] = _bob });
        }

        private void Notify(params (string Name, object Value)[] inputs)
        {
            // Message and Category are filled in for every call; inputs with the same name replace
            // them.
            var arguments = new Dictionary<string, object> { ["Message"] = "{entity} needs a call", ["Category"] = "accounts" };
            foreach (var (name, value) in inputs)
                arguments[name] = value;
            Run(new SendEntityNotification(), _account, _bob, arguments);
        }

        [Theory]
        [InlineData("user")]
        [InlineData("team")]
        [InlineData("lookup")]
        [InlineData("record")]
        [InlineData("fetch of the record")]
        [InlineData("fetch of the user")]
        public void NotificationReachesTheDevicesOfTheTarget(string target)
        {
            switch (target)
            {
                case "user": Notify(("User", new EntityReference("systemuser", _bob))); break;
                case "team": Notify(("Team", _team)); break;
                // UserLink comes in three forms: a lookup attribute on the record, an entity:id
                // text, or a FetchXML query in which {entity} and {user} stand for the record and
                // the running user.
                case "lookup": Notify(("UserLink", "ownerid")); break;
                case "record": Notify(("UserLink", $"systemuser:{_bob}")); break;
                case "fetch of the record":
                    Notify(("UserLink", "<fetch><entity name=\"systemuser\"><link-entity name=\"account\" from=\"ownerid\" to=\"systemuserid\">"
                        + "<filter><condition attribute=\"accountid\" operator=\"eq\" value=\"{entity}\"/></filter></link-entity></entity></fetch>"));
                    break;
                case "fetch of the user":
                    Notify(("UserLink", "<fetch><entity name=\"systemuser\"><filter type=\"or\"><condition attribute=\"systemuserid\" operator=\"eq\" value=\"{user}\"/>"
                        + "<condition attribute=\"fullname\" operator=\"null\"/></filter></entity></fetch>"));
                    break;
            }

            // The expected batch holds the entity name, type entity, the message with {entity}
            // replaced by the account name, and the name. It then holds the account as name and id
            // joined by a semicolon, the category, and Bob's device line.
            Assert.Equal(new[] { "V3", Organization.Id.ToString(), "account", "entity", "Fabrikam needs a call", "Fabrikam", $"account;{_account.Id}", "accounts", "1,bob-phone" },
                Assert.Single(Batches()));
        }

        [Fact]
        public void CustomTargetsGoHomeOrToTheScriptBridge()
        {
            // Home: puts the text after the colon at index 6. JSBridge: replaces the entity name
            // and the type, and expands {entity} to the logical name, id and name joined by
            // semicolons.
            Notify(("User", new EntityReference("systemuser", _bob)), ("CustomTarget", "Home:dashboard"));
            Notify(("User", new EntityReference("systemuser", _bob)), ("CustomTarget", "JSBridge:refresh;{entity}"));

            Assert.Equal("dashboard", Batches()[0][6]);
            Assert.Equal(new[] { "V3", Organization.Id.ToString(), "JSBridge", "jsbridge", "Fabrikam needs a call", "Fabrikam", $"refresh;account;{_account.Id};Fabrikam", "accounts", "1,bob-phone" },
                Batches()[1]);
        }

        [Fact]
        public void NotificationErrorPaths()
        {
            // Ann has no devices, so the run throws a plain Exception with this message instead of
            // pushing.
            Assert.Equal("No devices", Assert.Throws<Exception>(() => Notify(("User", new EntityReference("systemuser", _ann)))).Message);
            // Page is not an accepted custom target.
            Assert.Throws<InvalidOperationException>(() => Notify(("User", new EntityReference("systemuser", _bob)), ("CustomTarget", "Page:home")));
            // With no user, team, lookup or custom target at all, the run also throws.
            Assert.Throws<InvalidOperationException>(() => Notify());
            // A UserLink naming an attribute that is not a lookup is refused.
            Assert.Contains("Expected type is Lookup", Assert.Throws<InvalidOperationException>(() => Notify(("UserLink", "name"))).Message);
            // Leaving Message out throws ArgumentException, the exception WorkflowInvoker raises
            // for a missing required argument.
            Assert.Throws<ArgumentException>(() => Run(new SendEntityNotification(), _account, _bob, new Dictionary<string, object> { ["Category"] = "accounts" }));
            // None of the failing runs pushed a batch.
            Assert.Empty(Batches());
        }

        [Fact]
        public void ChatMessageErrorPaths()
        {
            Assert.Contains("Expected type is Lookup", Assert.Throws<InvalidOperationException>(() => Run(new SendChatMessage(), _account, _ann, new Dictionary<string, object> { ["Message"] = "Hi", ["Target"] = "name" })).Message);
            Assert.Throws<ArgumentException>(() => Run(new SendChatMessage(), _account, _ann, new Dictionary<string, object>()));
            // Neither failing chat run left a post behind.
            Assert.Empty(Records("renvaren_chatpost"));
        }
    }
}
