/*
 * Drives the add-in's pane through AddinHarness against the gateway stub to check sign-in by email
 * code, password and phone, the anonymous session, credit checks on generation, token renewal
 * after expiry, support tickets and result feedback. Each test posts page messages and then polls
 * the state the pane pushes back with WaitForState until a predicate holds, so no step goes on
 * before the previous one shows in the state. The class fixture gives one stub to every test in
 * the class, and Start writes its base URL into providers.json before the add-in starts. Register,
 * SignOut and DebugCode wrap the message sequences that several tests repeat.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// The pane's gateway account, credits, support and feedback against the gateway stand-in.
    /// </summary>
    public sealed class GatewayTests : IClassFixture<GatewayStubFixture>
    {
        /// <summary>
        /// Set on every registration; the password-login test signs in with it, and phone
        /// registration sets it too.
        /// </summary>
        private const string Password = "secret-pass-1";
        /// <summary>
        /// Shared by all tests in the class, so accounts registered by one test stay on it for the
        /// rest; that is why each test uses its own email or phone number.
        /// </summary>
        private readonly GatewayStubFixture _stub;

        public GatewayTests(GatewayStubFixture stub)
        {
            _stub = stub;
        }

        [Fact]
        public void EmailCodeLoginShowsUnpaidUserSurvivesRestartAndSignOutClearsIt()
        {
            string email = "code.user@example.com";
            // Keeps the first harness's data folder; the first harness is disposed before the
            // second Start reuses it, which makes the second block a restart.
            string configHome;
            using (AddinHarness h = Start())
            {
                Register(h, email);
                SignOut(h);
                h.Post(new { type = "startPiaEmailLogin", email, purpose = "login" });
                // Register already issued a code, but SignOut replaced the status, so DebugCode
                // only sees the code from this startPiaEmailLogin.
                h.Post(new { type = "verifyPiaEmailLogin", email, code = DebugCode(h) });
                // Waits for isLoaded rather than the sign-in alone, because credits and plan are
                // read only once the entitlement has loaded; a new account has 0 effective credits
                // on the free plan.
                JObject state = h.WaitForState(s => (bool?)s.SelectToken("gatewayEntitlement.isLoaded") == true);
                Assert.Equal(email, (string)state.SelectToken("gatewayUser.email"));
                Assert.Equal(0, (int)state.SelectToken("gatewayEntitlement.effectiveCredits"));
                Assert.Equal("free", (string)state.SelectToken("gatewayEntitlement.planKey"));
                configHome = h.ConfigHome;
            }

            // A restart on the same data folder: the stored session signs the user in again.
            using (AddinHarness h = Start(configHome))
            {
                h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == true
                    && (string)s.SelectToken("gatewayUser.email") == email
                    && (bool?)s.SelectToken("gatewayEntitlement.isLoaded") == true);
                SignOut(h);
                // Signing out removes the stored session under the data root's auth folder, so the
                // next start would not sign in on its own.
                Assert.False(File.Exists(Path.Combine(h.Root, "auth", "gateway-user-session.dpapi")));
            }
        }

        [Fact]
        public void RegisterThenPasswordLoginAndWrongSecretsShowGatewayMessages()
        {
            string email = "password.user@example.com";
            using (AddinHarness h = Start())
            {
                Register(h, email);
                SignOut(h);
                h.Post(new { type = "passwordPiaEmailLogin", email, password = "wrong-password" });
                // The status must equal the gateway's message exactly, not merely contain it.
                h.WaitForState(s => (string)s["gatewayAuthStatus"] == "登录失败: 邮箱或密码不正确。");
                h.Post(new { type = "passwordPiaEmailLogin", email, password = Password });
                h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == true);
                SignOut(h);
                h.Post(new { type = "startPiaEmailLogin", email, purpose = "login" });
                // Picks a code that cannot match the issued one: 111111 if 000000 was issued,
                // otherwise 000000.
                string wrongCode = DebugCode(h) == "000000" ? "111111" : "000000";
                h.Post(new { type = "verifyPiaEmailLogin", email, code = wrongCode });
                h.WaitForState(s => (string)s["gatewayAuthStatus"] == "邮箱登录失败: 验证码不正确。");
            }
        }

        [Fact]
        public void PhoneRegisterAndLogin()
        {
            string phone = "13800138000";
            using (AddinHarness h = Start())
            {
                // Phone registration sends legalAccepted on both steps and sets the password on
                // the verify step; the login round below sends neither.
                h.Post(new { type = "startPiaPhoneLogin", phone, purpose = "register", legalAccepted = true });
                h.Post(new { type = "verifyPiaPhoneLogin", phone, code = DebugCode(h), purpose = "register", legalAccepted = true, password = Password });
                h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == true);
                SignOut(h);
                h.Post(new { type = "startPiaPhoneLogin", phone, purpose = "login" });
                h.Post(new { type = "verifyPiaPhoneLogin", phone, code = DebugCode(h), purpose = "login" });
                // Also checks phoneNumber, so the state must come from the phone account and not
                // from an earlier sign-in.
                h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == true
                    && (string)s.SelectToken("gatewayUser.phoneNumber") == phone);
            }
        }

        [Fact]
        public void AnonymousSessionHasNoTrialUsesAndGenerateAsksForLogin()
        {
            using (AddinHarness h = Start())
            {
                // With no sign-in the add-in holds an anonymous identity with no trial uses, so a
                // generate ends in a login request.
                h.WaitForState(s => (string)s.SelectToken("gatewayUser.identityType") == "anonymous"
                    && (int?)s.SelectToken("gatewayUser.trial.remainingUses") == 0
                    && (bool?)s.SelectToken("gatewayUser.isLoggedIn") == false);
                h.Post(new { type = "generate", prompt = "在 A1 写入 1" });
                h.WaitForState(s => (string)s["statusText"] == "请先完成登录或注册。");
            }
        }

        [Fact]
        public void GenerateIsRefusedWhileUnpaidAndRunsWithGrantedCreditsAndTicketIsFiledAfterTheSignInExpired()
        {
            string email = "paying.user@example.com";
            // The prompt carries a complete C# class whose Run writes done to C2 (row 2, column
            // 3), which the assertion below reads back.
            string prompt = "在 C2 写入 done\n```csharp\nusing Excel = Microsoft.Office.Interop.Excel;\npublic class PiaGeneratedOperation\n{\n    public void Run(Excel.Application app)\n    {\n        ((Excel.Range)((Excel.Worksheet)app.ActiveSheet).Cells[2, 3]).Value2 = \"done\";\n    }\n}\n```";
            // A machine with a German date culture: the sign-in's expiry must still be read, or the token is never renewed.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            // Its own stub whose access tokens last 2 seconds; the harness is disposed before the
            // stub, and the finally below resets the culture even when an assertion fails.
            using (GatewayStubFixture stub = new GatewayStubFixture(null, "--access-token-seconds 2"))
            using (AddinHarness h = Start(stub: stub))
            try
            {
                Register(h, email);
                h.WaitForState(s => (bool?)s.SelectToken("gatewayEntitlement.isLoaded") == true);
                h.Post(new { type = "generate", prompt, autoRunEnabled = true });
                // With 0 credits the generate is refused; EndsWith is used because the status
                // starts with a prefix of its own.
                h.WaitForState(s => ((string)s["statusText"]).EndsWith("额度不足，请充值后继续使用。", StringComparison.Ordinal), 60000);

                // Each pause outlasts the access token, so the next call works only on a refreshed sign-in.
                stub.GrantCredits(email, 2);
                // 2500 ms outlasts the 2-second token, so this generate needs the sign-in renewed
                // under the de-DE culture.
                Thread.Sleep(2500);
                h.Post(new { type = "generate", prompt, autoRunEnabled = true });
                h.WaitForState(s => (string)s["statusText"] == "执行完成。", 90000);
                Assert.Equal("done", h.Invoke(() => ((Excel.Range)((Excel.Worksheet)h.Excel.ActiveSheet).Cells[2, 3]).Value2));
                // 2 credits granted, one generate run, so 1 remains.
                h.WaitForState(s => (int?)s.SelectToken("gatewayEntitlement.effectiveCredits") == 1);
                Thread.Sleep(2500);
                h.Post(new { type = "supportCreate", category = "bug", body = "过期后提交" });
                // A second pause lets the token expire again before the ticket is filed.
                JObject state = h.WaitForState(s => ((string)s.SelectToken("support.status") ?? string.Empty).StartsWith("反馈已提交", StringComparison.Ordinal));
                // Filing the ticket does not spend a credit; the count stays at 1.
                Assert.Equal(1, (int)state.SelectToken("gatewayEntitlement.effectiveCredits"));
            }
            finally
            {
                // Resets the default culture so that later tests do not run under de-DE.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void SupportTicketAndResultFeedbackAreSent()
        {
            using (AddinHarness h = Start())
            {
                Register(h, "support.user@example.com");
                h.Post(new { type = "supportCreate", category = "bug", body = "导入后列宽不对", attachments = new[] { new { fileName = "a.png", mimeType = "image/png", sizeBytes = 3, base64Data = "AAAA" } } });
                JObject state = h.WaitForState(s => ((string)s.SelectToken("support.status") ?? string.Empty).StartsWith("反馈已提交", StringComparison.Ordinal));
                // The new ticket comes first in the list, and its subject is the body that was
                // sent.
                Assert.Equal("导入后列宽不对", (string)state.SelectToken("support.tickets[0].subject"));
                Assert.Equal("a.png", (string)state.SelectToken("support.selectedTicket.messages[0].attachments[0].fileName"));
                // Rates the result at log index 0 with an empty log key; only the thank-you status
                // is checked.
                h.Post(new { type = "submitResultFeedback", rating = "like", logIndex = 0, logKey = "", message = "执行成功。", detail = "A1=1" });
                h.WaitForState(s => (string)s["statusText"] == "感谢反馈，已记录为有用。");
            }
        }

        /// <summary>
        /// Writes providers.json with only GatewayBaseUrl; on a restart configure runs again, so
        /// the file is rewritten with the same URL, and because the URL is set the harness does not
        /// replace it with its closed port.
        /// </summary>
        private AddinHarness Start(string configHome = null, GatewayStubFixture stub = null)
        {
            return AddinHarness.Start(
                configure: root => File.WriteAllText(Path.Combine(root, "providers.json"), JsonConvert.SerializeObject(new { GatewayBaseUrl = (stub ?? _stub).BaseUrl })),
                configHome: configHome);
        }

        /// <summary>
        /// Waits for both the sign-in and the exact success status, so later steps start from a
        /// signed-in state.
        /// </summary>
        private static void Register(AddinHarness h, string email)
        {
            h.Post(new { type = "startPiaEmailLogin", email, purpose = "register", legalAccepted = true });
            h.Post(new { type = "registerPiaEmail", email, password = Password, code = DebugCode(h), legalAccepted = true });
            h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == true && (string)s["gatewayAuthStatus"] == "注册成功，已登录。");
        }

        private static void SignOut(AddinHarness h)
        {
            h.Post(new { type = "signOutPiaGateway" });
            h.WaitForState(s => (bool?)s.SelectToken("gatewayUser.isLoggedIn") == false && (string)s["gatewayAuthStatus"] == "已退出登录。");
        }

        /// <summary>
        /// The stand-in has no mail or SMS delivery, so the code comes back in the status text.
        /// </summary>
        private static string DebugCode(AddinHarness h)
        {
            // The code must be the last six digits of the status, straight after its label; the
            // capture group below returns them.
            JObject state = h.WaitForState(s => Regex.IsMatch((string)s["gatewayAuthStatus"] ?? string.Empty, @"调试验证码：\d{6}$"));
            return Regex.Match((string)state["gatewayAuthStatus"], @"(\d{6})$").Groups[1].Value;
        }
    }
}
