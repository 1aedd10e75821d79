using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using MobileCrm.Server.Plugins.Activities;
using MobileCrm.Server.Plugins.Chat;
using Xunit;

namespace MobileCrm.Server.Plugins.Tests
{
    public class ChatTests : PushTests
    {
        public ChatTests(PushFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void SendChatMessagePostsToTheTopicOfTheRecord()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone");
            Device(bob, "bob-phone", "iOS 17");
            var account = Account("Fabrikam", bob);

            // The C# literal holds a backslash followed by n, not a line break. The post text
            // asserted below has a real line break there, and {user} and {entity} have become
            // post-link spans for Ann's chat user and the account.
            Run(new SendChatMessage(), account, ann, new Dictionary<string, object> { ["Message"] = "{user} won {entity}\\nwell done" });

            var chatUser = Assert.Single(Records("renvaren_chatuser"));
            Assert.Equal(("Ann Lee", "systemuser", ann.ToString()), (chatUser["renvaren_name"], chatUser["renvaren_userentity"], chatUser["renvaren_userid"]));
            var topic = Assert.Single(Records("renvaren_chattopic"));
            Assert.Equal(("account", account.Id.ToString()), (topic["renvaren_regardingobjectentity"], topic["renvaren_regardingobjectid"]));
            var post = Assert.Single(Records("renvaren_chatpost"));
            Assert.Equal(topic.Id, post.GetAttributeValue<EntityReference>("renvaren_chattopicid").Id);
            Assert.Equal(chatUser.Id, post.GetAttributeValue<EntityReference>("renvaren_chatuserid").Id);
            Assert.Equal($"<span class=\"post-link\" onclick=\"openEntity('renvaren_chatuser', '{chatUser.Id}')\">Ann Lee</span> won "
                + $"<span class=\"post-link\" onclick=\"openEntity('account', '{account.Id}')\">Fabrikam</span>\nwell done", post["renvaren_text"]);
            Assert.Empty(Batches()); // the new topic has no members yet

            // Bob becomes the only member, so the second run pushes to his phone. The run must
            // reuse the existing topic rather than create another, as the Single check on the next
            // line asserts.
            Service.Associate(topic.LogicalName, topic.Id, new Relationship("renvaren_chattopic_chatuser"), new EntityReferenceCollection { ChatUser(bob) });
            Run(new SendChatMessage(), account, ann, new Dictionary<string, object> { ["Message"] = "Again" });

            Assert.Single(Records("renvaren_chattopic"));
            // Index 6 is the text and index 10 the only device line, bob-phone with its OS written
            // as 1.
            Assert.Equal(new[] { "Again", "1,bob-phone" }, Assert.Single(Batches()).Where((line, i) => i == 6 || i == 10));
        }

        [Fact]
        public void SendChatMessageToAUserLookupUsesOnePrivateChannel()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone");
            Device(bob, "bob-phone", "iOS 17");
            var account = Account("Fabrikam", bob);

            // Target names a lookup on the record, here the account's owner Bob. The message
            // therefore goes to a private channel between Ann and Bob instead of a topic about the
            // account.
            Run(new SendChatMessage(), account, ann, new Dictionary<string, object> { ["Message"] = "Call them", ["Target"] = "ownerid" });
            Run(new SendChatMessage(), account, ann, new Dictionary<string, object> { ["Message"] = "Now", ["Target"] = "ownerid" });

            // Both runs must land in one topic. Its regarding entity is the name
            // GetPrivateChannelEntityName gives for Ann and Bob, and both of them are its members.
            var topic = Assert.Single(Records("renvaren_chattopic"));
            Assert.Equal(new ChatService(Service).GetPrivateChannelEntityName(ann, bob), topic["renvaren_regardingobjectentity"]);
            var members = Records("renvaren_chattopic_chatuser").Select(link => (Guid)link["renvaren_chatuserid"]);
            Assert.Equal(new[] { ChatUser(ann).Id, ChatUser(bob).Id }.OrderBy(id => id), members.OrderBy(id => id));
            Assert.Equal(2, Records("renvaren_chatpost").Count(post => post.GetAttributeValue<EntityReference>("renvaren_chattopicid").Id == topic.Id));
            // A private channel is named after its sender on the device.
            Assert.All(Batches(), batch => Assert.Equal(new[] { "Ann Lee", "1,bob-phone" }, batch.Skip(8).Where((line, i) => i != 1)));
            // One batch for each of the two runs.
            Assert.Equal(2, Batches().Length);
        }

