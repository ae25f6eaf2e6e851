/*
 * Builds, as one C# string, a JavaScript block that drives the task pane's gateway sign-in,
 * registration and account-bar UI. Its functions share mutable page-level state
 * (gatewayAuthOptions, gatewayLoginPageMode, gatewayLoginMethod, gatewayRegisterMethod,
 * gatewayEmailLoginSubMode and several visibility flags). Auth options are normalized so each
 * enabled flag defaults to true and an unusable default method falls back to the first enabled
 * one; applyGatewayLoginMode then recomputes which pages, tabs and input layers are hidden.
 * renderGatewayAuthState takes each new auth snapshot, updates the login and trial flags, overlay,
 * account bar and inputs, disables every listed control while busyAuth is truthy, and sets the
 * status line. The single account field is copied into the phone or email fields by
 * syncGatewayUnifiedAccounts, so the read helpers call it first.
 */
namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Takes no arguments and reads no instance state, so each call returns identical text. The
        /// script only declares functions and invokes none of them. They use identifiers the script
        /// does not declare, such as gatewayAuthOptions, gatewayUserLoggedIn,
        /// gatewayAuthOverlayPinned, the element variables, piaUiText and localizePiaHostText. All
        /// of these must therefore exist in the scope where the script runs before any of its
        /// functions is called.
        /// </summary>
        private static string BuildPiaGatewayLoginScript()
        {
            // The verbatim literal keeps regex escapes such as \d and \s exactly as written. The
            // script uses only single quotes and backticks, so no quote doubling is needed. When
            // just one account method is enabled for a page, inferGatewayAccountKind returns that
            // method whatever the text is. With both enabled, 'a@b' has '@' after index 0 and
            // counts as email, '12345' meets the five-character phone pattern, and '1234' yields
            // '', so syncGatewayUnifiedAccounts leaves the method unchanged. The success animation
            // runs only when loggedIn turns true after the first render. Otherwise the overlay is
            // hidden when the gateway is usable and not pinned.
            return @"
    function setGatewayLoginStatus(text, isError) {
      if (!gatewayLoginStatus) {
        return;
      }
      const displayText = localizePiaHostText(text || '');
      gatewayLoginStatus.textContent = displayText;
      gatewayLoginStatus.classList.toggle('error', !!isError);
      gatewayLoginStatus.title = displayText;
      gatewayLoginStatus.hidden = !displayText;
    }

    function setGatewayAccountMenuOpen(open) {
      gatewayAccountMenuOpen = !!open;
      if (gatewayAccountMenu) {
        gatewayAccountMenu.hidden = !gatewayAccountMenuOpen;
      }
      if (gatewayAccountMenuButton) {
        gatewayAccountMenuButton.setAttribute('aria-expanded', gatewayAccountMenuOpen ? 'true' : 'false');
      }
      if (gatewayAccountBar) {
        gatewayAccountBar.classList.toggle('menuOpen', gatewayAccountMenuOpen);
      }
    }

    function normalizeGatewayCountryCode(countryCode) {
      return String(countryCode || '').trim().toUpperCase();
    }

    function formatGatewayPhoneForDisplay(phone, countryCode) {
      const rawPhone = String(phone || '').trim();
      if (!rawPhone) {
        return '';
      }
      if (normalizeGatewayCountryCode(countryCode) === 'CN') {
        return rawPhone.replace(/^\+86[\s-]*/, '').trim();
      }
      return rawPhone;
    }

    function formatGatewayMarketText(market) {
      const normalized = String(market || '').trim().toLowerCase();
      if (normalized === 'domestic' || normalized === 'cn' || normalized === 'china') {
        return piaUiText('国内区', 'Domestic');
      }
      if (normalized === 'international' || normalized === 'global' || normalized === 'overseas') {
        return piaUiText('国际区', 'International');
      }
      return String(market || '').trim();
    }

    function formatGatewayPlanText(plan) {
      const text = String(plan || '').trim();
      const normalized = text.toLowerCase();
      if (!text || normalized === 'basic') {
        return piaUiText('普通会员', 'Basic');
      }
      if (normalized === 'free' || normalized.endsWith(' free') || normalized.indexOf('free') >= 0) {
        return piaUiText('免费版', 'Free');
      }
      return text;
    }

    function formatGatewayUserInfo(user) {
      const email = String((user && user.email) || '').trim();
      const phone = formatGatewayPhoneForDisplay((user && user.phoneNumber) || '', (user && user.countryCode) || '');
      return phone || email || piaUiText('已登录', 'Signed in');
    }

    function setGatewayMenuButtonVisible(button, visible) {
      if (!button) {
        return;
      }
      button.hidden = !visible;
      button.disabled = button.disabled && visible ? button.disabled : false;
    }

    function formatGatewayTrialTopText(remainingUses) {
      return `${piaUiText('未登录试用', 'Trial mode')} · ${piaUiText('剩余 ', 'Remaining ')}${remainingUses}${piaUiText(' 次', ' uses')}`;
    }

    function formatGatewayTrialQuotaText(usedUses, grantedUses, remainingUses) {
      return `${piaUiText('剩余 ', 'Remaining ')}${remainingUses}${piaUiText(' 次', ' uses')} · ${piaUiText('已用 ', 'Used ')}${usedUses}/${grantedUses}`;
    }

    function showGatewayLoginSuccessTransition() {
      gatewayAuthOverlayPinned = false;
      if (gatewayLoginSuccessTimer) {
        clearTimeout(gatewayLoginSuccessTimer);
        gatewayLoginSuccessTimer = null;
      }
      if (gatewayLoginOverlay) {
        gatewayLoginOverlay.hidden = false;
        gatewayLoginOverlay.classList.add('success');
        gatewayLoginSuccessTimer = setTimeout(() => {
          gatewayLoginOverlay.hidden = true;
          gatewayLoginOverlay.classList.remove('success');
          gatewayLoginSuccessTimer = null;
        }, 280);
      }
      if (gatewayAccountBar) {
        gatewayAccountBar.hidden = false;
        gatewayAccountBar.classList.remove('enter');
        void gatewayAccountBar.offsetWidth;
        gatewayAccountBar.classList.add('enter');
        setTimeout(() => gatewayAccountBar && gatewayAccountBar.classList.remove('enter'), 460);
      }
    }

    function normalizeGatewayAuthPage(mode) {
      return mode === 'login' ? 'login' : 'register';
    }

    function readGatewayOptionBool(value, fallback) {
      if (typeof value === 'boolean') {
        return value;
      }
      if (typeof value === 'string') {
        const normalized = value.trim().toLowerCase();
        if (normalized === 'true') {
          return true;
        }
        if (normalized === 'false') {
          return false;
        }
      }
      return !!fallback;
    }

    function normalizeGatewayAuthOptions(options) {
      const source = options || {};
      const login = source.login || {};
      const register = source.register || {};
      const registrationLegal = source.registrationLegal || {};
      const normalized = {
        login: {
          phoneEnabled: readGatewayOptionBool(login.phoneEnabled, true),
          emailEnabled: readGatewayOptionBool(login.emailEnabled, true)
        },
        register: {
          phoneEnabled: readGatewayOptionBool(register.phoneEnabled, true),
          emailEnabled: readGatewayOptionBool(register.emailEnabled, true)
        },
        defaultLoginMethod: String(source.defaultLoginMethod || '').trim(),
        defaultRegisterMethod: String(source.defaultRegisterMethod || '').trim(),
        registrationLegal: {
          required: readGatewayOptionBool(registrationLegal.required, true),
          termsVersion: String(registrationLegal.termsVersion || 'cn-account-2026-07-18').trim(),
          privacyPolicyVersion: String(registrationLegal.privacyPolicyVersion || 'cn-privacy-2026-07-18').trim(),
          termsUrl: String(registrationLegal.termsUrl || 'https://www.addin-portal.example/terms.html').trim(),
          privacyPolicyUrl: String(registrationLegal.privacyPolicyUrl || 'https://www.addin-portal.example/privacy.html').trim()
        }
      };
      if (!isGatewayLoginMethodEnabled(normalized, normalized.defaultLoginMethod)) {
        normalized.defaultLoginMethod = normalized.login.phoneEnabled ? 'phone' : (normalized.login.emailEnabled ? 'code' : '');
      }
      if (!isGatewayRegisterMethodEnabled(normalized, normalized.defaultRegisterMethod)) {
        normalized.defaultRegisterMethod = normalized.register.emailEnabled ? 'email' : (normalized.register.phoneEnabled ? 'phone' : '');
      }
      return normalized;
    }

    function hasGatewayLoginMethod() {
      return !!(gatewayAuthOptions.login && (gatewayAuthOptions.login.phoneEnabled || gatewayAuthOptions.login.emailEnabled));
    }

    function hasGatewayRegisterMethod() {
      return !!(gatewayAuthOptions.register && (gatewayAuthOptions.register.phoneEnabled || gatewayAuthOptions.register.emailEnabled));
    }

    function isGatewayLoginMethodEnabled(options, method) {
      const normalized = String(method || '').trim().toLowerCase();
      const login = (options || gatewayAuthOptions).login || {};
      if (normalized === 'phone') {
        return !!login.phoneEnabled;
      }
      if (normalized === 'code' || normalized === 'password') {
        return !!login.emailEnabled;
      }
      return false;
    }

    function isGatewayRegisterMethodEnabled(options, method) {
      const normalized = String(method || '').trim().toLowerCase();
      const register = (options || gatewayAuthOptions).register || {};
      if (normalized === 'phone') {
        return !!register.phoneEnabled;
      }
      if (normalized === 'email') {
        return !!register.emailEnabled;
      }
      return false;
    }

    function firstGatewayLoginMethod(preferred) {
      if (isGatewayLoginMethodEnabled(gatewayAuthOptions, preferred)) {
        return preferred === 'password' ? 'password' : (preferred === 'code' ? 'code' : 'phone');
      }
      if (isGatewayLoginMethodEnabled(gatewayAuthOptions, gatewayAuthOptions.defaultLoginMethod)) {
        return gatewayAuthOptions.defaultLoginMethod;
      }
      return gatewayAuthOptions.login.phoneEnabled ? 'phone' : (gatewayAuthOptions.login.emailEnabled ? 'code' : '');
    }

    function firstGatewayRegisterMethod(preferred) {
      if (isGatewayRegisterMethodEnabled(gatewayAuthOptions, preferred)) {
        return preferred === 'phone' ? 'phone' : 'email';
      }
      if (isGatewayRegisterMethodEnabled(gatewayAuthOptions, gatewayAuthOptions.defaultRegisterMethod)) {
        return gatewayAuthOptions.defaultRegisterMethod;
      }
      return gatewayAuthOptions.register.emailEnabled ? 'email' : (gatewayAuthOptions.register.phoneEnabled ? 'phone' : '');
    }

    function gatewayAccountPlaceholder(page) {
      const isRegister = page === 'register';
      const options = isRegister ? (gatewayAuthOptions.register || {}) : (gatewayAuthOptions.login || {});
      const emailEnabled = !!options.emailEnabled;
      const phoneEnabled = !!options.phoneEnabled;
      if (emailEnabled && phoneEnabled) {
        return piaUiText('请输入邮箱/手机', 'Enter email/mobile');
      }
      if (emailEnabled) {
        return piaUiText('请输入邮箱', 'Enter email');
      }
      if (phoneEnabled) {
        return piaUiText('请输入手机', 'Enter mobile');
      }
      return isRegister ? piaUiText('注册入口已关闭', 'Registration is disabled') : piaUiText('登录入口已关闭', 'Sign-in is disabled');
    }

    function isGatewayEmailValue(value) {
      return String(value || '').indexOf('@') > 0;
    }

    function isGatewayPhoneValue(value) {
      const normalized = String(value || '').trim();
      return /^(\+|00)?[\d\s\-()]{5,}$/.test(normalized) && !isGatewayEmailValue(normalized);
    }

    function inferGatewayAccountKind(value, page) {
      const isRegister = page === 'register';
      const options = isRegister ? (gatewayAuthOptions.register || {}) : (gatewayAuthOptions.login || {});
      const emailEnabled = !!options.emailEnabled;
      const phoneEnabled = !!options.phoneEnabled;
      if (emailEnabled && !phoneEnabled) {
        return 'email';
      }
      if (phoneEnabled && !emailEnabled) {
        return 'phone';
      }
      const text = String(value || '').trim();
      if (isGatewayEmailValue(text)) {
        return emailEnabled ? 'email' : '';
      }
      if (isGatewayPhoneValue(text)) {
        return phoneEnabled ? 'phone' : '';
      }
      if (!text) {
        const current = isRegister ? gatewayRegisterMethod : gatewayLoginMethod;
        return current === 'phone' && phoneEnabled ? 'phone' : (emailEnabled ? 'email' : (phoneEnabled ? 'phone' : ''));
      }
      return '';
    }

    function syncGatewayUnifiedAccounts() {
      const loginValue = readInputValue(gatewayLoginAccount, true);
      const loginKind = inferGatewayAccountKind(loginValue, 'login');
      if (loginKind === 'phone') {
        gatewayLoginMethod = firstGatewayLoginMethod('phone');
        if (gatewayLoginPhone) {
          gatewayLoginPhone.value = loginValue;
        }
      } else if (loginKind === 'email') {
        gatewayLoginMethod = firstGatewayLoginMethod(gatewayEmailLoginSubMode === 'password' ? 'password' : 'code');
        if (gatewayLoginEmail) {
          gatewayLoginEmail.value = loginValue;
        }
        if (gatewayPasswordLoginEmail) {
          gatewayPasswordLoginEmail.value = loginValue;
        }
      }

      const registerValue = readInputValue(gatewayRegisterAccount, true);
      const registerKind = inferGatewayAccountKind(registerValue, 'register');
      if (registerKind === 'phone') {
        gatewayRegisterMethod = firstGatewayRegisterMethod('phone');
        if (gatewayRegisterPhone) {
          gatewayRegisterPhone.value = registerValue;
        }
      } else if (registerKind === 'email') {
        gatewayRegisterMethod = firstGatewayRegisterMethod('email');
        if (gatewayRegisterEmail) {
          gatewayRegisterEmail.value = registerValue;
        }
      }
    }

    function syncGatewayLegacyAccountToUnified(input, page) {
      const value = readInputValue(input, true);
      if (!value) {
        return;
      }
      const target = page === 'register' ? gatewayRegisterAccount : gatewayLoginAccount;
      if (target && readInputValue(target, true) !== value) {
        target.value = value;
      }
    }

    function applyGatewayAccountFirstUi() {
      const isRegisterPage = gatewayLoginPageMode === 'register';
      if (gatewayLoginAccount) {
        gatewayLoginAccount.placeholder = gatewayAccountPlaceholder('login');
        gatewayLoginAccount.disabled = !hasGatewayLoginMethod();
      }
      if (gatewayRegisterAccount) {
        gatewayRegisterAccount.placeholder = gatewayAccountPlaceholder('register');
        gatewayRegisterAccount.disabled = !hasGatewayRegisterMethod();
      }

      const loginValue = readInputValue(gatewayLoginAccount, true);
      const loginKind = inferGatewayAccountKind(loginValue, 'login');
      const showEmailSwitch = !isRegisterPage &&
        !!(gatewayAuthOptions.login && gatewayAuthOptions.login.emailEnabled) &&
        loginKind !== 'phone';
      if (gatewayLoginEmailModeSwitch) {
        gatewayLoginEmailModeSwitch.hidden = !showEmailSwitch;
      }
      setGatewayActiveButton(gatewayEmailCodeModeButton, gatewayEmailLoginSubMode !== 'password');
      setGatewayActiveButton(gatewayEmailPasswordModeButton, gatewayEmailLoginSubMode === 'password');
    }

    function setGatewayTabVisible(input, visible) {
      if (!input) {
        return;
      }
      const shouldShow = !!visible;
      const label = input.closest ? input.closest('label') : null;
      input.disabled = !shouldShow;
      input.setAttribute('aria-hidden', shouldShow ? 'false' : 'true');
      if (!shouldShow) {
        input.checked = false;
      }
      if (label) {
        label.hidden = !shouldShow;
        label.classList.toggle('authOptionHidden', !shouldShow);
        label.setAttribute('aria-hidden', shouldShow ? 'false' : 'true');
        label.style.display = shouldShow ? '' : 'none';
        if (!shouldShow) {
          label.classList.remove('active');
        }
      }
    }

    function applyGatewayAuthOptions(options) {
      gatewayAuthOptions = normalizeGatewayAuthOptions(options || gatewayAuthOptions);
      gatewayLoginMethod = firstGatewayLoginMethod(gatewayLoginMethod);
      gatewayRegisterMethod = firstGatewayRegisterMethod(gatewayRegisterMethod);
      if (gatewayLoginPageMode === 'register' && !hasGatewayRegisterMethod() && hasGatewayLoginMethod()) {
        gatewayLoginPageMode = 'login';
      } else if (gatewayLoginPageMode === 'login' && !hasGatewayLoginMethod() && hasGatewayRegisterMethod()) {
        gatewayLoginPageMode = 'register';
      }
    }

    function preferredGatewayAuthPage(user, status) {
      const suggested = String((user && user.suggestedAuthPage) || '').trim();
      if (suggested === 'login' || suggested === 'register') {
        return suggested;
      }
      const reason = String((user && user.authReason) || '').trim();
      if (reason === 'signedOut' || reason === 'expired') {
        return 'login';
      }
      const text = String(status || '');
      if (/过期|退出|重新登录|登录/.test(text)) {
        return 'login';
      }
      return (user && user.hasPriorAccount) ? 'login' : 'register';
    }

    function focusPiaGatewayLogin(message, preferredMode, isError) {
      gatewayUserLoggedIn = false;
      gatewayUsable = false;
      gatewayAuthOverlayPinned = true;
      if (gatewayLoginSuccessTimer) {
        clearTimeout(gatewayLoginSuccessTimer);
        gatewayLoginSuccessTimer = null;
      }
      setGatewayAccountMenuOpen(false);
      if (gatewayLoginOverlay) {
        gatewayLoginOverlay.hidden = false;
        gatewayLoginOverlay.classList.remove('success');
      }
      if (gatewayContinueTrialButton) {
        gatewayContinueTrialButton.hidden = !gatewayAnonymousTrialUsable;
      }
      if (gatewayAccountBar) {
        gatewayAccountBar.hidden = true;
      }
      setGatewayLoginPageMode(preferredMode || gatewaySuggestedLoginPageMode || 'register', false);
      const hasExplicitMessage = typeof message === 'string';
      const statusMessage = hasExplicitMessage ? message : piaUiText('请先完成登录或注册。', 'Please sign in or register first.');
      setGatewayLoginStatus(statusMessage, !!statusMessage && isError !== false);
      const targetInput = gatewayLoginPageMode === 'register'
        ? (gatewayRegisterAccount || (gatewayRegisterMethod === 'phone' ? gatewayRegisterPhone : gatewayRegisterEmail))
        : (gatewayLoginAccount || (gatewayLoginMethod === 'phone' ? gatewayLoginPhone : (gatewayLoginMethod === 'code' ? gatewayLoginEmail : gatewayPasswordLoginEmail)));
      if (targetInput && targetInput.focus) {
        targetInput.focus();
      }
    }

    function readInputValue(input, trim) {
      const value = String((input && input.value) || '');
      return trim ? value.trim() : value;
    }

    function firstGatewayEmail() {
      return [gatewayLoginAccount, gatewayRegisterAccount, gatewayPasswordLoginEmail, gatewayLoginEmail, gatewayRegisterEmail]
        .map(input => readInputValue(input, true))
        .find(value => !!value && isGatewayEmailValue(value)) || '';
    }

    function copyGatewayEmailToEmptyInputs(email) {
      const normalizedEmail = String(email || '').trim();
      if (!normalizedEmail) {
        return;
      }
      [gatewayLoginAccount, gatewayRegisterAccount, gatewayPasswordLoginEmail, gatewayLoginEmail, gatewayRegisterEmail].forEach(input => {
        if (input && !readInputValue(input, true)) {
          input.value = normalizedEmail;
        }
      });
    }

    function readPasswordLoginEmail() {
      syncGatewayUnifiedAccounts();
      const email = readInputValue(gatewayPasswordLoginEmail, true);
      syncGatewayLegacyAccountToUnified(gatewayPasswordLoginEmail, 'login');
      copyGatewayEmailToEmptyInputs(email);
      return email;
    }

    function readCodeLoginEmail() {
      syncGatewayUnifiedAccounts();
      const email = readInputValue(gatewayLoginEmail, true);
      syncGatewayLegacyAccountToUnified(gatewayLoginEmail, 'login');
      copyGatewayEmailToEmptyInputs(email);
      return email;
    }

    function readRegisterEmail() {
      syncGatewayUnifiedAccounts();
      const email = readInputValue(gatewayRegisterEmail, true);
      syncGatewayLegacyAccountToUnified(gatewayRegisterEmail, 'register');
      copyGatewayEmailToEmptyInputs(email);
      return email;
    }

    function readGatewayPassword() {
      return readInputValue(gatewayLoginPassword, false);
    }

    function readGatewayCode() {
      return readInputValue(gatewayLoginCode, true);
    }

    function readPhoneLoginPhone() {
      syncGatewayUnifiedAccounts();
      return readInputValue(gatewayLoginPhone, true);
    }

    function readPhoneLoginCode() {
      return readInputValue(gatewayLoginPhoneCode, true);
    }

    function readRegisterPhone() {
      syncGatewayUnifiedAccounts();
      return readInputValue(gatewayRegisterPhone, true);
    }

    function readRegisterPhoneCode() {
      return readInputValue(gatewayRegisterPhoneCode, true);
    }

    function readRegisterPhonePassword() {
      return readInputValue(gatewayRegisterPhonePassword, false);
    }

    function readRegisterPhoneConfirmPassword() {
      return readInputValue(gatewayRegisterPhoneConfirmPassword, false);
    }

    function readRegisterPassword() {
      return readInputValue(gatewayRegisterPassword, false);
    }

    function isGatewayRegistrationLegalAccepted() {
      const legal = gatewayAuthOptions.registrationLegal || {};
      return legal.required === false || !!(gatewayRegistrationLegalAccepted && gatewayRegistrationLegalAccepted.checked);
    }

    function requireGatewayRegistrationLegal() {
      if (isGatewayRegistrationLegalAccepted()) {
        return true;
      }
      setGatewayLoginStatus('请先阅读并同意服务条款和个人信息保护政策。', true);
      focusGatewayInput(gatewayRegistrationLegalAccepted);
      return false;
    }

    function readRegisterCode() {
      return readInputValue(gatewayRegisterCode, true);
    }

    function setGatewayActiveButton(button, active) {
      if (!button) {
        return;
      }
      if (String(button.tagName || '').toUpperCase() === 'INPUT') {
        button.checked = !!active;
        const label = button.closest ? button.closest('label') : null;
        if (label) {
          label.classList.toggle('active', !!active);
        }
      }
      button.classList.toggle('active', !!active);
      button.setAttribute('aria-selected', active ? 'true' : 'false');
      button.setAttribute('aria-pressed', active ? 'true' : 'false');
    }

    function setGatewayLoginPageMode(mode, userInitiated) {
      applyGatewayAuthOptions(gatewayAuthOptions);
      gatewayLoginPageMode = mode === 'register' ? 'register' : 'login';
      if (gatewayLoginPageMode === 'register' && !hasGatewayRegisterMethod()) {
        gatewayLoginPageMode = hasGatewayLoginMethod() ? 'login' : 'register';
      } else if (gatewayLoginPageMode === 'login' && !hasGatewayLoginMethod()) {
        gatewayLoginPageMode = hasGatewayRegisterMethod() ? 'register' : 'login';
      }
      if (userInitiated) {
        gatewayLoginPageModeAuto = false;
      }
      copyGatewayEmailToEmptyInputs(firstGatewayEmail());
      syncGatewayUnifiedAccounts();
      applyGatewayLoginMode();
      setGatewayLoginStatus('', false);
    }

    function setGatewayLoginMethod(method) {
      const requested = method === 'phone' ? 'phone' : (method === 'code' ? 'code' : 'password');
      if (requested === 'code' || requested === 'password') {
        gatewayEmailLoginSubMode = requested === 'password' ? 'password' : 'code';
      }
      gatewayLoginMethod = firstGatewayLoginMethod(requested);
      copyGatewayEmailToEmptyInputs(firstGatewayEmail());
      syncGatewayUnifiedAccounts();
      applyGatewayLoginMode();
      setGatewayLoginStatus('', false);
    }

    function setGatewayRegisterMethod(method) {
      const requested = method === 'phone' ? 'phone' : 'email';
      gatewayRegisterMethod = firstGatewayRegisterMethod(requested);
      copyGatewayEmailToEmptyInputs(firstGatewayEmail());
      syncGatewayUnifiedAccounts();
      applyGatewayLoginMode();
      setGatewayLoginStatus('', false);
    }

    function applyGatewayLoginMode() {
      applyGatewayAuthOptions(gatewayAuthOptions);
      syncGatewayUnifiedAccounts();
      const isRegisterPage = gatewayLoginPageMode === 'register';
      const isCodeLogin = gatewayLoginMethod === 'code';
      const isPhoneLogin = gatewayLoginMethod === 'phone';
      const isPhoneRegister = gatewayRegisterMethod === 'phone';
      if (gatewayLoginTitle) {
        gatewayLoginTitle.textContent = isRegisterPage ? piaUiText('注册', 'Register') : piaUiText('登录', 'Sign In');
      }
      applyGatewayAccountFirstUi();
      if (gatewayLoginPage) {
        gatewayLoginPage.hidden = isRegisterPage || !hasGatewayLoginMethod();
      }
      if (gatewayRegisterPage) {
        gatewayRegisterPage.hidden = !isRegisterPage || !hasGatewayRegisterMethod();
      }
      setGatewayTabVisible(gatewayLoginTabPhone, !!(gatewayAuthOptions.login && gatewayAuthOptions.login.phoneEnabled));
      setGatewayTabVisible(gatewayLoginTabCode, !!(gatewayAuthOptions.login && gatewayAuthOptions.login.emailEnabled));
      setGatewayTabVisible(gatewayLoginTabPassword, !!(gatewayAuthOptions.login && gatewayAuthOptions.login.emailEnabled));
      setGatewayTabVisible(gatewayRegisterTabEmail, !!(gatewayAuthOptions.register && gatewayAuthOptions.register.emailEnabled));
      setGatewayTabVisible(gatewayRegisterTabPhone, !!(gatewayAuthOptions.register && gatewayAuthOptions.register.phoneEnabled));
      if (gatewayPasswordLoginLayer) {
        gatewayPasswordLoginLayer.hidden = isRegisterPage || isCodeLogin || isPhoneLogin || !isGatewayLoginMethodEnabled(gatewayAuthOptions, 'password');
      }
      if (gatewayCodeLoginLayer) {
        gatewayCodeLoginLayer.hidden = isRegisterPage || !isCodeLogin || !isGatewayLoginMethodEnabled(gatewayAuthOptions, 'code');
      }
      if (gatewayPhoneLoginLayer) {
        gatewayPhoneLoginLayer.hidden = isRegisterPage || !isPhoneLogin || !isGatewayLoginMethodEnabled(gatewayAuthOptions, 'phone');
      }
      if (gatewayEmailRegisterLayer) {
        gatewayEmailRegisterLayer.hidden = !isRegisterPage || isPhoneRegister || !isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'email');
      }
      if (gatewayPhoneRegisterLayer) {
        gatewayPhoneRegisterLayer.hidden = !isRegisterPage || !isPhoneRegister || !isGatewayRegisterMethodEnabled(gatewayAuthOptions, 'phone');
      }
      setGatewayActiveButton(gatewayLoginTabPassword, !isCodeLogin && !isPhoneLogin && !isRegisterPage);
      setGatewayActiveButton(gatewayLoginTabCode, isCodeLogin && !isRegisterPage);
      setGatewayActiveButton(gatewayLoginTabPhone, isPhoneLogin && !isRegisterPage);
      setGatewayActiveButton(gatewayRegisterTabEmail, !isPhoneRegister && isRegisterPage);
      setGatewayActiveButton(gatewayRegisterTabPhone, isPhoneRegister && isRegisterPage);
      setGatewayActiveButton(gatewayShowLoginButton, !isRegisterPage);
      setGatewayActiveButton(gatewayShowRegisterButton, isRegisterPage);
      if (gatewayShowLoginButton) {
        gatewayShowLoginButton.hidden = !isRegisterPage || !hasGatewayLoginMethod();
      }
      if (gatewayShowRegisterButton) {
        gatewayShowRegisterButton.hidden = isRegisterPage || !hasGatewayRegisterMethod();
      }
      if (gatewayVerifyCodeButton) {
        gatewayVerifyCodeButton.textContent = piaUiText('登录', 'Sign In');
      }
      if (gatewayRegisterSubmitButton) {
        gatewayRegisterSubmitButton.textContent = piaUiText('注册', 'Register');
      }
      if (gatewayRegistrationLegalRow) {
        gatewayRegistrationLegalRow.hidden = !isRegisterPage;
      }
      if (gatewaySendCodeButton) {
        gatewaySendCodeButton.textContent = piaUiText('发送验证码', 'Send Code');
      }
      if (gatewaySendPhoneCodeButton) {
        gatewaySendPhoneCodeButton.textContent = piaUiText('发送验证码', 'Send Code');
      }
      if (gatewayRegisterSendCodeButton) {
        gatewayRegisterSendCodeButton.textContent = piaUiText('发送验证码', 'Send Code');
      }
      if (gatewayRegisterSendPhoneCodeButton) {
        gatewayRegisterSendPhoneCodeButton.textContent = piaUiText('发送验证码', 'Send Code');
      }
    }

    function asGatewayNumber(value, fallback) {
      const number = Number(value);
      return Number.isFinite(number) ? number : (fallback || 0);
    }

    function formatGatewayCreditText(entitlement) {
      if (!entitlement || !entitlement.isLoaded) {
        return entitlement && entitlement.isRefreshing ? piaUiText('同步中', 'Syncing') : piaUiText('已登录', 'Signed in');
      }

      const credits = asGatewayNumber(entitlement.effectiveCredits, 0);
      return piaUiText('额度 ', 'Credits ') + credits.toLocaleString();
    }

    function formatGatewayMemberText(entitlement) {
      if (!entitlement || !entitlement.isLoaded) {
        return entitlement && entitlement.isRefreshing ? piaUiText('同步中...', 'Syncing...') : piaUiText('普通会员', 'Basic');
      }

      const plan = formatGatewayPlanText(entitlement.displayName || entitlement.planKey || '');
      const market = formatGatewayMarketText(entitlement.market || '');
      const credits = asGatewayNumber(entitlement.effectiveCredits, 0);
      const marketMismatch = entitlement.marketMatched === false ? piaUiText(' · 市场不匹配', ' · market mismatch') : '';
      const prefix = market ? `${market} · ` : '';
      return `${prefix}${plan} · ${piaUiText('额度 ', 'Credits ')}${credits.toLocaleString()}${marketMismatch}`;
    }

    function renderGatewayAuthState(user, status, busyAuth, entitlement, authOptions) {
      applyGatewayAuthOptions(authOptions || gatewayAuthOptions);
      const loggedIn = !!(user && user.isLoggedIn);
      const trial = (user && user.trial) || {};
      const trialRemaining = asGatewayNumber(trial.remainingUses, 0);
      const trialGranted = asGatewayNumber(trial.grantedUses, 0);
      const trialUsed = asGatewayNumber(trial.usedUses, 0);
      const identityType = String((user && user.identityType) || '').trim();
      const hasAnonymousIdentity = !loggedIn && identityType === 'anonymous';
      const anonymousAvailable = hasAnonymousIdentity && trialRemaining > 0;
      const anonymousTrialText = anonymousAvailable ? formatGatewayTrialTopText(trialRemaining) : '';
      const anonymousQuotaText = anonymousAvailable ? formatGatewayTrialQuotaText(trialUsed, trialGranted, trialRemaining) : '';
      const entitlementState = entitlement || {};
      const wasLoggedIn = gatewayUserLoggedIn;
      const firstAuthRender = !gatewayAuthStateInitialized;
      let preferredAuthPage = preferredGatewayAuthPage(user || {}, status || '');
      if (preferredAuthPage === 'register' && !hasGatewayRegisterMethod()) {
        preferredAuthPage = hasGatewayLoginMethod() ? 'login' : 'register';
      } else if (preferredAuthPage === 'login' && !hasGatewayLoginMethod()) {
        preferredAuthPage = hasGatewayRegisterMethod() ? 'register' : 'login';
      }
      gatewaySuggestedLoginPageMode = preferredAuthPage;
      gatewayAuthStateInitialized = true;
      gatewayUserLoggedIn = loggedIn;
      gatewayUsable = loggedIn || anonymousAvailable;
      gatewayAnonymousTrialUsable = anonymousAvailable;
      if (loggedIn && !wasLoggedIn && !firstAuthRender) {
        showGatewayLoginSuccessTransition();
      } else if (gatewayLoginOverlay) {
        gatewayLoginOverlay.hidden = gatewayUsable && !gatewayAuthOverlayPinned;
        gatewayLoginOverlay.classList.remove('success');
      }
      if (gatewayContinueTrialButton && gatewayLoginOverlay) {
        gatewayContinueTrialButton.hidden = !anonymousAvailable || gatewayLoginOverlay.hidden;
      }
      if (gatewayAccountBar) {
        gatewayAccountBar.hidden = !gatewayUsable;
        gatewayAccountBar.classList.toggle('registered', loggedIn);
        gatewayAccountBar.classList.toggle('anonymous', anonymousAvailable);
        gatewayAccountBar.classList.toggle('blocked', hasAnonymousIdentity && !anonymousAvailable);
        if (!gatewayUsable) {
          gatewayAccountBar.classList.remove('enter');
        }
      }
      if (gatewayAccountText) {
        const email = String((user && user.email) || '').trim();
        const phone = formatGatewayPhoneForDisplay((user && user.phoneNumber) || '', (user && user.countryCode) || '');
        gatewayAccountText.textContent = loggedIn ? (phone || email || piaUiText('已登录', 'Signed in')) : (anonymousAvailable ? anonymousTrialText : piaUiText('未登录', 'Not signed in'));
        gatewayAccountText.title = gatewayAccountText.textContent;
      }
      if (gatewayAccountStatusText) {
        gatewayAccountStatusText.textContent = loggedIn ? formatGatewayCreditText(entitlementState) : '';
        gatewayAccountStatusText.title = gatewayAccountStatusText.textContent;
        gatewayAccountStatusText.hidden = !loggedIn;
      }
      if (gatewayAccountBar) {
        gatewayAccountBar.title = gatewayUsable && gatewayAccountText
          ? gatewayAccountText.textContent
          : '';
      }
      if (gatewayMemberLabel) {
        gatewayMemberLabel.textContent = loggedIn ? piaUiText('会员状态', 'Membership') : piaUiText('当前状态', 'Current Status');
      }
      if (gatewayUserInfoLabel) {
        gatewayUserInfoLabel.textContent = loggedIn ? piaUiText('用户信息', 'User Info') : piaUiText('试用额度', 'Trial Quota');
      }
      if (gatewayMemberStatus) {
        gatewayMemberStatus.textContent = loggedIn ? formatGatewayMemberText(entitlementState) : (anonymousAvailable ? piaUiText('未登录试用', 'Trial mode') : '');
      }
      if (gatewayUserInfo) {
        gatewayUserInfo.textContent = loggedIn ? formatGatewayUserInfo(user) : (anonymousAvailable ? anonymousQuotaText : '');
        gatewayUserInfo.title = gatewayUserInfo.textContent;
      }
      setGatewayMenuButtonVisible(gatewayAccountLoginButton, !loggedIn && anonymousAvailable && hasGatewayLoginMethod());
      setGatewayMenuButtonVisible(gatewayAccountRegisterButton, !loggedIn && anonymousAvailable && hasGatewayRegisterMethod());
      setGatewayMenuButtonVisible(gatewaySignOutButton, loggedIn);
      if (loggedIn && user && user.email) {
        const signedInEmail = String(user.email || '');
        [gatewayLoginAccount, gatewayRegisterAccount, gatewayPasswordLoginEmail, gatewayLoginEmail, gatewayRegisterEmail].forEach(input => {
          if (input) {
            input.value = signedInEmail;
          }
        });
      } else if (loggedIn && user && user.phoneNumber) {
        [gatewayLoginAccount, gatewayRegisterAccount, gatewayLoginPhone, gatewayRegisterPhone].forEach(input => {
          if (input) {
            input.value = String(user.phoneNumber || '');
          }
        });
      } else if (!loggedIn && user) {
        copyGatewayEmailToEmptyInputs(String(user.lastEmail || ''));
        if (user.lastPhoneNumber) {
          [gatewayLoginAccount, gatewayRegisterAccount, gatewayLoginPhone, gatewayRegisterPhone].forEach(input => {
            if (input && !readInputValue(input, true)) {
              input.value = String(user.lastPhoneNumber || '');
            }
          });
        }
      }
      if (!loggedIn && gatewayLoginPageModeAuto && gatewayLoginPageMode !== preferredAuthPage) {
        setGatewayLoginPageMode(preferredAuthPage, false);
      }
      applyGatewayLoginMode();
      [
        gatewayLoginAccount,
        gatewayRegisterAccount,
        gatewayEmailCodeModeButton,
        gatewayEmailPasswordModeButton,
        gatewayPasswordLoginEmail,
        gatewayLoginEmail,
        gatewayLoginPhone,
        gatewayLoginPassword,
        gatewayLoginCode,
        gatewayLoginPhoneCode,
        gatewayRegisterEmail,
        gatewayRegisterPhone,
        gatewayRegisterPassword,
        gatewayRegisterPhonePassword,
        gatewayRegisterPhoneConfirmPassword,
        gatewayRegisterCode,
        gatewayRegisterPhoneCode,
        gatewayRegistrationLegalAccepted,
        gatewaySendCodeButton,
        gatewaySendPhoneCodeButton,
        gatewayRegisterSendCodeButton,
        gatewayRegisterSendPhoneCodeButton,
        gatewayVerifyCodeButton,
        gatewayRegisterSubmitButton,
        gatewayAccountLoginButton,
        gatewayAccountRegisterButton,
        gatewaySignOutButton,
        gatewayContinueTrialButton,
        gatewayLoginTabPassword,
        gatewayLoginTabCode,
        gatewayLoginTabPhone,
        gatewayRegisterTabEmail,
        gatewayRegisterTabPhone,
        gatewayShowLoginButton,
        gatewayShowRegisterButton
      ].forEach(element => {
        if (element) {
          element.disabled = !!busyAuth;
        }
      });
      if (!loggedIn) {
        setGatewayAccountMenuOpen(false);
        const anonymousExhaustedText = hasAnonymousIdentity && !anonymousAvailable
          ? piaUiText('未登录试用次数已用完，请注册或登录后继续使用。', 'Trial uses are exhausted. Please register or sign in to continue.')
          : '';
        const statusText = status || anonymousExhaustedText;
        setGatewayLoginStatus(statusText, !!statusText && /失败|错误|用完|过期|关闭|failed|error|exhausted|expired/i.test(statusText));
      } else {
        setGatewayLoginStatus(status || '登录成功。', false);
      }
    }
";
        }
    }
}
