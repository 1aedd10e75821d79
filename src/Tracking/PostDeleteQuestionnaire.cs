/*
 * Three empty plugin types share PostDeleteBase's logic, each keeping its own cached object type
 * code.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace MobileCrm.Server.Plugins.Tracking
{
    public class PostDeleteQuestionnaire : PostDeleteBase
    {
    }
    public class PostDeleteQuestionGroup : PostDeleteBase
    {
    }
    public class PostDeleteQuestion : PostDeleteBase
    {
    }
}
