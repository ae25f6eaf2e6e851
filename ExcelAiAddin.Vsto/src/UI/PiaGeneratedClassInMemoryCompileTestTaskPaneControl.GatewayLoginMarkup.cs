/*
 * Returns a fixed HTML fragment for the pane's account and sign-in interface: an account bar with
 * a drop-down menu, and a full-screen overlay holding a login page and a registration page. The
 * fragment has no script or event handlers, so every button and field does nothing until other
 * code finds it by its id and attaches behavior. The hidden attributes set the starting layout:
 * the bar, menu, overlay and login page start hidden, and registration is the page shown when the
 * overlay opens.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Static and parameterless, so every call returns the same text; changing an id or class
        /// here breaks any script or style keyed on the old name.
        /// </summary>
        private static string BuildPiaGatewayLoginMarkup()
        {
            // A verbatim string keeps the line breaks as written, and single-quoted attributes
            // avoid escaping because a double quote inside it would have to be doubled. Default
            // states: the phone login layer is the only login layer not hidden and matches the
            // checked phone radio (value phone, code, password in group gatewayLoginMethod), and
            // the email registration layer is shown with its checked email radio. Each layer's
            // aria-labelledby names its radio. The password inputs' minlength 8 and maxlength 128
            // stop typing past 128 characters, but with no form element a short password only
            // fails browser validity and blocks nothing by itself.
            return @"
  <div id='gatewayAccountBar' class='gatewayAccountBar' hidden>
    <span class='gatewayAccountDot'></span>
    <span id='gatewayAccountText' class='gatewayAccountText'>未登录</span>
    <span id='gatewayAccountStatusText' class='gatewayAccountStatusText' hidden aria-hidden='true'></span>
    <button id='gatewayAccountMenuButton' class='gatewayAccountMenuButton' type='button' aria-haspopup='true' aria-expanded='false' title='账号菜单'>
      <span class='gatewayAccountArrow' aria-hidden='true'></span>
    </button>
    <div id='gatewayAccountMenu' class='gatewayAccountMenu' hidden>
      <div class='gatewayAccountMenuSection'>
        <div id='gatewayUserInfoLabel' class='gatewayAccountMenuLabel'>用户信息</div>
        <div id='gatewayUserInfo' class='gatewayAccountMenuValue'>未登录</div>
      </div>
      <div class='gatewayAccountMenuSection'>
        <div id='gatewayMemberLabel' class='gatewayAccountMenuLabel'>会员状态</div>
        <div id='gatewayMemberStatus' class='gatewayAccountMenuValue'>普通会员</div>
      </div>
      <div class='gatewayAccountMenuActions'>
        <button id='gatewayAccountLogin' class='gatewayAccountMenuAction gatewayAccountMenuActionPrimary' type='button'>登录</button>
        <button id='gatewayAccountRegister' class='gatewayAccountMenuAction gatewayAccountMenuActionSecondary' type='button'>注册</button>
        <button id='gatewaySignOut' class='gatewayAccountMenuAction gatewayAccountMenuActionDanger' type='button'>退出登录</button>
      </div>
    </div>
  </div>
  <div id='gatewayLoginOverlay' class='gatewayLoginOverlay' hidden>
    <section class='gatewayLoginCard' aria-label='登录注册'>
      <div class='gatewayLoginHeader'>
        <div class='gatewayLoginIcon' aria-hidden='true'>@</div>
        <div class='gatewayLoginTitleBlock'>
          <div class='gatewayProductTitle'>Excel AI&#19975;&#33021;&#21161;&#25163;</div>
          <div class='gatewayLoginTitle'>注册</div>
        </div>
      </div>
      <div id='gatewayLoginPage' class='gatewayLoginPage' hidden>
        <div id='gatewayLoginEmailModeSwitch' class='gatewayInlineSwitch' role='group' aria-label='邮箱登录方式' hidden>
          <button id='gatewayEmailCodeMode' class='gatewayInlineSwitchButton active' type='button'>验证码登录</button>
          <button id='gatewayEmailPasswordMode' class='gatewayInlineSwitchButton' type='button'>密码登录</button>
        </div>
        <label class='gatewayLoginField gatewayAccountFirstField'>
          <span id='gatewayLoginAccountLabel'>账号</span>
          <input id='gatewayLoginAccount' type='text' autocomplete='username' placeholder='请输入邮箱或手机号' />
        </label>
        <div class='gatewayLoginTabs gatewayLegacyAuthTabs' role='radiogroup' aria-label='登录方式'>
          <label class='gatewayLoginRadio active'>
            <input id='gatewayLoginTabPhone' type='radio' name='gatewayLoginMethod' value='phone' checked />
            <span>手机登录</span>
          </label>
          <label class='gatewayLoginRadio'>
            <input id='gatewayLoginTabCode' type='radio' name='gatewayLoginMethod' value='code' />
            <span>邮箱登录</span>
          </label>
          <label class='gatewayLoginRadio'>
            <input id='gatewayLoginTabPassword' type='radio' name='gatewayLoginMethod' value='password' />
            <span>密码登录</span>
          </label>
        </div>
        <div id='gatewayPasswordLoginLayer' class='gatewayLoginFormLayer' role='tabpanel' aria-labelledby='gatewayLoginTabPassword' hidden>
          <label class='gatewayLoginField gatewayLegacyAccountField'>
            <span id='gatewayPasswordEmailLabel'>邮箱</span>
            <input id='gatewayPasswordLoginEmail' type='email' autocomplete='email' placeholder='name@example.com' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayPasswordLabel'>密码</span>
            <input id='gatewayLoginPassword' type='password' autocomplete='current-password' placeholder='请输入密码' />
          </label>
        </div>
        <div id='gatewayCodeLoginLayer' class='gatewayLoginFormLayer' role='tabpanel' aria-labelledby='gatewayLoginTabCode' hidden>
          <label class='gatewayLoginField gatewayLegacyAccountField'>
            <span id='gatewayCodeEmailLabel'>邮箱</span>
            <input id='gatewayLoginEmail' type='email' autocomplete='email' placeholder='name@example.com' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayCodeLabel'>验证码</span>
            <span class='gatewayCodeInputRow'>
              <input id='gatewayLoginCode' type='text' inputmode='numeric' autocomplete='one-time-code' placeholder='请输入邮箱验证码' />
              <button id='gatewaySendCode' type='button'>发送验证码</button>
            </span>
          </label>
        </div>
        <div id='gatewayPhoneLoginLayer' class='gatewayLoginFormLayer' role='tabpanel' aria-labelledby='gatewayLoginTabPhone'>
          <label class='gatewayLoginField gatewayLegacyAccountField'>
            <span id='gatewayPhoneLabel'>手机号</span>
            <input id='gatewayLoginPhone' type='tel' autocomplete='tel' placeholder='请输入手机号' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayPhoneCodeLabel'>验证码</span>
            <span class='gatewayCodeInputRow'>
              <input id='gatewayLoginPhoneCode' type='text' inputmode='numeric' autocomplete='one-time-code' placeholder='请输入手机验证码' />
              <button id='gatewaySendPhoneCode' type='button'>发送验证码</button>
            </span>
          </label>
        </div>
        <div class='gatewayLoginActions'>
          <button id='gatewayVerifyCode' class='gatewayPrimaryButton' type='button'>登录</button>
        </div>
      </div>
      <div id='gatewayRegisterPage' class='gatewayLoginPage'>
        <label class='gatewayLoginField gatewayAccountFirstField'>
          <span id='gatewayRegisterAccountLabel'>账号</span>
          <input id='gatewayRegisterAccount' type='text' autocomplete='username' placeholder='请输入邮箱或手机号' />
        </label>
        <div class='gatewayLoginTabs gatewayLegacyAuthTabs' role='radiogroup' aria-label='注册方式'>
          <label class='gatewayLoginRadio active'>
            <input id='gatewayRegisterTabEmail' type='radio' name='gatewayRegisterMethod' value='email' checked />
            <span>邮箱注册</span>
          </label>
          <label class='gatewayLoginRadio'>
            <input id='gatewayRegisterTabPhone' type='radio' name='gatewayRegisterMethod' value='phone' />
            <span>手机注册</span>
          </label>
        </div>
        <div id='gatewayEmailRegisterLayer' class='gatewayLoginFormLayer' role='tabpanel' aria-labelledby='gatewayRegisterTabEmail'>
          <label class='gatewayLoginField gatewayLegacyAccountField'>
            <span id='gatewayRegisterEmailLabel'>邮箱</span>
            <input id='gatewayRegisterEmail' type='email' autocomplete='email' placeholder='name@example.com' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayRegisterPasswordLabel'>密码</span>
            <input id='gatewayRegisterPassword' type='password' autocomplete='new-password' minlength='8' maxlength='128' placeholder='8–128 位字符' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayRegisterCodeLabel'>验证码</span>
            <span class='gatewayCodeInputRow'>
              <input id='gatewayRegisterCode' type='text' inputmode='numeric' autocomplete='one-time-code' placeholder='请输入验证码' />
              <button id='gatewayRegisterSendCode' type='button'>发送验证码</button>
            </span>
          </label>
        </div>
        <div id='gatewayPhoneRegisterLayer' class='gatewayLoginFormLayer' role='tabpanel' aria-labelledby='gatewayRegisterTabPhone' hidden>
          <label class='gatewayLoginField gatewayLegacyAccountField'>
            <span id='gatewayRegisterPhoneLabel'>手机号</span>
            <input id='gatewayRegisterPhone' type='tel' autocomplete='tel' placeholder='请输入手机号' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayRegisterPhonePasswordLabel'>密码</span>
            <input id='gatewayRegisterPhonePassword' type='password' autocomplete='new-password' minlength='8' maxlength='128' placeholder='8–128 位字符' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayRegisterPhoneConfirmPasswordLabel'>确认密码</span>
            <input id='gatewayRegisterPhoneConfirmPassword' type='password' autocomplete='new-password' minlength='8' maxlength='128' placeholder='再次输入密码' />
          </label>
          <label class='gatewayLoginField'>
            <span id='gatewayRegisterPhoneCodeLabel'>验证码</span>
            <span class='gatewayCodeInputRow'>
              <input id='gatewayRegisterPhoneCode' type='text' inputmode='numeric' autocomplete='one-time-code' placeholder='请输入手机验证码' />
              <button id='gatewayRegisterSendPhoneCode' type='button'>发送验证码</button>
            </span>
          </label>
        </div>
        <label id='gatewayRegistrationLegalRow' class='gatewayRegistrationLegal'>
          <input id='gatewayRegistrationLegalAccepted' type='checkbox' />
          <span>
            我已阅读并同意
            <button id='gatewayOpenTerms' type='button'>服务条款</button>
            和
            <button id='gatewayOpenPrivacy' type='button'>个人信息保护政策</button>
          </span>
        </label>
        <div class='gatewayLoginActions'>
          <button id='gatewayRegisterSubmit' class='gatewayPrimaryButton' type='button'>注册</button>
        </div>
      </div>
      <div id='gatewayLoginStatus' class='gatewayLoginStatus'></div>
      <div class='gatewayLoginFooter'>
        <button id='gatewayLoginSettings' type='button' class='gatewayTextButton'>设置</button>
        <button id='gatewayContinueTrial' type='button' class='gatewayTextButton gatewayContinueTrialButton' hidden>继续试用</button>
        <div class='gatewayLoginSwitch' role='group' aria-label='登录注册切换'>
          <button id='gatewayShowLogin' class='gatewayLoginSwitchButton' type='button'>登录</button>
          <button id='gatewayShowRegister' class='gatewayLoginSwitchButton active' type='button' hidden>注册</button>
        </div>
      </div>
    </section>
  </div>
";
        }
    }
}
