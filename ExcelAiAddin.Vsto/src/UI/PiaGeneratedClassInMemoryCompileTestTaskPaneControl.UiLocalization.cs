/*
 * Builds the JavaScript and HTML text that gives the task pane's web page a two-language (Chinese
 * and English) interface and a sign-in gate. One script keeps the current UI language, rewrites
 * labels, placeholders, tooltips and select options in place, and translates status messages from
 * the host, first by exact match and then by pattern. A second script routes each status update
 * through that translator. InjectPiaGatewayLoginAssets splices these and the gateway login pieces
 * into the page HTML by replacing fixed anchor strings. Each piece must therefore be inserted
 * before the page code that calls it runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Tools.Excel;
using Microsoft.CSharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ExcelAiAddin.Contracts;
using Newtonsoft.Json;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns the localization script as one verbatim string so it can be dropped into the
        /// page's script block as is. Its functions read the shared `piaUiLanguage` variable, so
        /// `applyPiaUiLanguage` must run before `piaUiText` or `localizePiaHostText` give English.
        /// Until then everything resolves to the Chinese text.
        /// </summary>
        private static string BuildPiaUiLocalizationScript()
        {
            return @"
    let piaUiLanguage = 'zh-CN';

    function normalizePiaUiLanguage(language) {
      return String(language || '').toLowerCase() === 'en-us' ? 'en-US' : 'zh-CN';
    }

    function piaUiEnglish() {
      return piaUiLanguage === 'en-US';
    }

    function piaUiText(zh, en) {
      return piaUiEnglish() ? en : zh;
    }

    function setPiaText(selector, zh, en) {
      const el = document.querySelector(selector);
      if (el) {
        el.textContent = piaUiText(zh, en);
      }
    }

    function setPiaInputPlaceholder(id, zh, en) {
      const el = document.getElementById(id);
      if (el) {
        el.placeholder = piaUiText(zh, en);
      }
    }

    function setPiaTitle(id, zh, en) {
      const el = document.getElementById(id);
      if (el) {
        const text = piaUiText(zh, en);
        el.title = text;
        el.setAttribute('aria-label', text);
      }
    }

    function setPiaButtonText(id, zh, en) {
      const el = document.getElementById(id);
      if (el) {
        const text = piaUiText(zh, en);
        if (String(el.tagName || '').toUpperCase() === 'INPUT' && String(el.type || '').toLowerCase() === 'radio') {
          const label = el.closest ? el.closest('label') : null;
          const labelText = label && label.querySelector ? label.querySelector('span') : null;
          if (labelText) {
            labelText.textContent = text;
          }
          el.setAttribute('aria-label', text);
        } else {
          el.textContent = text;
        }
      }
    }

    function setPiaSelectOption(selectId, value, zh, en, titleZh, titleEn) {
      const select = document.getElementById(selectId);
      if (!select) {
        return;
      }
      const option = Array.from(select.options || []).find(item => item.value === value);
      if (option) {
        option.textContent = piaUiText(zh, en);
        option.title = piaUiText(titleZh || zh, titleEn || en);
      }
    }

    function localizePiaHostText(text) {
      const value = String(text || '');
      if (!value || !piaUiEnglish()) {
        return value;
      }
      const exact = {
        '正在初始化编译界面...': 'Initializing compile workspace...',
        '统计口径已确认，正在继续生成。': 'Scope confirmed. Continuing generation.',
        '计划执行任务已取消。': 'Plan execution was canceled.',
        '已重置为默认模板。': 'Reset to the default template.',
        '任务动态已清空。': 'Activity cleared.',
        '请输入有效邮箱。': 'Please enter a valid email address.',
        '正在发送验证码...': 'Sending verification code...',
        '请输入邮箱验证码。': 'Please enter the email verification code.',
        '正在验证邮箱...': 'Verifying email...',
        '验证码错误': 'Invalid verification code.',
        '已退出登录。': 'Signed out.',
        '请先完成邮箱注册/登录。': 'Please sign in or register first.',
        '请先完成登录或注册。': 'Please sign in or register first.',
        '登录状态已过期，请重新登录。': 'Session expired. Please sign in again.',
        '登录已过期，请重新登录。': 'Session expired. Please sign in again.',
        '登录状态已过期，请重新获取邮箱验证码登录。': 'Session expired. Please request a new email code to sign in.',
        '普通对话模型入口不可用。': 'Smart chat entry is unavailable.',
        '普通对话已中断。': 'Smart chat was interrupted.',
        '普通对话回复失败。': 'Smart chat response failed.',
        '可直接执行示例模板，或输入需求后提交生成。': 'Run the sample template directly, or enter a request and submit it.',
        '正在生成普通对话回复...': 'Generating smart chat reply...',
        '当前没有可中断的 PIA 提交任务。': 'There is no running PIA task to cancel.',
        'AI万能助手': 'ExcelAI Assistant',
        'AI万能助手。': 'ExcelAI Assistant.',
        '正在中断当前 PIA 提交任务...': 'Canceling the current PIA task...',
        '请选择本次统计过滤口径，确认后继续生成。': 'Choose the filtering scope, then continue generation.',
        '生成失败：自动修正达到上限。': 'Generation failed: automatic repair limit reached.',
        '源码已生成并通过编译。': 'Source code generated and compiled successfully.',
        'PIA 提交任务已中断。': 'PIA task was interrupted.',
        'Gateway 流式连接中断。': 'Gateway streaming connection was interrupted.',
        '生成失败。': 'Generation failed.',
        '正在检查编译效果...': 'Checking code...',
        '正在执行代码...': 'Executing code...',
        '自动执行完成。': 'Auto execution completed.',
        '运行异常修正中...': 'Repairing runtime exception...',
        '自动执行失败：运行异常修正后编译未通过。': 'Auto execution failed: compilation still failed after runtime repair.',
        '编译超时。': 'Compilation timed out.',
        '编译失败。': 'Compilation failed.',
        '正在执行 Run 方法...': 'Executing Run method...',
        '执行超时。': 'Execution timed out.',
        '执行异常。': 'Execution exception.',
        '执行完成。': 'Execution completed.',
        '执行失败。': 'Execution failed.',
        '修正生成失败。': 'Repair generation failed.',
        '当前代码无编译错误。': 'No compile errors found.',
        '修正生成完成，可再次检查或执行。': 'Repair generation completed. You can check or run again.',
        '代码检查超时。': 'Code check timed out.',
        '代码检查失败。': 'Code check failed.',
        '代码检查完成。': 'Code check completed.',
        '自动执行开关已更新（未持久化）。': 'Run-after-generation setting updated but not saved.',
        '自动执行开关未变化。': 'Run-after-generation setting unchanged.',
        '自动执行开关已保存。': 'Run-after-generation setting saved.',
        'PIA 运行策略已更新（未持久化）。': 'PIA strategy updated but not saved.',
        'PIA 配置已更新（未持久化）。': 'PIA settings updated but not saved.',
        'PIA 运行策略未变化。': 'PIA strategy unchanged.',
        'PIA 配置未变化。': 'PIA settings unchanged.',
        'PIA 运行策略已切换。': 'PIA strategy changed.',
        '执行策略切换到 速度模式。': 'Execution strategy changed to Speed Mode.',
        '执行策略切换到 推理模式。': 'Execution strategy changed to Reasoning Mode.',
        '执行策略切换到 综合模式。': 'Execution strategy changed to Hybrid Mode.',
        'PIA 配置已保存。': 'PIA settings saved.',
        '语音配置已更新（未持久化）。': 'Speech settings updated but not saved.',
        '语音配置未变化。': 'Speech settings unchanged.',
        'PIA 主页面语音配置已保存。': 'PIA speech settings saved.',
        '中心网关配置已更新（未持久化）。': 'Gateway settings updated but not saved.',
        '中心网关配置已保存。': 'Gateway settings saved.',
        '模型配置已更新（未持久化）。': 'Model settings updated but not saved.',
        '模型配置未变化。': 'Model settings unchanged.',
        'PIA 模型配置已保存。': 'PIA model settings saved.',
        '设置已保存。': 'Settings saved.',
        '正在验证中心网关...': 'Testing gateway...',
        '网关验证完成。': 'Gateway test completed.',
        '编译未通过，正在自动修正...': 'Compilation failed. Repairing...',
        '编译检查通过（存在警告）。': 'Compile check passed with warnings.',
        '编译检查通过。': 'Compile check passed.',
        '代码执行完成。': 'Code execution completed.',
        '自动执行失败，运行异常修正达到上限。': 'Auto execution failed: runtime repair limit reached.',
        '运行异常，正在自动修正...': 'Runtime exception. Repairing...',
        '编译错误。': 'Compile error.',
        'C# 编译完成，但存在警告。': 'C# compilation completed with warnings.',
        'C# 内存编译成功。': 'C# in-memory compilation succeeded.',
        '执行错误。': 'Execution error.',
        '执行结果。': 'Execution result.',
        '当前代码无编译错误，无需修正生成。': 'No compile errors found. Repair is not needed.',
        '修正生成完成。': 'Repair generation completed.',
        '检查失败。': 'Check failed.',
        '代码检查通过，但有警告。': 'Code check passed with warnings.',
        '代码检查通过。': 'Code check passed.',
        '模型已切换。': 'Model switched.',
        '本次运行总耗时。': 'Elapsed time.',
        '已处理时长。': 'Elapsed time.',
        '正在准备环境。': 'Preparing environment.',
        '正在整理代码。': 'Organizing code.',
        '已经发送当前需求。': 'Request sent.',
        '正在思考。': 'Thinking.',
        '正在思考...': 'Thinking...',
        '正在思考并准备执行...': 'Thinking and preparing to execute...',
        '已整理出可执行内容。': 'Executable content is ready.',
        '正在调整代码。': 'Adjusting code.',
        '正在调整代码...': 'Adjusting code...',
        '正在检查代码。': 'Checking code.',
        '正在检查代码...': 'Checking code...',
        '已打开审计 HTML。': 'Audit HTML opened.',
        '打开审计 HTML 失败。': 'Failed to open audit HTML.',
        '当前模型接口未下发思考/推理参数。': 'The current model endpoint did not send thinking/reasoning parameters.',
        '阿里云语音连接异常。': 'Aliyun speech connection error.',
        '语音服务返回异常。': 'Speech service returned an error.',
        '已连接阿里云语音，正在识别...': 'Connected to Aliyun Speech. Recognizing...',
        '正在实时识别...': 'Recognizing in real time...',
        '识别到一句，继续说话...': 'Captured one sentence. Continue speaking...',
        '语音识别完成。': 'Speech recognition completed.',
        '语音识别失败。': 'Speech recognition failed.',
        '当前环境不支持麦克风采集。': 'Microphone capture is not supported in this environment.',
        '阿里云语音连接失败。': 'Aliyun speech connection failed.',
        '阿里云语音 Token 可能已失效，正在刷新后重试。': 'Aliyun speech token may be expired. Refreshing and retrying.',
        '刷新阿里云语音 Token 失败。': 'Failed to refresh Aliyun speech token.',
        '刷新阿里云语音 Token 后仍为空。': 'Aliyun speech token is still empty after refresh.',
        '阿里云语音刷新 Token 后连接仍失败。': 'Aliyun speech connection still failed after token refresh.',
        '阿里云语音发送音频失败。': 'Failed to send audio to Aliyun Speech.',
        '阿里云语音停止异常。': 'Aliyun speech stop error.',
        '阿里云语音 Token 已刷新。': 'Aliyun speech token refreshed.',
        '阿里云语音事件异常。': 'Aliyun speech event error.'
      };
      if (Object.prototype.hasOwnProperty.call(exact, value)) {
        return exact[value];
      }
      let output = value;
      const replacements = [
        [/发送验证码失败[:：]\s*/g, 'Failed to send code: '],
        [/邮箱登录失败[:：]\s*/g, 'Email sign-in failed: '],
        [/麦克风不可用[:：]\s*/g, 'Microphone unavailable: '],
        [/无法开始录音/g, 'Unable to start recording'],
        [/来源[:：]\s*/g, 'Source: '],
        [/过期时间[:：]\s*/g, 'Expires at: '],
        [/TokenEndpoint 未返回有效 token。/g, 'TokenEndpoint did not return a valid token.'],
        [/登录成功[:：]\s*/g, 'Signed in: '],
        [/调试验证码[:：]\s*/g, 'Debug code: '],
        [/当前模型已切换为[:：]\s*/g, 'Current model: '],
        [/自动执行失败[:：]\s*/g, 'Auto execution failed: '],
        [/生成失败[:：]\s*/g, 'Generation failed: '],
        [/保存失败[:：]\s*/g, 'Save failed: '],
        [/操作失败[:：]\s*/g, 'Operation failed: '],
        [/内存编译超时/g, 'In-memory compilation timed out'],
        [/Run 方法执行超时/g, 'Run method timed out'],
        [/模型返回为空，未生成修正后的 C# 源码。/g, 'The model returned empty content; no repaired C# source was generated.'],
        [/未发现编译错误。/g, 'No compile errors found.'],
        [/最终状态[:：]/g, 'Final status:'],
        [/触发方式[:：]/g, 'Trigger:'],
        [/说明[:：]/g, 'Note:'],
        [/当前模式[:：]/g, 'Current mode:'],
        [/编译修正轮次[:：]/g, 'Compile repair round:'],
        [/运行修正轮次[:：]/g, 'Runtime repair round:'],
        [/运行修正最大轮次[:：]/g, 'Max runtime repair rounds:'],
        [/编译耗时[:：]/g, 'Compile elapsed:'],
        [/执行耗时[:：]/g, 'Execution elapsed:'],
        [/总耗时[:：]/g, 'Total elapsed:'],
        [/耗时[:：]/g, 'Elapsed:'],
        [/源码长度[:：]/g, 'Source length:'],
        [/字符/g, 'chars'],
        [/成功/g, 'success']
      ];
      replacements.forEach(pair => {
        output = output.replace(pair[0], pair[1]);
      });
      return output;
    }

    function applyPiaUiLanguage(language) {
      piaUiLanguage = normalizePiaUiLanguage(language || piaUiLanguage);
      document.documentElement.lang = piaUiLanguage;
      document.title = piaUiText('Excel AI 万能助手', 'ExcelAI Assistant');
      setPiaText('.gatewayProductTitle', 'Excel AI万能助手', 'ExcelAI Assistant');
      setPiaText('.gatewayLoginTitle', '登录', 'Sign In');
      setPiaText('#gatewayRegisterTitle', '', '');
      setPiaText('#gatewayAccountText', '未登录', 'Not signed in');
      setPiaText('#gatewayAccountStatusText', '', '');
      setPiaButtonText('gatewaySendCode', '发送验证码', 'Send Code');
      setPiaButtonText('gatewayRegisterSendCode', '发送验证码', 'Send Code');
      setPiaButtonText('gatewayVerifyCode', '登录', 'Sign In');
      setPiaButtonText('gatewayRegisterSubmit', '注册', 'Register');
      setPiaButtonText('gatewayShowLogin', '登录', 'Sign In');
      setPiaButtonText('gatewayShowRegister', '注册', 'Register');
      setPiaButtonText('gatewayContinueTrial', '继续试用', 'Continue Trial');
      setPiaButtonText('gatewayEmailCodeMode', '验证码登录', 'Code Sign In');
      setPiaButtonText('gatewayEmailPasswordMode', '密码登录', 'Password Sign In');
      setPiaButtonText('gatewayLoginTabPassword', '密码登录', 'Password Sign In');
      setPiaButtonText('gatewayLoginTabCode', '邮箱登录', 'Email Sign In');
      setPiaButtonText('gatewayLoginSettings', '设置', 'Settings');
      setPiaTitle('gatewayAccountMenuButton', '账号菜单', 'Account Menu');
      setPiaText('#gatewayMemberLabel', '会员状态', 'Membership');
      setPiaText('#gatewayUserInfoLabel', '用户信息', 'User Info');
      setPiaButtonText('gatewayAccountLogin', '登录', 'Sign In');
      setPiaButtonText('gatewayAccountRegister', '注册', 'Register');
      setPiaButtonText('gatewaySignOut', '退出登录', 'Sign Out');
      setPiaInputPlaceholder('gatewayLoginPassword', '请输入密码', 'Enter password');
      setPiaInputPlaceholder('gatewayLoginCode', '请输入邮箱验证码', 'Enter email verification code');
      setPiaInputPlaceholder('gatewayRegisterPassword', '8–128 位字符', '8–128 characters');
      setPiaInputPlaceholder('gatewayRegisterPhonePassword', '8–128 位字符', '8–128 characters');
      setPiaInputPlaceholder('gatewayRegisterPhoneConfirmPassword', '再次输入密码', 'Enter password again');
      setPiaInputPlaceholder('gatewayRegisterCode', '请输入验证码', 'Enter code');
      setPiaText('#gatewayLoginAccountLabel', '账号', 'Account');
      setPiaText('#gatewayRegisterAccountLabel', '账号', 'Account');
      setPiaText('#gatewayPasswordEmailLabel', '邮箱', 'Email');
      setPiaText('#gatewayPasswordLabel', '密码', 'Password');
      setPiaText('#gatewayCodeEmailLabel', '邮箱', 'Email');
      setPiaText('#gatewayCodeLabel', '验证码', 'Code');
      setPiaText('#gatewayRegisterEmailLabel', '邮箱', 'Email');
      setPiaText('#gatewayRegisterPasswordLabel', '密码', 'Password');
      setPiaText('#gatewayRegisterCodeLabel', '验证码', 'Code');
      setPiaText('#gatewayRegisterPhoneLabel', '手机号', 'Phone');
      setPiaText('#gatewayRegisterPhonePasswordLabel', '密码', 'Password');
      setPiaText('#gatewayRegisterPhoneConfirmPasswordLabel', '确认密码', 'Confirm');
      setPiaText('#gatewayRegisterPhoneCodeLabel', '验证码', 'Code');
      setPiaButtonText('gatewayOpenTerms', '服务条款', 'Terms');
      setPiaButtonText('gatewayOpenPrivacy', '个人信息保护政策', 'Privacy Policy');
      setPiaButtonText('gatewaySendPhoneCode', '发送验证码', 'Send Code');
      setPiaButtonText('gatewayLoginTabPhone', '手机登录', 'Phone Sign In');
      setPiaInputPlaceholder('gatewayLoginPhone', '请输入手机号', 'Enter phone number');
      setPiaInputPlaceholder('gatewayLoginPhoneCode', '请输入手机验证码', 'Enter phone verification code');
      setPiaText('#gatewayPhoneLabel', '手机号', 'Phone');
      setPiaText('#gatewayPhoneCodeLabel', '验证码', 'Code');
      if (typeof applyGatewayLoginMode === 'function') applyGatewayLoginMode();
      setPiaInputPlaceholder('prompt', '例如：把当前活动单元格填入 OK，并把字体设为加粗。', 'Example: Fill the active cell with OK and make it bold.');
      setPiaTitle('generate', '提交', 'Submit');
      setPiaTitle('historyToggle', '对话记录', 'Conversation History');
      setPiaTitle('modelTestToggle', '模型测试', 'Model Test');
      setPiaTitle('settingsToggle', '设置', 'Settings');
      setPiaButtonText('modelTestToggle', '模型测试', 'Model Test');
      setPiaTitle('speechHoldButton', '按住说话（按下开始，松开结束，Esc 取消）', 'Hold to speak (press to start, release to finish, Esc to cancel)');
      setPiaText('#autoRunToggleWrap span', '生成后立即执行', 'Run after generation');
      setPiaText('#settingsTitle', '设置', 'Settings');
      setPiaButtonText('settingsClose', '关闭', 'Close');
      setPiaButtonText('saveSettings', '保存设置', 'Save Settings');
      setPiaTitle('settingsCloseTop', '关闭', 'Close');
      setPiaText('#modelTestTitle', '模型测试', 'Model Test');
      setPiaButtonText('modelTestSubmit', '测试模型', 'Test Model');
      setPiaButtonText('modelTestClose', '关闭', 'Close');
      setPiaTitle('modelTestCloseTop', '关闭', 'Close');
      setPiaTitle('sourceCopyMini', '复制', 'Copy');
      setPiaTitle('sourceResetMini', '重置模板', 'Reset Template');
      setPiaTitle('sourceCheckMini', '编译检查', 'Compile Check');
      setPiaTitle('sourceRunMini', '编译执行', 'Compile and Run');
      setPiaTitle('sourceInsertMini', '插入', 'Insert');
      setPiaTitle('taskActivityAuditMini', '打开审计 HTML', 'Open Audit HTML');
      setPiaTitle('taskActivityRepairMini', '修正生成', 'Repair Generation');
      setPiaTitle('taskActivityClearMini', '清除任务动态', 'Clear Activity');
      setPiaTitle('taskActivityCopyMini', '复制', 'Copy');
      setPiaTitle('taskActivityInsertMini', '插入到提示词', 'Insert into Prompt');
      setPiaTitle('piaPlanModePlus', '更多模式', 'More Modes');
      setPiaTitle('piaStreamDiagnosticsButton', '模型流诊断', 'Model Stream Diagnostics');
      setPiaText('#piaPlanModeLabel', '计划模式', 'Plan Mode');
      setPiaText('#piaPlanModeHint', '先整理计划，再继续当前对话', 'Plan first, then continue this chat');
      setPiaText('#piaPlanModeBadgeText', '计划', 'Plan');
      setPiaSelectOption('modelSelect', '__model_header__', '模型', 'Models', '模型列表', 'Model list');
      setPiaSelectOption('thinkingMode', '__thinking_mode_header__', '策略', 'Strategy');
      setPiaSelectOption('thinkingMode', 'speed', '⚡ 速度模式', '⚡ Speed Mode', '关闭模型推理模式，AI 响应速度快，普通问题可使用此项', 'Disable reasoning for faster responses.');
      setPiaSelectOption('thinkingMode', 'reasoning', '🧠 推理模式', '🧠 Reasoning Mode', '开启大模型推理/思考模式，整体运行速度会慢，较为复杂的问题使用此项', 'Enable model reasoning for complex tasks.');
      setPiaSelectOption('thinkingMode', 'hybrid', '⇄ 综合模式', '⇄ Hybrid Mode', '先使用速度模式，连续修正失败后自动切换到推理模式', 'Start fast, switch to reasoning after repeated failures.');
    }
