/*
 * Drives ShareApiClient's account calls against the shared test server held by ServerFixture:
 * login with and without device binding, registration by image captcha or SMS code, password
 * reset, and order handling. Each test builds its own client, except J9, which uses a logged-in
 * client from the fixture. Every captcha, SMS and reset code is read back from the server's
 * LastCode. So each request step must come right before the call that uses its code. Registrations
 * use distinct phone numbers because the server and its accounts are shared across the collection.
 */
using System.Net;
using System.Threading.Tasks;
using RevitLiteShare.Api;
using RevitLiteShare.Util;
using ShareServer;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>J6–J9: the login page, registration, password reset and the account window's calls.</summary>
    [Collection("server")]
    public sealed class AccountJobTests
    {
        /// <summary>
        /// The fixture is shared by every class in the "server" collection, so accounts and orders
        /// created here stay on the server for the other tests in it.
        /// </summary>
        private readonly ServerFixture _fx;
        public AccountJobTests(ServerFixture fx) { _fx = fx; }

        [Fact]
        public async Task J6_LoginBindsTheDeviceAndAnswersAccountOnlyWithoutLicence()
        {
            using var api = new ShareApiClient(_fx.Server.Url);
            // Without the trailing bind argument, the server refuses the login with
            // DEVICE_BIND_REQUIRED instead of binding the machine id.
            var refused = await Assert.ThrowsAsync<ApiException>(() =>
                api.LoginAsync(ShareServerHost.DemoUsername, ShareServerHost.DemoPassword, "J6-MACHINE", "pc", "2025"));
            Assert.Equal("DEVICE_BIND_REQUIRED", refused.Code);

            // Passing true as the extra argument binds J6-MACHINE. The demo account has no plan,
            // so the answer is account-only, with an authorisation message and a null plan.
            var result = await api.LoginAsync(ShareServerHost.DemoUsername, ShareServerHost.DemoPassword, "J6-MACHINE", "pc", "2025", true);
            Assert.True(result.AccountOnly);
            Assert.False(string.IsNullOrEmpty(result.AuthorizationMessage));
            Assert.Null(result.License.Plan);
            Assert.False(string.IsNullOrEmpty(result.Token));
            // The token is kept: an authorised call now succeeds.
            Assert.Equal(ShareServerHost.DemoUsername, MiniJson.GetString(await api.GetMeRawAsync(), "user", "username"));

            // The device is now bound, but the password is wrong: the refusal is a 401 rather than
            // a bind error.
            var wrong = await Assert.ThrowsAsync<ApiException>(() =>
                api.LoginAsync(ShareServerHost.DemoUsername, "nope", "J6-MACHINE", "pc", "2025"));
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
        }

        [Fact]
        public async Task J7_RegisterWithImageCaptchaOrSmsCode()
        {
            using var api = new ShareApiClient(_fx.Server.Url);
            var (image, captchaId) = await api.RequestCaptchaAsync();
            // The image must be longer than 8 bytes with 'P' as its second byte, which checks the
            // image's signature rather than its pixels.
            Assert.True(image.Length > 8 && image[1] == (byte)'P');
            await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("13900000001", "secret1", "Co", captchaId, "0000x"));
            (_, captchaId) = await api.RequestCaptchaAsync();
            // The wrong answer above raised ApiException, and a fresh captcha was fetched.
            // LastCode is the answer to that latest request, so it matches the id sent here.
            await api.RegisterAsync("13900000001", "secret1", "Co", captchaId, _fx.Server.LastCode);
            Assert.True((await api.LoginAsync("13900000001", "secret1", "J7", "pc", "2025", true)).AccountOnly);

            // The SMS channel: the phone stands as the verification id, as the register page sends it.
            await api.RequestSmsCodeAsync("13900000002");
            // The code is read straight after RequestSmsCodeAsync, because any other code request
            // in between would replace LastCode.
            await api.RegisterAsync("13900000002", "secret2", "Co", "13900000002", _fx.Server.LastCode);
            await api.LoginAsync("13900000002", "secret2", "J7", "pc", "2025", true);
        }

        [Fact]
        public async Task J8_PasswordResetBySmsCode()
        {
            using var api = new ShareApiClient(_fx.Server.Url);
            await api.RequestSmsCodeAsync("13900000003");
            // The company name is null here, so registration must accept a missing company.
            await api.RegisterAsync("13900000003", "before1", null, "13900000003", _fx.Server.LastCode);
            Assert.Equal(true, MiniJson.GetBool(await api.GetPasswordResetOptionsAsync(), "available"));
            await api.RequestPasswordResetCodeAsync("13900000003");
            await api.ResetPasswordAsync("13900000003", _fx.Server.LastCode, "after12");
            // After the reset the old password is refused, and the new one logs in on the same
            // device id.
            await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("13900000003", "before1", "J8", "pc", "2025", true));
            await api.LoginAsync("13900000003", "after12", "J8", "pc", "2025", true);
        }

        [Fact]
        public async Task J9_OrdersStayUnpaidWhenAPaymentNoteIsSubmitted()
        {
            using var api = await _fx.LoginAsync();
            // The key of the first sellable plan is taken, so the server must offer at least one
            // sellable plan.
            string plan = MiniJson.GetStringFrom(MiniJson.GetArray(await api.GetBillingRawAsync(), "sellable")[0], "key");
            string order = await api.CreateOrderAsync(plan);
            string id = MiniJson.GetString(order, "order", "id");
            Assert.Equal("pending", MiniJson.GetString(order, "order", "status"));
            // A payment note alone does not settle the order: the billing list still shows it as
            // pending.
            await api.MarkOrderPaidAsync(id, "transfer 123");
            var orders = MiniJson.GetArray(await api.GetBillingRawAsync(), "orders");
            var row = orders.Find(o => MiniJson.GetStringFrom(o, "id") == id);
            Assert.Equal("pending", MiniJson.GetStringFrom(row, "status"));
            // A pending order can be deleted, after which it no longer appears in the billing
            // list.
            await api.DeleteOrderAsync(id);
            Assert.DoesNotContain(MiniJson.GetArray(await api.GetBillingRawAsync(), "orders"), o => MiniJson.GetStringFrom(o, "id") == id);
        }
    }
}
