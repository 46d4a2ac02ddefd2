using Microsoft.Data.Sqlite;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Indexing
{
    public enum DuplicateMatchReason
    {
        None = 0,
        InternetMessageId = 1,
        ContentHash = 2,
        ConversationFingerprint = 3,
    }
}
