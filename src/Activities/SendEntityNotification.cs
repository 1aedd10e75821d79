/*
 * Workflow step that picks who should get a mobile push about the workflow's primary record, then
 * posts a gzip-compressed, line-based payload to the push service. Execute takes the recipient
 * from User, else Team, else UserLink, which can be FetchXML, a "logicalname:guid" reference or
 * the name of a lookup attribute. It then puts the record's primary name into the message and uses
 * CustomTarget to choose between an entity push and a JSBridge push. Both send methods get devices
 * from RetrieveDevices, whose lazy ExecuteQuery pages records only when the devices are
 * enumerated, and both reuse ChatBase's text sanitizing and device-line writing.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace MobileCrm.Server.Plugins.Activities
{
	/// <summary>
	/// Custom workflow activity that sends an entity push notification to mobile devices.
	/// </summary>
	public class SendEntityNotification : CodeActivity
	{
		private const string RenvarenServices = "svc.renvaren.net";
		/// <summary>
		/// The chat plugin base builds the same endpoint from an identical pair of constants.
		/// </summary>
		private const string SendPushUrl = "https://" + RenvarenServices + "/api/v1/push/sendpush";

		[Input("Message")]
		[RequiredArgument]
		public InArgument<string> Message { get; set; }

		[Input("Category")]
		[RequiredArgument]
		public InArgument<string> Category { get; set; }

		[Input("User")]
		[ReferenceTarget("systemuser")]
		public InArgument<EntityReference> User { get; set; }

		[Input("Team")]
		[ReferenceTarget("team")]
		public InArgument<EntityReference> Team { get; set; }

		[Input("UserLink")]
		public InArgument<string> UserLink { get; set; }

		[Input("CustomTarget")]
		public InArgument<string> CustomTarget { get; set; }

		protected override void Execute(CodeActivityContext executionContext)
		{
			var context = executionContext.GetExtension<IWorkflowContext>();
			// Every retrieve and query below runs as the user in context.UserId, so it only sees
			// records that user may read.
			var organizationService = executionContext.GetExtension<IOrganizationServiceFactory>().CreateOrganizationService(context.UserId);

			QueryExpression userQuery = null;
			EntityReference destUser = User.Get(executionContext);
			string destCustomTarget = CustomTarget.Get(executionContext);
			string category = Category.Get(executionContext);
			string message = Message.Get(executionContext);

			// Recipient precedence is User, then Team, then UserLink; only the first one set is
			// used.
			if (destUser == null)
			{
				destUser = Team.Get(executionContext);
				if (destUser == null)
				{
					var userLink = UserLink.Get(executionContext);
					if (string.IsNullOrEmpty(userLink))
						throw new InvalidOperationException("Neither user, team nor teamlink specified.");

					// A leading '<' marks the value as FetchXML; anything else is a reference or
					// an attribute name.
					if (userLink[0] == '<')
					{
						// Placeholders are filled before conversion: {entity} becomes the primary
						// record id and {user} the initiating user id.
						var fetchXml = userLink.Replace("{entity}", context.PrimaryEntityId.ToString()).Replace("{user}", context.InitiatingUserId.ToString());
						var fetchXmlToQueryExpressionRequest = new FetchXmlToQueryExpressionRequest
						{
							FetchXml = fetchXml
						};

						// The FetchXML is turned into a QueryExpression so RetrieveDevices can
						// attach its criteria and links as a join from the device table.
						userQuery = ((FetchXmlToQueryExpressionResponse)organizationService.Execute(fetchXmlToQueryExpressionRequest)).Query;
					}
					else
					{
						Guid guid;
						// Exactly one colon with a GUID after it gives a direct reference; for
						// example "team:<guid>" yields a team reference and later the
						// team-membership join.
						string[] split = userLink.Split(new[] { ':' });
						if (split.Length == 2 && Guid.TryParse(split[1], out guid))
							destUser = new EntityReference(split[0], guid);
						else
						{
							// Any other value is read as an attribute name on the primary record;
							// a missing attribute or a null value both end in the "not found"
							// exception.
							var target = organizationService.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(userLink));
							if (target != null && target.Contains(userLink))
							{
								// The attribute must hold a lookup; a lookup to a team still takes
								// the team path in RetrieveDevices.
								destUser = target[userLink] as EntityReference;
								if (destUser == null)
									throw new InvalidOperationException(string.Format("Invalid attribute type '{0}'. Expected type is Lookup.", userLink));
							}
							else
								throw new InvalidOperationException(string.Format("Entity attribute '{0}' not found.", userLink));
						}
					}
				}
			}

			// A null message ends the step silently, with nothing sent and no error.
			if (message != null)
			{
				if (destUser != null || userQuery != null)
				{
					// format message
					var metadata = ((RetrieveEntityResponse)organizationService.Execute(new RetrieveEntityRequest() { LogicalName = context.PrimaryEntityName })).EntityMetadata;
					var primaryNameAttribute = metadata.PrimaryNameAttribute;

					Entity entity;
					// "Unknown" stays the display name when the entity has no primary name
					// attribute or its value is empty.
					string entityName = "Unknown";
					if (!string.IsNullOrEmpty(primaryNameAttribute))
					{
						entity = organizationService.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet(primaryNameAttribute));
						if (entity.Contains(primaryNameAttribute))
							entityName = (string)entity[primaryNameAttribute];
					}
					else
					{
						// no name attribute - retrieve without columns so we can check if entity still exists
						entity = organizationService.Retrieve(context.PrimaryEntityName, context.PrimaryEntityId, new ColumnSet());
					}

					// Only the {entity} placeholder is replaced in the message text, and it gets
					// the display name.
					message = message.Replace("{entity}", entityName);
					string target = null;

					if (!string.IsNullOrEmpty(destCustomTarget))
					{
						if (destCustomTarget.StartsWith("JSBridge:", StringComparison.OrdinalIgnoreCase))
						{
							// Substring(9) drops the "JSBridge:" prefix, and {entity} becomes
							// "logicalname;id;name", e.g. "open({entity})" turns into
							// "open(account;<id>;North Site)".
							var targetData = destCustomTarget.Substring(9).Replace("{entity}", context.PrimaryEntityName + ';' + context.PrimaryEntityId + ';' + entityName);
							this.SendJavascriptNotification(RetrieveDevices(destUser, userQuery, organizationService), targetData, entityName, message, category, context.OrganizationId, organizationService);
							// Returning here skips the regular entity push, so a JSBridge target
							// sends exactly one notification.
							return;
						}
						else if (destCustomTarget.StartsWith("Home:", StringComparison.OrdinalIgnoreCase))
						{
							// Substring(5) drops the "Home:" prefix; an empty remainder falls back
							// to the default target below.
							target = destCustomTarget.Substring(5);
						}
						else
							throw new InvalidOperationException(string.Format("Unsupported CustomTarget '{0}'. Only JSBridge: and Home: prefixes are allowed", destCustomTarget));
					}

					EntityReference regarding = new EntityReference(context.PrimaryEntityName, context.PrimaryEntityId) { Name = entityName };
					// Default target is "logicalname;id" of the primary record.
					if (string.IsNullOrEmpty(target))
						target = regarding.LogicalName + ";" + regarding.Id;

					this.SendPushNotifications(RetrieveDevices(destUser, userQuery, organizationService), regarding, target, message, category, context.OrganizationId, organizationService);
				}
			}
		}

		/// <summary>
		/// Payload is UTF-8 text lines inside a gzip body: eight header lines, then one line per
		/// device written by ChatBase.WriteDevice.
		/// </summary>
		protected void SendPushNotifications(IEnumerable<Entity> devices, EntityReference entity, string target, string message, string category, Guid organizationId, IOrganizationService service)
		{
			var toSend = devices.ToArray();
			// An empty device list throws, which fails the workflow step instead of posting a
			// request with no recipients.
			if (toSend.Length == 0)
				throw new Exception("No devices");

			var request = WebRequest.Create(SendPushUrl);
			request.Method = "POST";
			// The nested usings dispose writer, gzip and request stream in that order, flushing
			// text and the gzip footer before GetResponse sends the request.
			using (var requestStream = request.GetRequestStream())
			using (var gzip = new GZipStream(requestStream, CompressionMode.Compress))
			using (StreamWriter writer = new StreamWriter(gzip))
			{
				// Header order matters to the receiver: format marker, organization id, logical
				// name, kind, message, sender, target, category.
				writer.WriteLine("V3");
				writer.WriteLine(organizationId);
				writer.WriteLine(entity.LogicalName);
				writer.WriteLine("entity");
				writer.WriteLine(Chat.ChatBase.SanitizeText(message)); // message - type
				writer.WriteLine(Chat.ChatBase.SanitizeText(entity.Name)); // entityName - sender
				writer.WriteLine(Chat.ChatBase.SanitizeText(target)); // target - topicId
				writer.WriteLine(Chat.ChatBase.SanitizeText(category) ?? "");
				// Devices whose OS or push id WriteDevice rejects add no line, so the request can
				// still go out with fewer device lines than records.
				foreach (var device in toSend)
					Chat.ChatBase.WriteDevice(writer, device, false);
			}

			// The response body is never read; a failed status shows up only as an exception from
			// GetResponse.
			request.GetResponse().Dispose();
		}

		/// <summary>
		/// Uses the same wire layout as SendPushNotifications, but with fixed JSBridge kind fields,
		/// the record name as title and the CustomTarget remainder as target.
		/// </summary>
		protected void SendJavascriptNotification(IEnumerable<Entity> devices, string args, string title, string message, string category, Guid organizationId, IOrganizationService service)
		{
			var toSend = devices.ToArray();
			if (toSend.Length == 0)
				throw new Exception("No devices");

			var request = WebRequest.Create(SendPushUrl);
			request.Method = "POST";
			using (var requestStream = request.GetRequestStream())
			using (var gzip = new GZipStream(requestStream, CompressionMode.Compress))
			using (StreamWriter writer = new StreamWriter(gzip))
			{
				writer.WriteLine("V3");
				writer.WriteLine(organizationId);
				writer.WriteLine("JSBridge");
				writer.WriteLine("jsbridge");
				writer.WriteLine(Chat.ChatBase.SanitizeText(message)); // message - type
				writer.WriteLine(Chat.ChatBase.SanitizeText(title)); // entityName - sender
				writer.WriteLine(Chat.ChatBase.SanitizeText(args)); // target - topicId
				writer.WriteLine(Chat.ChatBase.SanitizeText(category) ?? "");
				foreach (var device in toSend)
					Chat.ChatBase.WriteDevice(writer, device, false);
			}

			request.GetResponse().Dispose();
		}

		/// <summary>
		/// Builds one device query for the chosen recipient: a single user, the members of a team,
		/// or the rows matched by a FetchXML-derived query.
		/// </summary>
		private IEnumerable<Entity> RetrieveDevices(EntityReference user, QueryExpression userQuery, IOrganizationService service)
		{
			var query = new QueryExpression();
			query.EntityName = "renvaren_mobiledevice";
			query.Distinct = true;
			query.ColumnSet = new ColumnSet("renvaren_pushid", "renvaren_deviceos");
			// Only devices modified within the last 14 days and holding a push id are selected.
			query.Criteria.AddCondition("modifiedon", ConditionOperator.LastXDays, 14);
			query.Criteria.AddCondition("renvaren_pushid", ConditionOperator.NotNull); // make sure it have subscribed to push notification
			// Sorting on push id gives the paged query a fixed order across pages.
			query.Orders.Add(new OrderExpression("renvaren_pushid", OrderType.Ascending));

			if (user != null)
			{
				// Team members are reached through teammembership, joining renvaren_ownerid to
				// systemuserid.
				if (user.LogicalName == "team")
				{
					var teamLink = query.AddLink("teammembership", "renvaren_ownerid", "systemuserid");
					teamLink.LinkCriteria.AddCondition("teamid", ConditionOperator.Equal, user.Id);
				}
				else
				{
					// renvaren_ownerid is guid as a string on the client - forced by business rule
					query.Criteria.AddCondition("renvaren_ownerid", ConditionOperator.Equal, user.Id.ToString());
				}
			}
			else if (userQuery != null)
			{
				var entityName = userQuery.EntityName;
				var metadata = ((RetrieveEntityResponse)service.Execute(new RetrieveEntityRequest() { LogicalName = entityName })).EntityMetadata;
				var primaryIdAttribute = metadata.PrimaryIdAttribute;

				// The converted FetchXML's criteria and nested links are moved onto a join from
				// renvaren_ownerid to that entity's primary key; its own columns and sort orders
				// are ignored.
				var link = query.AddLink(entityName, "renvaren_ownerid", primaryIdAttribute);
				link.LinkCriteria = userQuery.Criteria;
				link.LinkEntities.AddRange(userQuery.LinkEntities);
			}

			return ExecuteQuery(query, service);
		}

		private IEnumerable<Entity> ExecuteQuery(QueryExpression query, IOrganizationService service)
		{
			// Pages of 1000 records are requested, and each paging cookie is passed forward so
			// later pages continue where the last one ended.
			query.PageInfo.Count = 1000;
			query.PageInfo.PageNumber = 1;
			EntityCollection result;
			do
			{
				result = service.RetrieveMultiple(query);
				for (int i = 0; i < result.Entities.Count; i++)
					yield return result.Entities[i];

				// Because this is an iterator, these page requests run only while the caller
				// enumerates, here inside devices.ToArray().
				query.PageInfo.PageNumber++;
				query.PageInfo.PagingCookie = result.PagingCookie;
			}
			while (result.MoreRecords);
		}
	}
}