";
        }

        /// <summary>
        /// Returns a small script that must be placed after both `statusBox` and the localization
        /// script exist. Its function reads both when it is called.
        /// </summary>
        private static string BuildPiaStatusDisplayScript()
        {
            // The script resets `window.__piaPendingSubmitClear` to false whenever it is loaded.
            // `applyPiaStatusDisplay` turns null or undefined into an empty string before
            // translating, so `statusBox` never shows 'undefined'. It then removes any `title`
            // tooltip that an earlier state may have left on the status box.
            return @"
    window.__piaPendingSubmitClear = false;

    function applyPiaStatusDisplay(text) {
      const rawText = String(text || '');
      const localizedText = localizePiaHostText(rawText);
      statusBox.textContent = localizedText;
      statusBox.removeAttribute('title');
    }
";
        }
        /// <summary>
        /// Rewrites the page HTML by chained `string.Replace` calls. Each call looks for an exact
        /// anchor, including its leading spaces, and puts new text before or after it, or in its
        /// place. Replace is ordinal and changes every occurrence. It leaves the HTML unchanged
        /// when an anchor is not found, so an edit to the base page that alters an anchor silently
        /// drops that injection. The anchors written with a literal `\n` match only where the page
        /// uses single LF line breaks. Those built with `Environment.NewLine` insert CRLF on
        /// Windows.
        /// </summary>
        private static string InjectPiaGatewayLoginAssets(string html)
        {
            // Null and empty input come back unchanged, so a null page stays null instead of
            // throwing on the first Replace.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // The steps, in order, do the following. They add the login CSS before the closing
            // style tag and the login markup right after the opening body tag. They declare the
            // login element references just after `statusBox`, and define the login script before
            // the state receiver so its functions exist when state arrives. They send each state's
            // status through `applyPiaStatusDisplay` and render gateway auth from the same state,
            // using `{}` or '' defaults for missing fields. The next five edits wrap the submit,
            // model-test, code-check, run and repair handlers. While `gatewayUsable` is false,
            // each handler focuses the login with a localized message and returns before any
            // `post`. For submit, it returns before the prompt is read. The last two steps add the
            // login event wiring before `setHistoryOpen(false)` and call
            // `initializePiaUpwardSelects` before the page posts `pageReady`. The repair anchor
            // names `logsRepairMiniButton`, while the localization script targets
            // `taskActivityRepairMini`.
            return html
                .Replace("  </style>", BuildPiaGatewayLoginCss() + Environment.NewLine + "  </style>")
                .Replace("<body data-theme='simple'>", "<body data-theme='simple'>" + Environment.NewLine + BuildPiaGatewayLoginMarkup())
                .Replace("    const statusBox = document.getElementById('status');", "    const statusBox = document.getElementById('status');" + Environment.NewLine + BuildPiaGatewayLoginElementScript())
                .Replace("    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {", BuildPiaGatewayLoginScript() + Environment.NewLine + "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {")
                .Replace("      statusBox.textContent = state.statusText || '';", "      applyPiaStatusDisplay(state.statusText || '');" + Environment.NewLine + "      renderGatewayAuthState(state.gatewayUser || {}, state.gatewayAuthStatus || '', !!state.gatewayAuthBusy, state.gatewayEntitlement || {}, state.gatewayAuthOptions || {});")
                .Replace("      const submittedPrompt = String(promptBox.value || '').trim();", "      if (!gatewayUsable) {" + Environment.NewLine + "        focusPiaGatewayLogin(piaUiText('请先完成登录或注册。', 'Please sign in or register first.'));" + Environment.NewLine + "        return;" + Environment.NewLine + "      }" + Environment.NewLine + Environment.NewLine + "      const submittedPrompt = String(promptBox.value || '').trim();")
                .Replace("    modelTestSubmitButton.addEventListener('click', () => {\n      post({", "    modelTestSubmitButton.addEventListener('click', () => {\n      if (!gatewayUsable) {\n        focusPiaGatewayLogin(piaUiText('请先完成登录或注册。', 'Please sign in or register first.'));\n        return;\n      }\n\n      post({")
                .Replace("    sourceCheckMiniButton.addEventListener('click', () => {\n      post({ type: 'checkCode', source: sourceBox.value });\n    });", "    sourceCheckMiniButton.addEventListener('click', () => {\n      if (!gatewayUsable) {\n        focusPiaGatewayLogin(piaUiText('请先完成登录或注册。', 'Please sign in or register first.'));\n        return;\n      }\n      post({ type: 'checkCode', source: sourceBox.value });\n    });")
                .Replace("    sourceRunMiniButton.addEventListener('click', () => {\n      post({ type: 'execute', source: sourceBox.value });\n    });", "    sourceRunMiniButton.addEventListener('click', () => {\n      if (!gatewayUsable) {\n        focusPiaGatewayLogin(piaUiText('请先完成登录或注册。', 'Please sign in or register first.'));\n        return;\n      }\n      post({ type: 'execute', source: sourceBox.value });\n    });")
                .Replace("    logsRepairMiniButton.addEventListener('click', () => {\n      post({ type: 'repairGenerate', source: sourceBox.value });\n    });", "    logsRepairMiniButton.addEventListener('click', () => {\n      if (!gatewayUsable) {\n        focusPiaGatewayLogin(piaUiText('请先完成登录或注册。', 'Please sign in or register first.'));\n        return;\n      }\n      post({ type: 'repairGenerate', source: sourceBox.value });\n    });")
                .Replace("    setHistoryOpen(false);", BuildPiaGatewayLoginEventScript() + Environment.NewLine + "    setHistoryOpen(false);")
                .Replace("    post({ type: 'pageReady' });", "    initializePiaUpwardSelects();" + Environment.NewLine + "    post({ type: 'pageReady' });");
        }
    }
}
