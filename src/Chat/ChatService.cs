/*
 * Stores chat data in CRM through an IOrganizationService: posts, per-user chat identities, and
 * topics tied either to a record or to a pair of system users. GetChatUser and GetChatTopic look a
 * record up by its key attributes and create it when the query finds none. When GetChatTopic
 * creates a private topic, it calls GetChatUser to add the other participant. Display names come
 * from GetPrimaryName, which finds each entity's primary name attribute through a metadata request
 * and caches it statically.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace MobileCrm.Server.Plugins.Chat
{
    public class ChatService
    {
        private IOrganizationService _service;
        /// <summary>
        /// Marks regarding-entity values that name a private channel between two users rather than
        /// an entity type.
        /// </summary>
        internal const String PrivateChannelPrefix = "@private:";

        public ChatService(IOrganizationService service)
        {
            _service = service;
        }

        /// <summary>
        /// Creates one post with its created and modified dates both set to createdOn; the caller
        /// supplies the timestamp and both references.
        /// </summary>
        public void SendMessage(EntityReference chatTopic, string text, DateTime createdOn, EntityReference chatUser)
        {
            Entity chatPost = new Entity(Schema.ChatPostEntity);
            chatPost.Attributes.Add(Schema.ChatPost.ChatTopic, chatTopic);
            chatPost.Attributes.Add(Schema.ChatPost.ChatUser, chatUser);
            chatPost.Attributes.Add(Schema.ChatPost.CreatedOn, createdOn);
            chatPost.Attributes.Add(Schema.ChatPost.ModifiedOn, createdOn);
            chatPost.Attributes.Add(Schema.ChatPost.Text, text);
            _service.Create(chatPost);
        }

        /// <summary>
        /// Matches on the user id as text together with the entity name systemuser, so a chat user
        /// of another entity type with the same id is not returned. When none exists, one is
        /// created, named after the user's primary name.
        /// </summary>
        public EntityReference GetChatUser(Guid userId)
        {
            QueryByAttribute query = new QueryByAttribute(Schema.ChatUserEntity);
            query.Attributes.Add(Schema.ChatUser.UserId);
            query.Values.Add(userId.ToString());
            query.Attributes.Add(Schema.ChatUser.UserEntity);
            query.Values.Add(Schema.UserEntity);

            Entity result = _service.RetrieveMultiple(query).Entities.FirstOrDefault();

            if (result == null)
                return CreateChatUser(userId, null);

            return result.ToEntityReference();
        }

        /// <summary>
        /// A null primaryName makes this read the name from the systemuser record, which costs one
        /// Retrieve plus a metadata request the first time.
        /// </summary>
        private EntityReference CreateChatUser(Guid userId, string primaryName)
        {
            Entity target = new Entity(Schema.ChatUserEntity);
            target[Schema.ChatUser.Name] = primaryName ?? GetPrimaryName(Schema.UserEntity, userId);
            target[Schema.ChatUser.UserEntity] = Schema.UserEntity;
            target[Schema.ChatUser.UserId] = userId.ToString();

            Guid createdId = _service.Create(target);
            return new EntityReference(Schema.ChatUserEntity, createdId);
        }

        /// <summary>
        /// For a systemuser reference, the topic is the private channel between the two users. It
        /// is null when users chat with themselves, and otherwise found by channel name or created
        /// with no id or name, then linked to both chat users. Any other reference maps to one
        /// topic per record, keyed by logical name and id text and named after reference.Name when
        /// created.
        /// </summary>
        public EntityReference GetChatTopic(EntityReference reference, Guid initiatingUserId, EntityReference chatUser)
        {
            if (reference.LogicalName == Schema.UserEntity)
            {
                if (initiatingUserId.Equals(reference.Id))
                    return null;

                string entityName = GetPrivateChannelEntityName(initiatingUserId, reference.Id);

                EntityReference privateTopic = QueryChatTopic(entityName, null);

                if (privateTopic != null)
                    return privateTopic;

                privateTopic = CreateChatTopic(entityName, null, null);

                // Only a newly created private topic gets its members associated; an existing one
                // is returned above without touching them.
                var collection = new EntityReferenceCollection(new List<EntityReference>() { chatUser, GetChatUser(reference.Id) });
                _service.Associate(privateTopic.LogicalName, privateTopic.Id, new Relationship(Schema.ChatTopicUserRefEntity), collection);

                return privateTopic;
            }
            else
            {
                EntityReference chatTopic = QueryChatTopic(reference.LogicalName, reference.Id.ToString());

                if (chatTopic == null)
                    return CreateChatTopic(reference.LogicalName, reference.Id.ToString(), reference.Name);
                else
                    return chatTopic;
            }
        }

        /// <summary>
        /// With a null id only the regarding entity value is matched, which is how private channels
        /// are found by name alone; the first match is used when several exist.
        /// </summary>
        private EntityReference QueryChatTopic(string entity, String id)
        {
            QueryByAttribute query = new QueryByAttribute(Schema.ChatTopicEntity);
            query.Attributes.Add(Schema.ChatTopic.RegardingObjectEntity);
            query.Values.Add(entity);
            if (id != null)
            {
                query.Attributes.Add(Schema.ChatTopic.RegardingObjectId);
                query.Values.Add(id);
            }

            return _service.RetrieveMultiple(query).Entities.FirstOrDefault()?.ToEntityReference();
        }

        private EntityReference CreateChatTopic(string entityName, string id, string name)
        {
            Entity target = new Entity(Schema.ChatTopicEntity);
            target[Schema.ChatTopic.Name] = name;
            target[Schema.ChatTopic.RegardingObjectEntity] = entityName;
            target[Schema.ChatTopic.RegardingObjectId] = id;

            Guid createdId = _service.Create(target);
            return new EntityReference(Schema.ChatTopicEntity, createdId);
        }

        public string ReplaceTag(string msg, string tag, string entityName, Guid id, string primaryName)
        {
            if (msg.Contains(tag))
            {
                if (String.IsNullOrEmpty(primaryName))
                    primaryName = GetPrimaryName(entityName, id);

                // Every occurrence of the tag is replaced. Only the display name is HTML-encoded,
                // and the id is formatted in the Guid's default hyphenated form.
                return msg.Replace(tag, String.Format("<span class=\"post-link\" onclick=\"openEntity('{0}', '{1}')\">{2}</span>", entityName, id, WebUtility.HtmlEncode(primaryName)));
            }

            return msg;
        }

        public string GetPrivateChannelEntityName(Guid userId, Guid otherUserId)
        {
            var userText = userId.ToString();
            var otherUserText = otherUserId.ToString();

            return PrivateChannelPrefix + (String.Compare(userText, otherUserText, StringComparison.OrdinalIgnoreCase) > 0 ? $"{userText},{otherUserText}" : $"{otherUserText},{userText}");
        }

        /// <summary>
        /// Maps entity logical name to primary name attribute. Being static, it lives across
        /// instances and calls; concurrent misses may each run the metadata request, and the last
        /// write is kept.
        /// </summary>
        static private ConcurrentDictionary<String, String> _primaryFields = new ConcurrentDictionary<string, string>();

        private string GetPrimaryName(string entityName, Guid id)
        {
            String primaryField = GetPrimaryField(entityName);
            var result = _service.Retrieve(entityName, id, new ColumnSet(primaryField));
            return (String)result[primaryField];
        }

        private string GetPrimaryField(String entityName)
        {
            if (!_primaryFields.TryGetValue(entityName, out String primaryField))
            {
                RetrieveEntityRequest request = new RetrieveEntityRequest { LogicalName = entityName };
                RetrieveEntityResponse response = (RetrieveEntityResponse)_service.Execute(request);
                primaryField = response.EntityMetadata.PrimaryNameAttribute;
                _primaryFields[entityName] = primaryField;
            }

            return primaryField;
        }

        /// <summary>
        /// Logical names of the custom chat entities, their attributes, and the many-to-many
        /// relationship that links topics to chat users.
        /// </summary>
        private static class Schema
        {
            public static class ChatPost
            {
                public const String ChatUser = "renvaren_chatuserid";
                public const String ChatTopic = "renvaren_chattopicid";
                public const String CreatedOn = "renvaren_createdon";
                public const String ModifiedOn = "renvaren_modifiedon";
                public const String Text = "renvaren_text";
            }
            public static class ChatTopic
            {
                public const String Name = "renvaren_name";
                public const String RegardingObjectId = "renvaren_regardingobjectid";
                public const String RegardingObjectEntity = "renvaren_regardingobjectentity";
            }
            public static class ChatUser
            {
                public const String Name = "renvaren_name";
                public const String UserId = "renvaren_userid";
                public const String UserEntity = "renvaren_userentity";
            }

            public const String ChatUserEntity = "renvaren_chatuser";
            public const String ChatTopicEntity = "renvaren_chattopic";
            public const String ChatPostEntity = "renvaren_chatpost";
            public const String UserEntity = "systemuser";
            public const String ChatTopicUserRefEntity = "renvaren_chattopic_chatuser";
        }
    }
}
