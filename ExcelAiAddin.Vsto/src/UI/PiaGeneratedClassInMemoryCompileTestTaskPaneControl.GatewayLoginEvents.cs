/*
 * Holds the page-side JavaScript that wires up the gateway sign-in and sign-up forms. The script
 * picks a login or registration method from what the user types or clicks, then validates the
 * fields. It sends each request to the host through post, with a type such as startPiaEmailLogin,
 * verifyPiaPhoneLogin or registerPiaEmail. Every other element, state variable and helper it names
 * besides its own four functions must already exist in the page before it runs. Each listener is
 * attached only when its element exists. The script ends with applyGatewayLoginMode so the
 * starting mode is drawn after every handler is in place.
 */
namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        /// <summary>
        /// Returns the same verbatim literal on every call, so the script depends on no C# state.
        /// Inside a verbatim string a double quote would have to be doubled, so the script uses
        /// single quotes only. Each submit handler keeps one order. It first checks that the method
        /// is enabled in gatewayAuthOptions. It then reads the fields and focuses the first empty
        /// or invalid one with an error status. For registration it next requires legal acceptance.
        /// Finally it pins the overlay, shows a progress status and posts. Registration passwords
        /// must be 8 to 128 characters, and only the phone path also checks a confirmation field.
        /// </summary>
        private static string BuildPiaGatewayLoginEventScript()
        {
            // Pinning sets gatewayAuthOverlayPinned, turns off automatic page mode and cancels any
            // pending success timer. It also re-shows the overlay without its success class, which
            // keeps the form up while the host answers. The continue-trial button clears the pin,
            // but only when gatewayAnonymousTrialUsable is set. Typing in a combined account field
            // infers its kind. A phone selects the first phone method, while an email picks
            // password or code from gatewayEmailLoginSubMode. Enter steps through fields, for
            // example register email, then password, then code, then submit. Clicks outside the
            // account bar close the account menu, and the menu stops propagation so clicks inside
            // keep it open.
            return @"    function focusGatewayInput(input) {
      if (input && input.focus) {
        input.focus();
      }
    }

    function pinGatewayAuthOverlayForFormAction() {
      gatewayAuthOverlayPinned = true;
      gatewayLoginPageModeAuto = false;
      if (gatewayLoginSuccessTimer) {
        clearTimeout(gatewayLoginSuccessTimer);
        gatewayLoginSuccessTimer = null;
      }
      if (gatewayLoginOverlay) {
        gatewayLoginOverlay.hidden = false;
        gatewayLoginOverlay.classList.remove('success');
      }
      if (gatewayContinueTrialButton) {
        gatewayContinueTrialButton.hidden = true;
      }
    }

    function handleGatewayLoginAccountChanged() {
      const kind = inferGatewayAccountKind(readInputValue(gatewayLoginAccount, true), 'login');
      if (kind === 'phone') {
        gatewayLoginMethod = firstGatewayLoginMethod('phone');
      } else if (kind === 'email') {
        gatewayLoginMethod = firstGatewayLoginMethod(gatewayEmailLoginSubMode === 'password' ? 'password' : 'code');
      }
      syncGatewayUnifiedAccounts();
      applyGatewayLoginMode();
    }

    function handleGatewayRegisterAccountChanged() {
      const kind = inferGatewayAccountKind(readInputValue(gatewayRegisterAccount, true), 'register');
      if (kind === 'phone') {
        gatewayRegisterMethod = firstGatewayRegisterMethod('phone');
      } else if (kind === 'email') {
        gatewayRegisterMethod = firstGatewayRegisterMethod('email');
      }
      syncGatewayUnifiedAccounts();
      applyGatewayLoginMode();
    }

    if (gatewayLoginAccount) {
      gatewayLoginAccount.addEventListener('input', handleGatewayLoginAccountChanged);
      gatewayLoginAccount.addEventListener('keydown', event => {
        if (event.key !== 'Enter') {
          return;
        }
        event.preventDefault();
        handleGatewayLoginAccountChanged();
        if (gatewayLoginMethod === 'password') {
          focusGatewayInput(gatewayLoginPassword);
        } else if (gatewayLoginMethod === 'phone') {
          gatewaySendPhoneCodeButton && gatewaySendPhoneCodeButton.click && gatewaySendPhoneCodeButton.click();
        } else {
          gatewaySendCodeButton && gatewaySendCodeButton.click && gatewaySendCodeButton.click();
        }
      });
    }
    if (gatewayRegisterAccount) {
      gatewayRegisterAccount.addEventListener('input', handleGatewayRegisterAccountChanged);
      gatewayRegisterAccount.addEventListener('keydown', event => {
        if (event.key !== 'Enter') {
          return;
        }
        event.preventDefault();
        handleGatewayRegisterAccountChanged();
        if (gatewayRegisterMethod === 'phone') {
          gatewayRegisterSendPhoneCodeButton && gatewayRegisterSendPhoneCodeButton.click && gatewayRegisterSendPhoneCodeButton.click();
        } else {
          focusGatewayInput(gatewayRegisterPassword);
        }
      });
    }
    if (gatewayEmailCodeModeButton) {
      gatewayEmailCodeModeButton.addEventListener('click', () => {
        gatewayEmailLoginSubMode = 'code';
        if (inferGatewayAccountKind(readInputValue(gatewayLoginAccount, true), 'login') !== 'phone') {
          gatewayLoginMethod = firstGatewayLoginMethod('code');
        }
        syncGatewayUnifiedAccounts();
        applyGatewayLoginMode();
        focusGatewayInput(gatewayLoginCode);
      });
    }
    if (gatewayEmailPasswordModeButton) {
      gatewayEmailPasswordModeButton.addEventListener('click', () => {
        gatewayEmailLoginSubMode = 'password';
        if (inferGatewayAccountKind(readInputValue(gatewayLoginAccount, true), 'login') !== 'phone') {
          gatewayLoginMethod = firstGatewayLoginMethod('password');
        }
        syncGatewayUnifiedAccounts();
        applyGatewayLoginMode();
        focusGatewayInput(gatewayLoginPassword);
      });
    }

    if (gatewaySendCodeButton) {
      gatewaySendCodeButton.addEventListener('click', () => {
        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'code')) {
          setGatewayLoginStatus('邮箱登录已关闭。', true);
          return;
        }
        const email = readCodeLoginEmail();
        if (!email) {
          setGatewayLoginStatus('请输入邮箱。', true);
          focusGatewayInput(gatewayLoginEmail);
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在发送验证码...', false);
        post({ type: 'startPiaEmailLogin', email: email, purpose: 'login' });
      });
    }
    if (gatewayRegisterSendCodeButton) {
      gatewayRegisterSendCodeButton.addEventListener('click', () => {
        if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'email')) {
          setGatewayLoginStatus('邮箱注册已关闭。', true);
          return;
        }
        const email = readRegisterEmail();
        if (!email) {
          setGatewayLoginStatus('请输入邮箱。', true);
          focusGatewayInput(gatewayRegisterEmail);
          return;
        }
        if (!requireGatewayRegistrationLegal()) {
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在发送验证码...', false);
        post({
          type: 'startPiaEmailLogin',
          email: email,
          purpose: 'register',
          legalAccepted: true
        });
      });
    }
    if (gatewayRegisterSendPhoneCodeButton) {
      gatewayRegisterSendPhoneCodeButton.addEventListener('click', () => {
        if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'phone')) {
          setGatewayLoginStatus('手机注册已关闭。', true);
          return;
        }
        const phone = readRegisterPhone();
        if (!phone) {
          setGatewayLoginStatus('请输入手机号。', true);
          focusGatewayInput(gatewayRegisterPhone);
          return;
        }
        if (!requireGatewayRegistrationLegal()) {
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在发送手机验证码...', false);
        post({
          type: 'startPiaPhoneLogin',
          phone: phone,
          purpose: 'register',
          legalAccepted: true
        });
      });
    }
    if (gatewaySendPhoneCodeButton) {
      gatewaySendPhoneCodeButton.addEventListener('click', () => {
        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'phone')) {
          setGatewayLoginStatus('手机登录已关闭。', true);
          return;
        }
        const phone = readPhoneLoginPhone();
        if (!phone) {
          setGatewayLoginStatus('请输入手机号。', true);
          focusGatewayInput(gatewayLoginPhone);
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在发送手机验证码...', false);
        post({ type: 'startPiaPhoneLogin', phone: phone, purpose: 'login' });
      });
    }
    if (gatewayVerifyCodeButton) {
      gatewayVerifyCodeButton.addEventListener('click', () => {
        if (gatewayLoginMethod === 'password') {
          if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'password')) {
            setGatewayLoginStatus('邮箱登录已关闭。', true);
            return;
          }
          const email = readPasswordLoginEmail();
          const password = readGatewayPassword();
          if (!email) {
            setGatewayLoginStatus('请输入邮箱。', true);
            focusGatewayInput(gatewayPasswordLoginEmail);
            return;
          }
          if (!password) {
            setGatewayLoginStatus('请输入密码。', true);
            focusGatewayInput(gatewayLoginPassword);
            return;
          }
          pinGatewayAuthOverlayForFormAction();
          setGatewayLoginStatus('正在登录...', false);
          post({ type: 'passwordPiaEmailLogin', email: email, password: password });
          return;
        }

        if (gatewayLoginMethod === 'phone') {
          if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'phone')) {
            setGatewayLoginStatus('手机登录已关闭。', true);
            return;
          }
          const phone = readPhoneLoginPhone();
          const code = readPhoneLoginCode();
          if (!phone) {
            setGatewayLoginStatus('请输入手机号。', true);
            focusGatewayInput(gatewayLoginPhone);
            return;
          }
          if (!code) {
            setGatewayLoginStatus('请输入手机验证码。', true);
            focusGatewayInput(gatewayLoginPhoneCode);
            return;
          }
          pinGatewayAuthOverlayForFormAction();
          setGatewayLoginStatus('正在登录...', false);
          post({ type: 'verifyPiaPhoneLogin', phone: phone, code: code, purpose: 'login' });
          return;
        }

        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'code')) {
          setGatewayLoginStatus('邮箱登录已关闭。', true);
          return;
        }
        const email = readCodeLoginEmail();
        const code = readGatewayCode();
        if (!email) {
          setGatewayLoginStatus('请输入邮箱。', true);
          focusGatewayInput(gatewayLoginEmail);
          return;
        }
        if (!code) {
          setGatewayLoginStatus('请输入验证码。', true);
          focusGatewayInput(gatewayLoginCode);
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在登录...', false);
        post({ type: 'verifyPiaEmailLogin', email: email, code: code });
      });
    }
    if (gatewayRegisterSubmitButton) {
      gatewayRegisterSubmitButton.addEventListener('click', () => {
        if (gatewayRegisterMethod === 'phone') {
          if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'phone')) {
            setGatewayLoginStatus('手机注册已关闭。', true);
            return;
          }
          const phone = readRegisterPhone();
          const password = readRegisterPhonePassword();
          const confirmPassword = readRegisterPhoneConfirmPassword();
          const code = readRegisterPhoneCode();
          if (!phone) {
            setGatewayLoginStatus('请输入手机号。', true);
            focusGatewayInput(gatewayRegisterPhone);
            return;
          }
          if (password.length < 8 || password.length > 128) {
            setGatewayLoginStatus('密码长度需要为 8 到 128 个字符。', true);
            focusGatewayInput(gatewayRegisterPhonePassword);
            return;
          }
          if (password !== confirmPassword) {
            setGatewayLoginStatus('两次输入的密码不一致。', true);
            focusGatewayInput(gatewayRegisterPhoneConfirmPassword);
            return;
          }
          if (!code) {
            setGatewayLoginStatus('请输入手机验证码。', true);
            focusGatewayInput(gatewayRegisterPhoneCode);
            return;
          }
          if (!requireGatewayRegistrationLegal()) {
            return;
          }
          pinGatewayAuthOverlayForFormAction();
          setGatewayLoginStatus('正在注册...', false);
          post({
            type: 'verifyPiaPhoneLogin',
            phone: phone,
            code: code,
            purpose: 'register',
            legalAccepted: true,
            password: password
          });
          return;
        }

        if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'email')) {
          setGatewayLoginStatus('邮箱注册已关闭。', true);
          return;
        }
        const email = readRegisterEmail();
        const password = readRegisterPassword();
        const code = readRegisterCode();
        if (!email) {
          setGatewayLoginStatus('请输入邮箱。', true);
          focusGatewayInput(gatewayRegisterEmail);
          return;
        }
        if (password.length < 8 || password.length > 128) {
          setGatewayLoginStatus('密码长度需要为 8 到 128 个字符。', true);
          focusGatewayInput(gatewayRegisterPassword);
          return;
        }
        if (!code) {
          setGatewayLoginStatus('请输入验证码。', true);
          focusGatewayInput(gatewayRegisterCode);
          return;
        }
        if (!requireGatewayRegistrationLegal()) {
          return;
        }
        pinGatewayAuthOverlayForFormAction();
        setGatewayLoginStatus('正在注册...', false);
        post({
          type: 'registerPiaEmail',
          email: email,
          password: password,
          code: code,
          legalAccepted: true
        });
      });
    }
    if (gatewayLoginTabPassword) {
      gatewayLoginTabPassword.addEventListener('click', () => {
        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'password')) {
          applyGatewayLoginMode();
          return;
        }
        setGatewayLoginMethod('password');
        focusGatewayInput(gatewayPasswordLoginEmail);
      });
    }
    if (gatewayLoginTabCode) {
      gatewayLoginTabCode.addEventListener('click', () => {
        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'code')) {
          applyGatewayLoginMode();
          return;
        }
        setGatewayLoginMethod('code');
        focusGatewayInput(gatewayLoginEmail);
      });
    }
    if (gatewayLoginTabPhone) {
      gatewayLoginTabPhone.addEventListener('click', () => {
        if (!isGatewayLoginMethodEnabled(gatewayAuthOptions, 'phone')) {
          applyGatewayLoginMode();
          return;
        }
        setGatewayLoginMethod('phone');
        focusGatewayInput(gatewayLoginPhone);
      });
    }
    if (gatewayRegisterTabEmail) {
      gatewayRegisterTabEmail.addEventListener('click', () => {
        if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'email')) {
          applyGatewayLoginMode();
          return;
        }
        setGatewayRegisterMethod('email');
        focusGatewayInput(gatewayRegisterEmail);
      });
    }
    if (gatewayRegisterTabPhone) {
      gatewayRegisterTabPhone.addEventListener('click', () => {
        if (!isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'phone')) {
          applyGatewayLoginMode();
          return;
        }
        setGatewayRegisterMethod('phone');
        focusGatewayInput(gatewayRegisterPhone);
      });
    }
    if (gatewayShowLoginButton) {
      gatewayShowLoginButton.addEventListener('click', () => {
        if (!hasGatewayLoginMethod()) {
          setGatewayLoginStatus('登录入口已关闭。', true);
          return;
        }
        setGatewayLoginPageMode('login', true);
        focusGatewayInput(gatewayLoginAccount || (gatewayLoginMethod === 'phone' ? gatewayLoginPhone : (gatewayLoginMethod === 'code' ? gatewayLoginEmail : gatewayPasswordLoginEmail)));
      });
    }
    if (gatewayShowRegisterButton) {
      gatewayShowRegisterButton.addEventListener('click', () => {
        if (!hasGatewayRegisterMethod()) {
          setGatewayLoginStatus('注册入口已关闭。', true);
          return;
        }
        setGatewayLoginPageMode('register', true);
        focusGatewayInput(gatewayRegisterAccount || (gatewayRegisterMethod === 'phone' ? gatewayRegisterPhone : gatewayRegisterEmail));
      });
    }
    if (gatewayAccountLoginButton) {
      gatewayAccountLoginButton.addEventListener('click', () => {
        if (!hasGatewayLoginMethod()) {
          setGatewayLoginStatus('登录入口已关闭。', true);
          return;
        }
        setGatewayAccountMenuOpen(false);
        focusPiaGatewayLogin('', 'login', false);
      });
    }
    if (gatewayAccountRegisterButton) {
      gatewayAccountRegisterButton.addEventListener('click', () => {
        if (!hasGatewayRegisterMethod()) {
          setGatewayLoginStatus('注册入口已关闭。', true);
          return;
        }
        setGatewayAccountMenuOpen(false);
        focusPiaGatewayLogin('', 'register', false);
      });
    }
    if (gatewayAccountMenuButton) {
      gatewayAccountMenuButton.addEventListener('click', event => {
        event.preventDefault();
        event.stopPropagation();
        setGatewayAccountMenuOpen(!gatewayAccountMenuOpen);
      });
    }
    if (gatewayAccountMenu) {
      gatewayAccountMenu.addEventListener('click', event => {
        event.stopPropagation();
      });
    }
    if (gatewaySignOutButton) {
      gatewaySignOutButton.addEventListener('click', () => {
        setGatewayAccountMenuOpen(false);
        post({ type: 'signOutPiaGateway' });
      });
    }
    if (gatewayOpenTermsButton) {
      gatewayOpenTermsButton.addEventListener('click', event => {
        event.preventDefault();
        const legal = gatewayAuthOptions.registrationLegal || {};
        post({ type: 'openExternalUrl', url: legal.termsUrl || 'https://www.addin-portal.example/terms.html' });
      });
    }
    if (gatewayOpenPrivacyButton) {
      gatewayOpenPrivacyButton.addEventListener('click', event => {
        event.preventDefault();
        const legal = gatewayAuthOptions.registrationLegal || {};
        post({ type: 'openExternalUrl', url: legal.privacyPolicyUrl || 'https://www.addin-portal.example/privacy.html' });
      });
    }
    if (gatewayLoginSettingsButton) {
      gatewayLoginSettingsButton.addEventListener('click', () => {
        post({ type: 'openPiaSettingsDialog' });
      });
    }
    if (gatewayContinueTrialButton) {
      gatewayContinueTrialButton.addEventListener('click', () => {
        if (!gatewayAnonymousTrialUsable) {
          return;
        }
        gatewayAuthOverlayPinned = false;
        setGatewayLoginStatus('', false);
        if (gatewayLoginOverlay) {
          gatewayLoginOverlay.hidden = true;
          gatewayLoginOverlay.classList.remove('success');
        }
        gatewayContinueTrialButton.hidden = true;
        gatewayUsable = true;
        if (gatewayAccountBar) {
          gatewayAccountBar.hidden = false;
        }
      });
    }
    if (gatewayLoginCode) {
      gatewayLoginCode.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayVerifyCodeButton && gatewayVerifyCodeButton.click && gatewayVerifyCodeButton.click();
        }
      });
    }
    if (gatewayLoginPhoneCode) {
      gatewayLoginPhoneCode.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayVerifyCodeButton && gatewayVerifyCodeButton.click && gatewayVerifyCodeButton.click();
        }
      });
    }
    if (gatewayLoginPassword) {
      gatewayLoginPassword.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayVerifyCodeButton && gatewayVerifyCodeButton.click && gatewayVerifyCodeButton.click();
        }
      });
    }
    if (gatewayRegisterCode) {
      gatewayRegisterCode.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayRegisterSubmitButton && gatewayRegisterSubmitButton.click && gatewayRegisterSubmitButton.click();
        }
      });
    }
    if (gatewayRegisterPhoneCode) {
      gatewayRegisterPhoneCode.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayRegisterSubmitButton && gatewayRegisterSubmitButton.click && gatewayRegisterSubmitButton.click();
        }
      });
    }
    if (gatewayRegisterPassword) {
      gatewayRegisterPassword.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          focusGatewayInput(gatewayRegisterCode);
        }
      });
    }
    if (gatewayRegisterPhonePassword) {
      gatewayRegisterPhonePassword.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          focusGatewayInput(gatewayRegisterPhoneConfirmPassword);
        }
      });
    }
    if (gatewayRegisterPhoneConfirmPassword) {
      gatewayRegisterPhoneConfirmPassword.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          focusGatewayInput(gatewayRegisterPhoneCode);
        }
      });
    }
    document.addEventListener('click', event => {
      if (!gatewayAccountMenuOpen) {
        return;
      }
      if (gatewayAccountBar && event.target && gatewayAccountBar.contains(event.target)) {
        return;
      }
      setGatewayAccountMenuOpen(false);
    });
    document.addEventListener('keydown', event => {
      if (event.key === 'Escape' && gatewayAccountMenuOpen) {
        setGatewayAccountMenuOpen(false);
        gatewayAccountMenuButton && gatewayAccountMenuButton.focus && gatewayAccountMenuButton.focus();
      }
    });
    if (gatewayLoginEmail) {
      gatewayLoginEmail.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewaySendCodeButton && gatewaySendCodeButton.click && gatewaySendCodeButton.click();
        }
      });
    }
    if (gatewayLoginPhone) {
      gatewayLoginPhone.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewaySendPhoneCodeButton && gatewaySendPhoneCodeButton.click && gatewaySendPhoneCodeButton.click();
        }
      });
    }
    if (gatewayPasswordLoginEmail) {
      gatewayPasswordLoginEmail.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          focusGatewayInput(gatewayLoginPassword);
        }
      });
    }
    if (gatewayRegisterEmail) {
      gatewayRegisterEmail.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          focusGatewayInput(gatewayRegisterPassword);
        }
      });
    }
    if (gatewayRegisterPhone) {
      gatewayRegisterPhone.addEventListener('keydown', event => {
        if (event.key === 'Enter') {
          event.preventDefault();
          gatewayRegisterSendPhoneCodeButton && gatewayRegisterSendPhoneCodeButton.click && gatewayRegisterSendPhoneCodeButton.click();
        }
      });
    }
    applyGatewayLoginMode();";
        }
    }
}