        [Fact]
        public void PostCreatePushesToTheRecentDevicesOfTheOtherTopicMembers()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone"), carl = User("Carl Diaz");
            var account = Account("Fabrikam", bob);
            var topic = Topic("account", account.Id.ToString(), ChatUser(ann), ChatUser(bob));
            ChatUser(carl);
            // Ann is the poster, so her own phone is not pushed to.
            Device(ann, "ann-phone", "iOS 17");
            Device(bob, "bob-phone", "iPhone");
            // This device was modified twenty days ago and is left out of the expected batch,
            // which lists only the recent phone.
            Device(bob, "bob-old", "Android", daysAgo: 20);
            // No push id, so this device yields no device line.
            Device(bob, null, "Android");
            // Carl has a chat user and a device but is not a topic member, so he is not reached.
            Device(carl, "carl-phone", "Android");

            Service.Create(new Entity("renvaren_chatpost")
            {
                ["renvaren_chattopicid"] = topic,
                ["renvaren_chatuserid"] = ChatUser(ann),
                ["renvaren_name"] = "Deal",
                ["renvaren_text"] = "Line one\nline two",
            });

            // The line break in the post text is written as backslash-n, so each field stays on
            // one line when the push server splits the body on line breaks. The regarding is the
            // entity name and id joined by a comma, and only bob-phone, from an iPhone, is listed.
            Assert.Equal(new[] { "V3", Organization.Id.ToString(), "renvaren_chatpost", "chat", "Deal", "Ann Lee", "Line one\\nline two",
                topic.Id.ToString(), "Sales", $"account,{account.Id}", "1,bob-phone" }, Assert.Single(Batches()));
        }

        [Fact]
        public void CommentCreatePushesToTheTopicOfItsPost()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone");
            // A topic about no record, so index 9 comes out empty.
            var topic = Topic(null, null, ChatUser(ann), ChatUser(bob));
            Device(ann, "ann-tablet", "Android 14");
            // Creating this post already pushes once, to Ann's tablet, because Bob is the sender;
            // that is why the comment's batch is the second one.
            var post = Service.Create(new Entity("renvaren_chatpost") { ["renvaren_chattopicid"] = topic, ["renvaren_chatuserid"] = ChatUser(bob) });

            Service.Create(new Entity("renvaren_chatcomment")
            {
                ["renvaren_chatpostid"] = new EntityReference("renvaren_chatpost", post),
                ["renvaren_chatuserid"] = ChatUser(bob),
                ["renvaren_text"] = "Will do",
            });

            // The comment batch names renvaren_chatcomment, has an empty post name, and takes Bob
            // as sender along with the comment's own text. It goes to the topic of the post the
            // comment points at, with Android 14 written as 2.
            Assert.Equal(new[] { "V3", Organization.Id.ToString(), "renvaren_chatcomment", "chat", "", "Bob Stone", "Will do",
                topic.Id.ToString(), "Sales", "", "2,ann-tablet" }, Batches()[1]);
        }

        /// <summary>
        /// Each case gives post markup and what the batch must show: type at index 3, text at 6
        /// with the markup removed, regarding at 9, and device lines joined by bars. A poll becomes
        /// a survey title and an open tag sets the regarding. A remoteassist tag sets its own type
        /// and regarding and uses the VoIP token in place of the push id, while platformfilter
        /// keeps only Android devices.
        /// </summary>
        [Theory]
        [InlineData("/poll \"Lunch?\" pizza sushi", "chat", "Survey: Lunch?", "", "2,bob-android|1,bob-push")]
        [InlineData("Look <open entity=\"account,42\">here</open>", "chat", "Look here", "account,42", "2,bob-android|1,bob-push")]
        [InlineData("<remoteassist setup='room-7'>Join me</remoteassist>", "remoteassist", "Join me", "room-7", "2,bob-android|1,bob-voip")]
        [InlineData("Android only<platformfilter>Android</platformfilter>", "chat", "Android only", "", "2,bob-android")]
        public void PostMarkupSetsTheTypeTextRegardingAndDevices(string text, string type, string message, string regarding, string devices)
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone");
            var topic = Topic(null, null, ChatUser(ann), ChatUser(bob));
            // The iPad carries both a push id and a VoIP token, so the cases show which of the two
            // is chosen.
            Device(bob, "bob-push", "iPad", voipToken: "bob-voip");
            Device(bob, "bob-android", "Android");

            Service.Create(new Entity("renvaren_chatpost") { ["renvaren_chattopicid"] = topic, ["renvaren_chatuserid"] = ChatUser(ann), ["renvaren_text"] = text });

            var batch = Assert.Single(Batches());
            Assert.Equal((type, message, regarding, devices), (batch[3], batch[6], batch[9], string.Join("|", batch.Skip(10))));
        }

        [Fact]
        public void EncryptedPostTextIsDecryptedWithThePostAndTopicIds()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone"), postId = Guid.NewGuid();
            var topic = Topic(null, null, ChatUser(ann), ChatUser(bob));
            Device(bob, "bob-phone", "iOS");
            // Builds the encrypted text the post create has to read. The AES key is derived with
            // Rfc2898DeriveBytes from the post id followed by the topic id, salted with 16 random
            // bytes, and Aes.Create supplies the default mode and padding.
            var salt = RandomNumberGenerator.GetBytes(16);
            byte[] iv, encrypted;
            using (var aes = Aes.Create())
            {
                aes.Key = new Rfc2898DeriveBytes(postId.ToString() + topic.Id.ToString(), salt).GetBytes(32);
                iv = aes.IV;
                var plain = Encoding.UTF8.GetBytes("Secret plan");
                encrypted = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            }

            // The post is created with the same id used for the key. Its text is the marker
            // followed by base64 of the IV, the salt and the ciphertext, in that order, so the
            // batch shows the plain text only if the create decrypts with this layout.
            Service.Create(new Entity("renvaren_chatpost", postId)
            {
                ["renvaren_chattopicid"] = topic,
                ["renvaren_chatuserid"] = ChatUser(ann),
                ["renvaren_text"] = "$`1" + Convert.ToBase64String(iv.Concat(salt).Concat(encrypted).ToArray()),
            });

            Assert.Equal("Secret plan", Assert.Single(Batches())[6]);
        }

        [Fact]
        public void ABroadcastTopicReachesEveryChatUserButTheSender()
        {
            Guid ann = User("Ann Lee"), bob = User("Bob Stone"), carl = User("Carl Diaz");
            // A topic whose regarding entity is @broadcast and which has no members.
            var topic = Topic("@broadcast", null);
            Device(ann, "ann-phone", "iOS");
            Device(bob, "bob-phone", "Android");
            Device(carl, "carl-phone", "Android");
            // ChatUser is called so that Bob and Carl have chat users. The expected batch reaches
            // both of them, while Ann, the sender, is left out.
            ChatUser(bob);
            ChatUser(carl);

            Service.Create(new Entity("renvaren_chatpost") { ["renvaren_chattopicid"] = topic, ["renvaren_chatuserid"] = ChatUser(ann), ["renvaren_text"] = "All hands" });

            Assert.Equal(new[] { "2,bob-phone", "2,carl-phone" }, Assert.Single(Batches()).Skip(10));
        }

        [Fact]
        public void DevicesAreMappedToTheirOSAndSkippedWithoutAKnownOSOrPushId()
        {
            // WriteDevice is called directly on a StringWriter and writes at most one line per
            // device.
            var writer = new StringWriter();
            var devices = new[] { ("iPhone 15", "a"), ("iPad", "b"), ("Android 14", "c"), ("Windows 11", "d"), ("Browser", "e"), (null, "f"), ("Symbian", "g"), ("Android", "") };
            foreach (var (os, pushId) in devices)
                ChatBase.WriteDevice(writer, new Entity("renvaren_mobiledevice") { ["renvaren_pushid"] = pushId, ["renvaren_deviceos"] = os }, false);

            // iPhone and iPad give 1, Android 14 gives 2, Windows 11 gives 3, Browser gives 6, and
            // a null OS gives 0. Symbian and the Android device with an empty push id write
            // nothing. Line endings are normalised so the check holds whatever NewLine the writer
            // uses.
            Assert.Equal("1,a\n1,b\n2,c\n3,d\n6,e\n0,f\n", writer.ToString().Replace("\r\n", "\n"));
        }
    }
}
