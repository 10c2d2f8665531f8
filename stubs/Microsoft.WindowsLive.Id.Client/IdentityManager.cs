// Stand-in for the Windows Live ID client library, a sign-in service that can't be had here.
// It signs in the account named by the environment variables LIVEID_USER (sign-in name) and
// LIVEID_CID (the account's cid); with either one unset, Authenticate() fails as if cancelled.
using System;

namespace Microsoft.WindowsLive.Id.Client
{
    public class IdentityManager
    {
        public static IdentityManager CreateInstance(string applicationId, string applicationName)
        {
            return new IdentityManager();
        }

        public Identity CreateIdentity()
        {
            return new Identity();
        }
    }

    public class Identity
    {
        public bool IsAuthenticated { get; private set; }
        public string UserName { get; private set; }
        public string cId { get; private set; }

        public bool Authenticate()
        {
            UserName = Environment.GetEnvironmentVariable("LIVEID_USER");
            cId = Environment.GetEnvironmentVariable("LIVEID_CID");
            IsAuthenticated = !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(cId);
            return IsAuthenticated;
        }

        public void CloseIdentityHandle()
        {
            IsAuthenticated = false;
        }
    }

    public class WLLogOnException : Exception
    {
        public string ErrorString { get { return Message; } }
        public Uri FlowUrl { get; private set; }
    }
}
