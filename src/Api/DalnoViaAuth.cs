/*
 * Holds the account name, api id and api password given at construction, with read-only access.
 * ToString shows the first two, prints eight asterisks in place of a non-empty password, and
 * prints nothing when the password is empty.
 */
namespace BrisaRel.Api
{
    public class DalnoViaAuth
    {
        protected string accountName;
        protected string apiId;
        protected string apiPass;

        public DalnoViaAuth(string accountName, string apiId, string apiPass)
        {
            this.accountName = accountName;
            this.apiId = apiId;
            this.apiPass = apiPass;
        }

        public string AccountName
        {
            get { return accountName; }
        }

        public string ApiId
        {
            get { return apiId; }
        }
        public string ApiPass
        {
            get { return apiPass; }
        }

        public override string ToString()
        {
            return "Account: " + accountName + " ApiId: " + apiId + " ApiPass: " + (string.IsNullOrEmpty(apiPass) ? "" : "********");
        }
    }
}
