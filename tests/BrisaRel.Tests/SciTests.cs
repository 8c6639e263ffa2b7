using System.Collections.Specialized;
using BrisaRel.Api;
using BrisaRel.Sci;
using Xunit;

namespace BrisaRel.Tests
{
    public class SciTests : StandInTest
    {
        [Fact]
        public void CheckoutRequestNeedsTheStoreCredentials()
        {
            DalnoViaCallback callback = new DalnoViaCallback("demo-store", "demo-store-password");
            callback.SetUrl(baseUrl + "/payments/request");
            NameValueCollection order = new NameValueCollection();
            order.Add("amount", "25.00");
            // The order holds only the amount, yet the page lists store_id, so the callback must
            // add the store's own fields to the request.
            string page = callback.GetResponse(order);
            Assert.Contains("amount: 25.00\n", page);
            Assert.Contains("store_id: demo-store\n", page);

            DalnoViaCallback wrong = new DalnoViaCallback("demo-store", "wrong-password");
            wrong.SetUrl(callback.GetUrl());
            Assert.StartsWith("ERROR: Invalid store credentials", wrong.GetResponse(new NameValueCollection()));
        }

        [Fact]
        public void HttpGetRequestDecodesThePageAsUtf8()
        {
            string page = DalnoViaRequest.HttpGetRequest(baseUrl + "/payments/request?store_id=demo-store&security_password=demo-store-password&item_name=Caf%C3%A9");
            Assert.Contains("item_name: Café\n", page);
        }
    }

    public class DalnoViaUtilTests
    {
        [Fact]
        public void PaymentHashTakesTheFieldsInOrdinalKeyOrder()
        {
            NameValueCollection fields = new NameValueCollection();
            fields.Add("status", "paid");
            fields.Add("amount", "25.00");
            // In ordinal order the capital Currency sorts before amount and status, which gives
            // USD, 25.00, paid as in the comment below.
            fields.Add("Currency", "USD");
            // printf '%s' 'demo-store-password|USD|25.00|paid' | sha256sum
            Assert.Equal("72c3d74071547a2b3d28fac67f3aa3b303fb078b412acd4af980bbdf56250335", DalnoViaUtil.GetSciPaymentVerifyHash("demo-store-password", fields));
        }
    }
}
