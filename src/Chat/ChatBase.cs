/*
 * Base for chat plugins: on a Create whose Target is an Entity, it passes the record to the
 * subclass's ExecuteInternal together with a service created for a null user id. Subclasses call
 * SendPushNotifications, which reads the chat topic and sender, decrypts and strips the post text,
 * and pulls link, remote-assist and platform-filter data out of it. It then finds recent devices
 * of the topic's chat users, or of every chat user for broadcast topics, leaving out the sender.
 * The first device is fetched before the HTTP request is opened, so nothing is posted when no
 * device matches. WriteDevice and SanitizeText are shared with the workflow activity, which writes
 * the same line-based, gzip-compressed format.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MobileCrm.Server.Plugins.Chat
{
	public abstract class ChatBase : IPlugin
	{
		private const string RenvarenServices = "svc.renvaren.net";
		private const string SendPushUrl = "https://" + RenvarenServices + "/api/v1/push/sendpush";

		/// <summary>
		/// The integer value of each member is written on the device lines, so reordering members
		/// changes what the receiver sees.
		/// </summary>
		enum DeviceOS
		{
			Unknown,
			Apple,
			Android,
			Metro,
			WindowsPhone,
			Windows,
			Browser,
		}

		protected abstract void ExecuteInternal(IOrganizationService organization, IPluginExecutionContext context, Entity target);

		public void Execute(IServiceProvider serviceProvider)
		{
			object value;
			var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
			// Any other message, or a Create without an Entity Target, is ignored with no error.
			if (context.MessageName == "Create" && context.InputParameters.TryGetValue("Target", out value) && value is Entity)
			{
				var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				// A null user id creates the service in the system user context, not as the
				// calling user.
				var service = factory.CreateOrganizationService(null);
				this.ExecuteInternal(service, context, (Entity)value);
			}
		}

		/// <summary>
		/// Builds and posts one chat push for a post in a topic, or returns without a request when
		/// no device qualifies.
		/// </summary>
		protected void SendPushNotifications(IOrganizationService organization, Guid organizationId, Guid topicId, Guid postId, Entity entity)
		{
			object topicRegardingType = null, topicRegardingName = null, senderValue;
			var topic = organization.Retrieve("renvaren_chattopic", topicId, new ColumnSet("renvaren_regardingobjectentity", "renvaren_regardingobjectid", "renvaren_name"));
			if (topic != null)
			{
				topic.Attributes.TryGetValue("renvaren_regardingobjectentity", out topicRegardingType);
				topic.Attributes.TryGetValue("renvaren_name", out topicRegardingName);
			}
			// A topic whose regarding type is exactly "@broadcast" targets all chat users, not
			// only the topic's members.
			var isBroadcast = "@broadcast".Equals(topicRegardingType);

			EntityReference senderReference = null;
			if (entity.Attributes.TryGetValue("renvaren_chatuserid", out senderValue))
				senderReference = (EntityReference)senderValue;

			string senderName = string.Empty;
			object postName;
			entity.Attributes.TryGetValue("renvaren_name", out postName);
			object postText;
			if (senderReference != null)
			{
				var sender = organization.Retrieve("renvaren_chatuser", senderReference.Id, new ColumnSet("renvaren_name"));
				if (sender != null && sender.Attributes.TryGetValue("renvaren_name", out senderValue))
					senderName = (string)senderValue;
			}

			var isVoIPPush = false;
			string regarding = null, platformFilter = null;
			// Post text is decrypted first, then tags are pulled out and removed; line breaks
			// become literal "\n" so the text fits on one payload line.
			if (entity.Attributes.TryGetValue("renvaren_text", out postText) && postText != null)
				postText = TrimChatLinks(DecryptPostText(topicId, postId, (string)postText), out regarding, out isVoIPPush, out platformFilter).Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");

			// The sender's own chat user is left out of the device query, so a poster never gets a
			// push for their own post.
			var devices = RetrieveDevices(organization, isBroadcast, topicId, postId, senderReference, isVoIPPush).GetEnumerator();
			// there's at least one device
			if (devices.MoveNext())
			{
				// A regarding type without a leading '@' replaces any regarding taken from the
				// text with "type,id" from the topic.
				var topicType = topicRegardingType as string;
				if (!string.IsNullOrEmpty(topicType))
				{
					// For "@private:" topics longer than ten characters, the topic name shown is
					// the sender's name.
					if (topicType[0] != '@')
					{
						object value;
						if (topic.Attributes.TryGetValue("renvaren_regardingobjectid", out value))
						{
							string target = value as string;
							if (!string.IsNullOrEmpty(target))
								regarding = topicType + "," + target;
						}
					}
					else if (topicType.StartsWith("@private:", StringComparison.Ordinal) && topicType.Length > 10)
						topicRegardingName = senderName;
				}

				// The request is opened only after the first MoveNext has succeeded, so an empty
				// result never posts anything.
				var request = WebRequest.Create(SendPushUrl);
				request.Method = "POST";
				using (var requestStream = request.GetRequestStream())
				using (var gzip = new GZipStream(requestStream, CompressionMode.Compress))
				using (StreamWriter writer = new StreamWriter(gzip))
				{
					// Ten header lines precede the device lines; the kind line is "remoteassist"
					// for VoIP pushes, otherwise "chat".
					writer.WriteLine("V3");
					writer.WriteLine(organizationId);
					writer.WriteLine(entity.LogicalName);
					writer.WriteLine(isVoIPPush ? "remoteassist" : "chat");
					writer.WriteLine(SanitizeText((string)postName)); // name
					writer.WriteLine(SanitizeText(senderName)); // senderName
					writer.WriteLine(SanitizeText((string)postText)); // message
					writer.WriteLine(topicId); // topicId
					writer.WriteLine(SanitizeText((string)topicRegardingName)); // topicName
					writer.WriteLine(SanitizeText(regarding)); // regarding
					// A filter such as "Apple|Android" becomes a list of DeviceOS names that
					// WriteDevice compares against.
					List<string> deviceFilter = string.IsNullOrEmpty(platformFilter) ? null : new List<string>(platformFilter.Split('|'));
					// A do-while is used because the first device was already fetched by the
					// MoveNext above.
					do
					{
						WriteDevice(writer, devices.Current, isVoIPPush, deviceFilter);
					}
					while (devices.MoveNext());
				}

				// The response is disposed unread; only its success (no exception) matters here.
				request.GetResponse().Dispose();
			}
		}

		/// <summary>
		/// Captures the double-quoted entity attribute of an open tag, e.g. &lt;open
		/// entity="account,42"&gt; gives "account,42".
		/// </summary>
		private static Regex regex_openentity = new Regex("<open[\\s]*entity=\\\"([^\"]*)\\\">", RegexOptions.IgnoreCase);
		/// <summary>
		/// Captures the single-quoted setup attribute of a remoteassist tag; it takes precedence
		/// over an open link because it is checked later.
		/// </summary>
		private static Regex regex_remoteassist = new Regex("<remoteassist[\\s]*setup=\\'([^']*)\\'[^>]*>", RegexOptions.IgnoreCase);
		private static Regex regex_platformfilter = new Regex("<platformfilter>([^<]*)</platformfilter>", RegexOptions.IgnoreCase);
		/// <summary>
		/// Removes the tags themselves but keeps the text between them, e.g. "See
		/// &lt;b&gt;this&lt;/b&gt;" becomes "See this".
		/// </summary>
		private static Regex regex_striptags = new Regex("<[^>]*>");

		/// <summary>
		/// Turns raw post text into push text and reports any regarding link, remote-assist flag
		/// and platform filter found in it.
		/// </summary>
		private string TrimChatLinks(string text, out string regarding, out bool isRemoteAssist, out string platformFilter)
		{
			isRemoteAssist = false;
			regarding = null;
			platformFilter = null;
			if (!string.IsNullOrEmpty(text))
			{
				// Poll posts become "Survey: " plus the first quoted string, e.g. /poll "Lunch?"
				// gives "Survey: Lunch?".
				if (text.StartsWith("/poll", StringComparison.OrdinalIgnoreCase))
				{
					int end = 0;
					int start = text.IndexOf('\"', 5);
					if (start > 0)
					{
						end = text.IndexOf('\"', ++start);
					}
					else
					{
						start = 0;
					}
					// With no opening quote, start and end are both 0; with no closing quote, end
					// is -1; either way Math.Max makes the length 0, so only "Survey: " is
					// returned.
					return "Survey: " + text.Substring(start, Math.Max(0, end - start));
				}
				else if (text.Contains('<'))
				{
					if (text.Contains("<open"))
					{
						Match m = regex_openentity.Match(text);
						regarding = (m.Success && m.Groups.Count > 0) ? m.Groups[1].Value : null;
					}

					if (text.Contains("<remoteassist"))
					{
						Match m = regex_remoteassist.Match(text);
						if (m.Success && m.Groups.Count > 0)
						{
							regarding = m.Groups[1].Value;
							isRemoteAssist = true;
						}
					}

					if (text.Contains("<platformfilter"))
					{
						Match m = regex_platformfilter.Match(text);
						if (m.Success && m.Groups.Count > 0)
						{
							platformFilter = m.Groups[1].Value;
							// The filter element is removed together with its content, because the
							// tag stripping below would leave the filter text in the message.
							text = regex_platformfilter.Replace(text, "");
						}
					}

					text = regex_striptags.Replace(text, "");
				}
			}
			return text;
		}

		/// <summary>
		/// Null or empty input gives an empty string; CRLF is replaced first so it becomes one
		/// "\n", not two, e.g. "a\r\nb" gives "a\nb" as literal characters.
		/// </summary>
		internal static string SanitizeText(string text)
		{
			if (!string.IsNullOrEmpty(text))
				return text.Replace("\r\n", "\\n").Replace("\r", "\\n").Replace("\n", "\\n");
			return string.Empty;
		}

		private const string EncryptedPostSignature = "$`1";

		/// <summary>
		/// Text carrying the signature prefix is base64 of: 16-byte IV, 16-byte salt, then AES
		/// ciphertext; other text is returned unchanged.
		/// </summary>
		private static string DecryptPostText(Guid topicId, Guid postId, string text)
		{
			if (!string.IsNullOrEmpty(text) && text.StartsWith(EncryptedPostSignature, StringComparison.Ordinal))
			{
				byte[] encrypted = Convert.FromBase64String(text.Substring(EncryptedPostSignature.Length)), iv = new byte[16], salt = new byte[16];
				Array.Copy(encrypted, iv, 16);
				Array.Copy(encrypted, 16, salt, 0, 16);
				byte[] decrypted;
				using (System.Security.Cryptography.AesManaged aes = new System.Security.Cryptography.AesManaged() { IV = iv })
				{
					// The key comes from Rfc2898DeriveBytes over the post id and topic id strings
					// with the stored salt, so decryption needs both ids.
					var deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(postId.ToString() + topicId.ToString(), salt);
					aes.Key = deriveBytes.GetBytes(aes.KeySize / 8);
					// Decryption starts at offset 32, past the IV and salt.
					decrypted = aes.CreateDecryptor().TransformFinalBlock(encrypted, 32, encrypted.Length - 32);
				}
				return Encoding.UTF8.GetString(decrypted);
			}
			return text;
		}

		/// <summary>
		/// Writes one "os,pushid" line for a device, or nothing when its OS text is unrecognized,
		/// it has no push id, or the platform filter excludes its OS.
		/// </summary>
		public static void WriteDevice(TextWriter writer, Entity device, bool isVoIP, List<string> deviceFilter = null)
		{
			DeviceOS os = DeviceOS.Unknown;

			// The indexer throws when the column is absent, so callers must select renvaren_pushid.
			var pushId = device["renvaren_pushid"];
			object deviceOS;
			// A missing or blank OS value leaves the device as Unknown (0) and still writes it; a
			// non-blank value matching no pattern returns with no line.
			if (device.Attributes.TryGetValue("renvaren_deviceos", out deviceOS) && !string.IsNullOrWhiteSpace((string)deviceOS))
			{
				var deviceOSValue = (string)deviceOS;
				// map device os
				if (deviceOSValue.IndexOf("iPhone", StringComparison.OrdinalIgnoreCase) >= 0
					|| deviceOSValue.IndexOf("iPad", StringComparison.OrdinalIgnoreCase) >= 0
					|| deviceOSValue.IndexOf("iOS", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					// For Apple devices on VoIP pushes, a non-empty VoIP token replaces the push
					// id.
					os = DeviceOS.Apple;
					object voipToken;
					if (isVoIP && device.Attributes.TryGetValue("renvaren_voiptoken", out voipToken) && !string.IsNullOrEmpty((string)voipToken))
						pushId = voipToken;
				}
				else if (deviceOSValue.IndexOf("Android", StringComparison.OrdinalIgnoreCase) >= 0)
					os = DeviceOS.Android;
				else if (deviceOSValue.IndexOf("Win", StringComparison.OrdinalIgnoreCase) >= 0)
					os = DeviceOS.Metro;
				else if (deviceOSValue.IndexOf("Browser", StringComparison.OrdinalIgnoreCase) >= 0)
					os = DeviceOS.Browser;
				else
					return;
			}

			if (string.IsNullOrEmpty((string)pushId))
				return;

			// The filter matches enum names, so a device mapped to Metro passes only if the filter
			// lists "Metro".
			if (deviceFilter != null && !deviceFilter.Contains(os.ToString()))
				return;

			// For example, an OS value "Windows 10" with push id "abc" maps to Metro and writes
			// "3,abc".
			writer.WriteLine("{0},{1}", (int)os, pushId);
		}

		/// <summary>
		/// When all is false, devices are limited to members of the topic; chatUser, when present,
		/// is excluded in both cases.
		/// </summary>
		private IEnumerable<Entity> RetrieveDevices(IOrganizationService organization, bool all, Guid topicId, Guid postId, EntityReference chatUser, bool isVoIP)
		{
			var query = new QueryExpression();
			query.EntityName = "renvaren_mobiledevice";
			query.Distinct = true;
			// The VoIP token column is requested only for VoIP pushes, where WriteDevice may use
			// it.
			query.ColumnSet = isVoIP ? new ColumnSet("renvaren_pushid", "renvaren_voiptoken", "renvaren_deviceos") : new ColumnSet("renvaren_pushid", "renvaren_deviceos");
			query.Criteria.AddCondition("renvaren_pushid", ConditionOperator.NotNull);
			query.Criteria.AddCondition("modifiedon", ConditionOperator.LastXDays, 14);
			query.Orders.Add(new OrderExpression("renvaren_pushid", OrderType.Ascending));

			// The inner join keeps only devices whose renvaren_ownerid matches a chat user's
			// renvaren_userid.
			var mobileUserLink = query.AddLink("renvaren_chatuser", "renvaren_ownerid", "renvaren_userid", JoinOperator.Inner);
			if (chatUser != null)
				mobileUserLink.LinkCriteria.AddCondition("renvaren_chatuserid", ConditionOperator.NotEqual, chatUser.Id);

			// Non-broadcast topics also join through the topic membership table, keeping only chat
			// users linked to this topic.
			if (!all)
			{
				var topicUserLink = mobileUserLink.AddLink("renvaren_chattopic_chatuser", "renvaren_chatuserid", "renvaren_chatuserid", JoinOperator.Inner);
				topicUserLink.LinkCriteria.AddCondition("renvaren_chattopicid", ConditionOperator.Equal, topicId);
			}

			return ExecuteQuery(organization, query);
		}

		private IEnumerable<Entity> ExecuteQuery(IOrganizationService organization, QueryExpression query)
		{
			// Pages of 1000 are fetched lazily with the paging cookie; the caller's enumerator
			// drives each request.
			query.PageInfo.Count = 1000;
			query.PageInfo.PageNumber = 1;
			EntityCollection result;
			do
			{
				result = organization.RetrieveMultiple(query);
				for (int i = 0; i < result.Entities.Count; i++)
				{
					yield return result.Entities[i];
				}
				query.PageInfo.PageNumber++;
				query.PageInfo.PagingCookie = result.PagingCookie;
			}
			while (result.MoreRecords);
		}
	}
}
