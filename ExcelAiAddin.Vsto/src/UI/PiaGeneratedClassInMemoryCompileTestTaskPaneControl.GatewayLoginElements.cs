/*
 * Supplies a fixed block of JavaScript for the task pane's web page, covering the gateway sign-in
 * and registration overlay and the account bar with its menu. The static method builds nothing at
 * run time and returns the same text on every call. The script first binds one constant per page
 * element, then declares the mutable sign-in flags and mode strings with their starting values. It
 * ends with a default options object for the available sign-in and registration methods and for
 * legal acceptance. These names exist only once the text runs as page script; the method itself
 * executes none of it.
 */
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns a C# verbatim string, so the JavaScript keeps its line breaks and four-space
        /// indent as written. Inside a verbatim string, a double quote must be written twice. The
        /// script uses only single quotes, so it needs no escaping, but any double quote added
        /// later must be doubled. Every name is declared with const or let, so putting this text
        /// twice into one script scope is a SyntaxError, as is any other declaration of the same
        /// names in that scope.
        /// </summary>
        private static string BuildPiaGatewayLoginElementScript()
        {
            // Each lookup runs once, when the script executes. getElementById and querySelector
            // return null for a missing element, so every listed id and the gatewayLoginTitle
            // class must already be parsed by then, or the constant stays null. Starting state is
            // signed out, with the gateway and anonymous trial unusable, the overlay unpinned and
            // auth state uninitialized. Page mode starts at 'register' with automatic choice on,
            // login by 'phone', registration by 'email' and email login by code.
            // gatewayAuthOptions repeats these two default methods, enables phone and email for
            // both flows, and requires legal acceptance to register.
            return @"    const gatewayLoginOverlay = document.getElementById('gatewayLoginOverlay');
    const gatewayLoginTitle = document.querySelector('.gatewayLoginTitle');
    const gatewayLoginPage = document.getElementById('gatewayLoginPage');
    const gatewayRegisterPage = document.getElementById('gatewayRegisterPage');
    const gatewayLoginAccount = document.getElementById('gatewayLoginAccount');
    const gatewayRegisterAccount = document.getElementById('gatewayRegisterAccount');
    const gatewayLoginEmailModeSwitch = document.getElementById('gatewayLoginEmailModeSwitch');
    const gatewayEmailCodeModeButton = document.getElementById('gatewayEmailCodeMode');
    const gatewayEmailPasswordModeButton = document.getElementById('gatewayEmailPasswordMode');
    const gatewayPasswordLoginLayer = document.getElementById('gatewayPasswordLoginLayer');
    const gatewayCodeLoginLayer = document.getElementById('gatewayCodeLoginLayer');
    const gatewayPhoneLoginLayer = document.getElementById('gatewayPhoneLoginLayer');
    const gatewayEmailRegisterLayer = document.getElementById('gatewayEmailRegisterLayer');
    const gatewayPhoneRegisterLayer = document.getElementById('gatewayPhoneRegisterLayer');
    const gatewayPasswordLoginEmail = document.getElementById('gatewayPasswordLoginEmail');
    const gatewayLoginEmail = document.getElementById('gatewayLoginEmail');
    const gatewayLoginPhone = document.getElementById('gatewayLoginPhone');
    const gatewayLoginPassword = document.getElementById('gatewayLoginPassword');
    const gatewayLoginCode = document.getElementById('gatewayLoginCode');
    const gatewayLoginPhoneCode = document.getElementById('gatewayLoginPhoneCode');
    const gatewayRegisterEmail = document.getElementById('gatewayRegisterEmail');
    const gatewayRegisterPhone = document.getElementById('gatewayRegisterPhone');
    const gatewayRegisterPassword = document.getElementById('gatewayRegisterPassword');
    const gatewayRegisterPhonePassword = document.getElementById('gatewayRegisterPhonePassword');
    const gatewayRegisterPhoneConfirmPassword = document.getElementById('gatewayRegisterPhoneConfirmPassword');
    const gatewayRegisterCode = document.getElementById('gatewayRegisterCode');
    const gatewayRegisterPhoneCode = document.getElementById('gatewayRegisterPhoneCode');
    const gatewayRegistrationLegalRow = document.getElementById('gatewayRegistrationLegalRow');
    const gatewayRegistrationLegalAccepted = document.getElementById('gatewayRegistrationLegalAccepted');
    const gatewayOpenTermsButton = document.getElementById('gatewayOpenTerms');
    const gatewayOpenPrivacyButton = document.getElementById('gatewayOpenPrivacy');
    const gatewayLoginTabPassword = document.getElementById('gatewayLoginTabPassword');
    const gatewayLoginTabCode = document.getElementById('gatewayLoginTabCode');
    const gatewayLoginTabPhone = document.getElementById('gatewayLoginTabPhone');
    const gatewayRegisterTabEmail = document.getElementById('gatewayRegisterTabEmail');
    const gatewayRegisterTabPhone = document.getElementById('gatewayRegisterTabPhone');
    const gatewayShowLoginButton = document.getElementById('gatewayShowLogin');
    const gatewayShowRegisterButton = document.getElementById('gatewayShowRegister');
    const gatewaySendCodeButton = document.getElementById('gatewaySendCode');
    const gatewaySendPhoneCodeButton = document.getElementById('gatewaySendPhoneCode');
    const gatewayRegisterSendCodeButton = document.getElementById('gatewayRegisterSendCode');
    const gatewayRegisterSendPhoneCodeButton = document.getElementById('gatewayRegisterSendPhoneCode');
    const gatewayVerifyCodeButton = document.getElementById('gatewayVerifyCode');
    const gatewayRegisterSubmitButton = document.getElementById('gatewayRegisterSubmit');
    const gatewayLoginStatus = document.getElementById('gatewayLoginStatus');
    const gatewayLoginSettingsButton = document.getElementById('gatewayLoginSettings');
    const gatewayContinueTrialButton = document.getElementById('gatewayContinueTrial');
    const gatewayAccountBar = document.getElementById('gatewayAccountBar');
    const gatewayAccountText = document.getElementById('gatewayAccountText');
    const gatewayAccountStatusText = document.getElementById('gatewayAccountStatusText');
    const gatewayAccountMenuButton = document.getElementById('gatewayAccountMenuButton');
    const gatewayAccountMenu = document.getElementById('gatewayAccountMenu');
    const gatewayMemberLabel = document.getElementById('gatewayMemberLabel');
    const gatewayUserInfoLabel = document.getElementById('gatewayUserInfoLabel');
    const gatewayMemberStatus = document.getElementById('gatewayMemberStatus');
    const gatewayUserInfo = document.getElementById('gatewayUserInfo');
    const gatewayAccountLoginButton = document.getElementById('gatewayAccountLogin');
    const gatewayAccountRegisterButton = document.getElementById('gatewayAccountRegister');
    const gatewaySignOutButton = document.getElementById('gatewaySignOut');
    let gatewayUserLoggedIn = false;
    let gatewayUsable = false;
    let gatewayAnonymousTrialUsable = false;
    let gatewayAuthOverlayPinned = false;
    let gatewayAuthStateInitialized = false;
    let gatewayAccountMenuOpen = false;
    let gatewayLoginPageMode = 'register';
    let gatewayLoginPageModeAuto = true;
    let gatewaySuggestedLoginPageMode = 'register';
    let gatewayLoginMethod = 'phone';
    let gatewayRegisterMethod = 'email';
    let gatewayEmailLoginSubMode = 'code';
    let gatewayAuthOptions = {
      login: { phoneEnabled: true, emailEnabled: true },
      register: { phoneEnabled: true, emailEnabled: true },
      defaultLoginMethod: 'phone',
      defaultRegisterMethod: 'email',
      registrationLegal: {
        required: true,
        termsVersion: 'cn-account-2026-07-18',
        privacyPolicyVersion: 'cn-privacy-2026-07-18',
        termsUrl: 'https://www.product-site.example/terms.html',
        privacyPolicyUrl: 'https://www.product-site.example/privacy.html'
      }
    };
    let gatewayLoginSuccessTimer = null;";
        }
    }
}
