/*
 * Dispatches JSON messages from the task pane's WebView2 page to the pane's handlers, using the
 * message's "type" field to pick the handler. It also supplies the gateway sign-in helpers those
 * handlers rely on. Most branches read typed fields with Newtonsoft.Json's Value<T> and call a
 * handler, many of them async and started without awaiting here. Many then call SyncStateToWebView
 * so the page shows the changed state. Auth failures become user-facing text by finding a
 * GatewayAuthException in the inner-exception chain and mapping its lower-cased error code. Auth
 * options are normalized to fall back on default methods, policy versions and legal URLs, and the
 * email-code request uses _gatewayAuthOperationInFlight to drop a second request while one is
 * pending.
 */
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Intent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        /// <summary>
        /// Handles one message from the page. The JSON is parsed and its "type" is compared
        /// case-insensitively down an if/else chain, and only the first match runs. An unknown or
        /// missing type falls through and does nothing. Exceptions thrown synchronously by parsing
        /// or by a handler are caught and logged instead of escaping into the WebView2 event.
        /// Exceptions raised inside an async handler after its first await end up in that handler's
        /// Task and are not caught here.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                JObject message = JObject.Parse(e.WebMessageAsJson);
                // A missing "type" becomes empty, so the comparisons below never see null.
                string type = message.Value<string>("type") ?? string.Empty;
                if (string.Equals(type, "pageReady", StringComparison.OrdinalIgnoreCase))
                {
                    // The page is marked ready to receive state and is sent the current state.
                    // Then the auth options, entitlement and anonymous session refreshes are
                    // started without awaiting. RefreshPiaGatewayAuthOptionsAsync resyncs the page
                    // in its finally block when it completes.
                    _webViewPageReady = true;
                    SyncStateToWebView();
                    RefreshPiaGatewayAuthOptionsAsync();
                    RefreshPiaGatewayEntitlementAsync(false);
                    RefreshPiaGatewayAnonymousSessionAsync(false);
                    return;
                }

                // Answered by a full state sync, with no other work.
                if (string.Equals(type, "requestPromptHistory", StringComparison.OrdinalIgnoreCase))
                {
                    SyncStateToWebView();
                    return;
                }

                if (string.Equals(type, "startPiaEmailLogin", StringComparison.OrdinalIgnoreCase))
                {
                    // legalAccepted counts as true only when the page sends boolean true; a
                    // missing or null value reads as false.
                    StartPiaEmailLoginAsync(message.Value<string>("email"), message.Value<string>("purpose"), message.Value<bool?>("legalAccepted") == true);
                }
                else if (string.Equals(type, "verifyPiaEmailLogin", StringComparison.OrdinalIgnoreCase))
                {
                    VerifyPiaEmailLoginAsync(message.Value<string>("email"), message.Value<string>("code"));
                }
                else if (string.Equals(type, "startPiaPhoneLogin", StringComparison.OrdinalIgnoreCase))
                {
                    StartPiaPhoneLoginAsync(message.Value<string>("phone"), message.Value<string>("purpose"), message.Value<bool?>("legalAccepted") == true);
                }
                else if (string.Equals(type, "verifyPiaPhoneLogin", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike email verification, phone verification also forwards the purpose, the
                    // legal flag and an optional password to the handler.
                    VerifyPiaPhoneLoginAsync(
                        message.Value<string>("phone"),
                        message.Value<string>("code"),
                        message.Value<string>("purpose"),
                        message.Value<bool?>("legalAccepted") == true,
                        message.Value<string>("password"));
                }
                else if (string.Equals(type, "passwordPiaEmailLogin", StringComparison.OrdinalIgnoreCase))
                {
                    PasswordPiaEmailLoginAsync(
                        message.Value<string>("email"),
                        message.Value<string>("password"));
                }
                else if (string.Equals(type, "registerPiaEmail", StringComparison.OrdinalIgnoreCase))
                {
                    RegisterPiaEmailAsync(
                        message.Value<string>("email"),
                        message.Value<string>("password"),
                        message.Value<string>("code"),
                        message.Value<bool?>("legalAccepted") == true);
                }
                else if (string.Equals(type, "signOutPiaGateway", StringComparison.OrdinalIgnoreCase))
                {
                    SignOutPiaGatewayAsync();
                }
                else if (string.Equals(type, "openExternalUrl", StringComparison.OrdinalIgnoreCase))
                {
                    OpenPiaExternalLegalUrl(message.Value<string>("url"));
                }
                else if (string.Equals(type, "supportOpenContact", StringComparison.OrdinalIgnoreCase))
                {
                    OpenPiaSupportContact();
                }
                else if (string.Equals(type, "supportCreate", StringComparison.OrdinalIgnoreCase))
                {
                    // Attachments are parsed only when "attachments" is a JSON array; any other
                    // shape passes null to ParsePiaSupportAttachments.
                    CreatePiaSupportTicketAsync(
                        message.Value<string>("category"),
                        message.Value<string>("body"),
                        ParsePiaSupportAttachments(message["attachments"] as JArray));
                }
                else if (string.Equals(type, "openPromptHistoryDialog", StringComparison.OrdinalIgnoreCase))
                {
                    // The history limit defaults to 300 entries when the page omits it.
                    ShowPiaPromptHistoryDialog(message.Value<int?>("limit") ?? 300);
                }
                else if (IsPiaPromptArchiveCommand(type))
                {
                    // The handler reports its outcome through toastMessage. The dialog is then
                    // refreshed, sent that toast, and the pane resynced.
                    string toastMessage;
                    // The dialog is reloaded after the command runs, so it lists the archive's new
                    // state.
                    HandlePiaPromptArchiveCommand(message, out toastMessage);
                    ShowPiaPromptHistoryDialog(message.Value<int?>("limit") ?? 300);
                    SendPiaPromptHistoryDialogState(toastMessage);
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "modelChanged", StringComparison.OrdinalIgnoreCase))
                {
                    SelectPiaModelByKey(message.Value<string>("modelKey"), true);
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "setThinkingMode", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the thinking mode changes here. The current timeout and temperature
                    // fields are passed back so they keep their values, and the log action tags
                    // the change.
                    SavePiaSettings(
                        runTimeoutSeconds: _piaRunTimeoutSeconds,
                        aiApiTimeoutSeconds: _piaAiApiTimeoutSeconds,
                        temperature: _piaTemperature,
                        thinkingMode: message.Value<string>("thinkingMode"),
                        logAction: "thinkingModeChanged");
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "generate", StringComparison.OrdinalIgnoreCase))
                {
                    // Null means the page did not send the flag, which leaves the current auto-run
                    // setting untouched below.
                    bool? taskModeAutoRunEnabled = message.Value<bool?>("autoRunEnabled");
                    string submittedPrompt = SanitizePiaSubmittedUserPrompt(message.Value<string>("prompt"));
                    // The import check runs on the sanitized prompt, and its result also controls
                    // how file attachments are parsed.
                    bool localFileImportPrompt = LooksLikePiaLocalFileImportPrompt(submittedPrompt);
                    IReadOnlyList<ChatImageAttachment> imageAttachments = ParsePiaImageAttachments(message);
                    IReadOnlyList<ChatFileAttachment> fileAttachments = ParsePiaFileAttachments(message, localFileImportPrompt);
                    // Routes to local file import only for a fresh submission with no images when
                    // ShouldRouteToPiaLocalFileImport agrees. That route is the only generate path
                    // that skips the gateway login check. Example: an unconfirmed prompt with one
                    // file and no image skips login if the router accepts it.
                    bool routedLocalFileImport = message.Value<bool?>("scopeConfirmed") != true
                        && imageAttachments.Count == 0
                        && ShouldRouteToPiaLocalFileImport(submittedPrompt, fileAttachments);
                    // When RequirePiaGatewayLogin returns false the message ends here, before the
                    // auto-run flag is changed.
                    if (!routedLocalFileImport && !RequirePiaGatewayLogin())
                    {
                        return;
                    }

                    if (taskModeAutoRunEnabled != null)
                    {
                        // Both false arguments are passed through, unlike the setAutoRunEnabled
                        // branch, which passes true, true.
                        SetPiaAutoRunEnabled(taskModeAutoRunEnabled.Value, false, false);
                    }

                    // Second pass after a scope confirmation. An earlier pass stashed attachments
                    // and an intent decision in the _pending fields, and this branch consumes
                    // them.
                    if (message.Value<bool?>("scopeConfirmed") == true)
                    {
                        string confirmedScopeText = message.Value<string>("confirmedScopeText");
                        string selectedFilterText = message.Value<string>("selectedFilterText");
                        string displayBody = BuildPendingBusinessScopeConfirmedDisplayText(
                            message.Value<string>("scopeConfirmationId"),
                            selectedFilterText);
                        // When the page sends no explicit scope text, it is rebuilt from the
                        // confirmation id and the selected filter.
                        if (string.IsNullOrWhiteSpace(confirmedScopeText))
                        {
                            confirmedScopeText = BuildPendingBusinessScopePromptText(
                                message.Value<string>("scopeConfirmationId"),
                                selectedFilterText);
                        }
                        // The prompt is sanitized again from the raw field, the same way
                        // submittedPrompt was.
                        string prompt = BuildPromptWithConfirmedBusinessScope(
                            SanitizePiaSubmittedUserPrompt(message.Value<string>("prompt")),
                            confirmedScopeText,
                            message.Value<string>("scopeConfirmationId"));
                        // The log detail uses the display text and falls back to the scope text
                        // when the display text is blank.
                        AddLog("success", "统计口径已确认。", string.IsNullOrWhiteSpace(displayBody) ? confirmedScopeText : displayBody);
                        SetStatus("统计口径已确认，正在继续生成。");
                        // Attachments sent with the confirmation take precedence; otherwise the
                        // ones stashed before it are reused. Example: confirming with no new files
                        // while two files are stashed passes those two stashed files on.
                        IReadOnlyList<ChatImageAttachment> pendingImageAttachments = imageAttachments.Count > 0 ? imageAttachments : _pendingPiaImageAttachments;
                        IReadOnlyList<ChatFileAttachment> pendingFileAttachments = fileAttachments.Count > 0 ? fileAttachments : _pendingPiaFileAttachments;
                        // The stashed decision is copied to a local before the fields are cleared.
                        // This keeps it for this call and stops a later confirmation from reusing
                        // the same stash.
                        PiaIntentRoutingDecision pendingIntentDecision = _pendingPiaIntentDecision;
                        _pendingPiaImageAttachments = Array.Empty<ChatImageAttachment>();
                        _pendingPiaFileAttachments = Array.Empty<ChatFileAttachment>();
                        _pendingPiaIntentDecision = null;
                        GeneratePiaClassSourceAsync(prompt, taskModeAutoRunEnabled, pendingImageAttachments, pendingFileAttachments, pendingIntentDecision);
                    }
                    else
                    {
                        // A submission with no text and no attachments only clears the status and
                        // resyncs.
                        if (string.IsNullOrWhiteSpace(submittedPrompt) && imageAttachments.Count == 0 && fileAttachments.Count == 0)
                        {
                            SetStatus(string.Empty);
                            SyncStateToWebView();
                            return;
                        }

                        // A blank prompt with attachments gets a default instruction, and files
                        // take priority over images when choosing the wording. Example: a message
                        // with only an image gets the image wording.
                        string routedPrompt = string.IsNullOrWhiteSpace(submittedPrompt)
                            ? (fileAttachments.Count > 0 ? "请结合附件内容完成当前 Excel 任务。" : "请结合图片内容完成当前 Excel 任务。")
                            : submittedPrompt;
                        // The submitted task is logged to the activity list before routing starts.
                        AddSubmittedPromptTaskActivityLog(routedPrompt, imageAttachments, fileAttachments);
                        RoutePiaSubmittedPromptAsync(
                            routedPrompt,
                            taskModeAutoRunEnabled,
                            imageAttachments,
                            fileAttachments);
                    }
                }
                else if (string.Equals(type, "cancelScopeConfirmation", StringComparison.OrdinalIgnoreCase))
                {
                    // Cancelling drops the pending confirmation and everything stashed for it. A
                    // later confirmation would then find empty attachment lists and no intent
                    // decision.
                    _pendingBusinessScopeConfirmation = null;
                    _pendingPiaImageAttachments = Array.Empty<ChatImageAttachment>();
                    _pendingPiaFileAttachments = Array.Empty<ChatFileAttachment>();
                    _pendingPiaIntentDecision = null;
                    SetStatus("计划执行任务已取消。");
                    AddLog("warning", "计划执行任务已取消。", "用户取消后未进入 PIA 生成流程。");
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "cancelPiaOperation", StringComparison.OrdinalIgnoreCase))
                {
                    CancelActivePiaOperation();
                }
                else if (string.Equals(type, "testModel", StringComparison.OrdinalIgnoreCase))
                {
                    // Model testing, like execute, checkCode and repairGenerate below, runs only
                    // after RequirePiaGatewayLogin returns true.
                    if (RequirePiaGatewayLogin())
                    {
                        TestPiaModelAsync(message.Value<string>("modelKey"), message.Value<string>("prompt"));
                    }
                }
                else if (string.Equals(type, "speechStartHold", StringComparison.OrdinalIgnoreCase))
                {
                    // Hold-to-talk speech: a hold starts a session, chunks carry base64 audio,
                    // stop commits the result and cancel stops without committing.
                    StartAliyunSpeechSessionAsync();
                }
                else if (string.Equals(type, "speechAudioChunk", StringComparison.OrdinalIgnoreCase))
                {
                    PushAliyunSpeechAudioChunkAsync(message.Value<string>("audioBase64"));
                }
                else if (string.Equals(type, "speechStopHold", StringComparison.OrdinalIgnoreCase))
                {
                    StopAliyunSpeechSessionAsync(commitResult: true);
                }
                else if (string.Equals(type, "speechCancelHold", StringComparison.OrdinalIgnoreCase))
                {
                    StopAliyunSpeechSessionAsync(commitResult: false);
                }
                else if (string.Equals(type, "openDataCleaningAssistant", StringComparison.OrdinalIgnoreCase))
                {
                    OpenPiaDataCleaningAssistant();
                }
                else if (string.Equals(type, "saveSettings", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "saveSystemPrompt", StringComparison.OrdinalIgnoreCase))
                {
                    // Both settings message types save the full settings set. Because the reads
                    // are nullable, any field the page omits reaches SavePiaSettings as null.
                    SavePiaSettings(
                        message.Value<int?>("runTimeoutSeconds"),
                        message.Value<int?>("aiApiTimeoutSeconds"),
                        message.Value<double?>("temperature"),
                        message.Value<string>("thinkingMode"),
                        logAction: null,
                        autoBackupEnabled: message.Value<bool?>("autoBackupEnabled"),
                        pageTheme: message.Value<string>("pageTheme"),
                        showPaneOnStartup: message.Value<bool?>("showPaneOnStartup"),
                        uiLanguage: message.Value<string>("uiLanguage"));
                    // The speech toggle is saved separately, after the main settings and before
                    // the resync.
                    SaveSpeechEnabledSetting(message.Value<bool?>("speechEnabled"));
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "saveDeveloperSettings", StringComparison.OrdinalIgnoreCase))
                {
                    SavePiaDeveloperSettings(
                        message.Value<bool?>("developerModeEnabled"),
                        message.Value<string>("modelAccessMode"));
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "saveSpeechSettings", StringComparison.OrdinalIgnoreCase))
                {
                    SaveSpeechEnabledSetting(message.Value<bool?>("speechEnabled"));
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "openPiaSettingsDialog", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "openSettingsDialog", StringComparison.OrdinalIgnoreCase))
                {
                    OpenSettingsDialog();
                }
                else if (string.Equals(type, "openModelStreamDiagnostics", StringComparison.OrdinalIgnoreCase))
                {
                    OpenPiaStreamDiagnosticsDialogFromUi();
                }
                else if (string.Equals(type, "setAutoRunEnabled", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing flag defaults to enabled.
                    SetPiaAutoRunEnabled(message.Value<bool?>("autoRunEnabled") ?? true, true, true);
                    SyncStateToWebView();
                }
                else if (string.Equals(type, "execute", StringComparison.OrdinalIgnoreCase))
                {
                    if (RequirePiaGatewayLogin())
                    {
                        CompileAndExecutePiaClassSourceAsync(message.Value<string>("source"));
                    }
                }
                else if (string.Equals(type, "checkCode", StringComparison.OrdinalIgnoreCase))
                {
                    if (RequirePiaGatewayLogin())
                    {
                        CheckPiaClassSourceAsync(message.Value<string>("source"));
                    }
                }
                else if (string.Equals(type, "repairGenerate", StringComparison.OrdinalIgnoreCase))
                {
                    if (RequirePiaGatewayLogin())
                    {
                        RepairPiaClassSourceAsync(message.Value<string>("source"));
                    }
                }
                else if (string.Equals(type, "openLatestAuditHtml", StringComparison.OrdinalIgnoreCase))
                {
                    OpenLatestPiaAuditHtml();
                }
                else if (string.Equals(type, "openPathInExplorer", StringComparison.OrdinalIgnoreCase))
                {
                    OpenPathInExplorer(message.Value<string>("path"));
                }
                else if (string.Equals(type, "submitResultFeedback", StringComparison.OrdinalIgnoreCase))
                {
                    SubmitPiaResultFeedbackAsync(
                        message.Value<string>("rating"),
                        message.Value<int?>("logIndex"),
                        message.Value<string>("logKey"),
                        message.Value<string>("message"),
                        message.Value<string>("detail"));
                }
                else if (string.Equals(type, "resetTemplate", StringComparison.OrdinalIgnoreCase))
                {
                    // Restores the default template and clears the last compile-success flag, so
                    // an earlier successful generation no longer counts for this source.
                    _generatedSource = DefaultPiaOperationTemplate;
                    _lastGenerateCompileSuccess = false;
                    AddLog("info", "源码已重置。", "已恢复默认 PIA 操作模板。");
                    SetStatus("已重置为默认模板。");
                }
                else if (string.Equals(type, "clearLogs", StringComparison.OrdinalIgnoreCase))
                {
                    // Empties the task log list in place.
                    _logs.Clear();
                    SetStatus("任务动态已清空。");
                    SyncStateToWebView();
                }
            }
            catch (Exception exception)
            {
                // The full exception text, including the stack trace, goes to the error log.
                AddLog("error", "处理 WebView2 消息失败。", exception.ToString());
            }
        }

        /// <summary>
        /// Turns an auth-related exception into a short message for the user. The lower-cased
        /// gateway error code is matched first, and codes that come in email and phone variants
        /// share one message. An unknown code falls back to the HTTP status, then to a text check
        /// on the exception message, then to a generic retry message. A null exception gets the
        /// generic message directly.
        /// </summary>
        private static string FormatGatewayAuthExceptionMessage(Exception exception)
        {
            if (exception == null)
            {
                return "操作未完成，请稍后再试。";
            }

            // Empty when no GatewayAuthException is in the chain or it has no code, and empty
            // matches no case below.
            string code = GetGatewayAuthErrorCode(exception);
            switch (code)
            {
                case "user_not_registered":
                    return "该账号尚未注册，请先注册。";
                case "user_missing":
                    return "账号不存在，请先注册。";
                case "invalid_credentials":
                    return "邮箱或密码不正确。";
                case "invalid_email":
                    return "请输入有效的邮箱地址。";
                case "invalid_phone":
                    return "请输入有效的手机号码。";
                case "invalid_email_code":
                    return "请输入邮箱和验证码。";
                case "invalid_phone_code":
                    return "请输入手机号和验证码。";
                case "invalid_registration":
                    return "注册信息不完整，请检查后重试。";
                case "verification_purpose_invalid":
                    return "当前验证操作无效，请返回后重试。";
                case "email_already_registered":
                    return "该邮箱已经注册，请直接登录。";
                case "phone_already_registered":
                    return "该手机号已经注册，请直接登录。";
                case "identifier_in_use":
                    return "该联系方式已属于另一个账号，请登录原账号或在官网提交账号合并工单。";
                case "identifier_already_bound":
                    return "该联系方式已经绑定到当前账号。";
                case "legal_acceptance_required":
                    return "请先阅读并同意服务条款和个人信息保护政策。";
                case "legal_version_outdated":
                    return "协议内容已更新，请重新阅读并确认后继续。";
                case "user_disabled":
                    return "该账号当前不可用，请联系支持人员。";
                case "email_code_invalid":
                case "phone_code_invalid":
                    return "验证码不正确。";
                case "email_code_expired":
                case "phone_code_expired":
                    return "验证码已过期，请重新获取。";
                case "email_code_locked":
                case "phone_code_locked":
                    return "验证码尝试次数过多，请重新获取。";
                case "email_code_rate_limited":
                case "phone_code_rate_limited":
                    return "验证码请求过于频繁，请稍后再试。";
                case "email_delivery_failed":
                case "phone_delivery_failed":
                    return "验证码发送失败，请稍后再试。";
                case "auth_method_disabled":
                    return "该登录或注册方式暂未开放。";
                case "weak_password":
                    return "密码长度需要为 8 到 128 个字符。";
                case "user_token_required":
                case "user_token_invalid":
                case "refresh_token_required":
                case "refresh_token_invalid":
                case "session_invalid":
                    return "登录状态已失效，请重新登录。";
                case "anonymous_token_invalid":
                    return "试用状态已失效，请刷新后重试。";
                case "anonymous_trial_disabled":
                    return "未登录试用暂未开放，请先注册或登录。";
                case "gateway_unavailable":
                case "gateway_timeout":
                    return "账号服务暂时不可用，请稍后再试。";
            }

            // Example: an unmapped code with status 503 gives the service-unavailable message,
            // while status 400 gives the check-your-input message.
            ExcelAiAddin.Core.Configuration.GatewayAuthException gatewayException = FindGatewayAuthException(exception);
            if (gatewayException != null)
            {
                return gatewayException.StatusCode >= 500
                    ? "账号服务暂时不可用，请稍后再试。"
                    : "操作未完成，请检查输入后重试。";
            }

            string message = (exception.Message ?? string.Empty).Trim();
            // A message containing the request-timeout or gateway-request-failed phrase is treated
            // as the service being unavailable.
            if (message.IndexOf("请求超时", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("请求网关失败", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "账号服务暂时不可用，请稍后再试。";
            }

            return "操作未完成，请稍后再试。";
        }

        /// <summary>
        /// Walks the exception and its InnerException chain for at most six levels (depth 0 to 5).
        /// It returns the first GatewayAuthException found, or null. A GatewayAuthException wrapped
        /// seven levels deep is not found.
        /// </summary>
        private static ExcelAiAddin.Core.Configuration.GatewayAuthException FindGatewayAuthException(Exception exception)
        {
            Exception current = exception;
            for (int depth = 0; current != null && depth < 6; current = current.InnerException, depth++)
            {
                ExcelAiAddin.Core.Configuration.GatewayAuthException gatewayException = current as ExcelAiAddin.Core.Configuration.GatewayAuthException;
                if (gatewayException != null)
                {
                    return gatewayException;
                }
            }

            return null;
        }

        private static string GetGatewayAuthErrorCode(Exception exception)
        {
            // Trimming and lower-casing let the code match the lower-case case labels however the
            // gateway spells it.
            return (FindGatewayAuthException(exception)?.ErrorCode ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
        }

        /// <summary>
        /// True for either the email or the phone already-registered code.
        /// </summary>
        private static bool IsGatewayAlreadyRegisteredException(Exception exception)
        {
            string code = GetGatewayAuthErrorCode(exception);
            return code == "email_already_registered" || code == "phone_already_registered";
        }

        /// <summary>
        /// Also true for the phone code-invalid code.
        /// </summary>
        private static bool IsGatewayEmailCodeInvalidException(Exception exception)
        {
            string code = GetGatewayAuthErrorCode(exception);
            return code == "email_code_invalid" || code == "phone_code_invalid";
        }

        /// <summary>
        /// Builds the status line shown after a code is requested, in the current UI language via
        /// UiText.T. The opening depends on Accepted, and a validity suffix in minutes is added
        /// when that value is positive. A debug code is appended only when delivery is not
        /// configured and the result carries a non-blank debug code. A null result gives the
        /// submitted wording followed by a plain full stop.
        /// </summary>
        private string BuildPiaEmailCodeStartStatus(ExcelAiAddin.Core.Configuration.GatewayEmailCodeStartResult result)
        {
            string status = result != null && result.Accepted
                ? UiText.T(_uiLanguage, "验证码已发送", "Verification code sent")
                : UiText.T(_uiLanguage, "验证码请求已提交", "Verification code request submitted");
            // A null result maps to MinValue, so the validity suffix is skipped.
            int remainingMinutes = GetPiaEmailCodeRemainingMinutes(result == null ? DateTimeOffset.MinValue : result.ExpiresAt);
            if (remainingMinutes > 0)
            {
                status += UiText.T(
                    _uiLanguage,
                    "，有效期 " + remainingMinutes.ToString() + " 分钟。",
                    ". Valid for " + remainingMinutes.ToString() + " minutes.");
            }
            else
            {
                status += UiText.T(_uiLanguage, "。", ".");
            }

            if (result != null && !result.DeliveryConfigured && !string.IsNullOrWhiteSpace(result.DebugCode))
            {
                status += UiText.T(
                    _uiLanguage,
                    " 调试验证码：",
                    " Debug code: ") + result.DebugCode.Trim();
            }

            return status;
        }

        /// <summary>
        /// Rounds the time left up to whole minutes and caps it at 5. MinValue and an expiry at or
        /// before now give 0. Example: 2.1 minutes left gives 3, and 12 minutes left gives 5.
        /// </summary>
        private static int GetPiaEmailCodeRemainingMinutes(DateTimeOffset expiresAt)
        {
            if (expiresAt == DateTimeOffset.MinValue)
            {
                return 0;
            }

            // Subtracting DateTimeOffset values compares instants, so the offsets of the two
            // values do not change the result.
            int remainingMinutes = (int)Math.Ceiling((expiresAt - DateTimeOffset.Now).TotalMinutes);
            if (remainingMinutes <= 0)
            {
                return 0;
            }

            return Math.Min(remainingMinutes, 5);
        }
        /// <summary>
        /// Loads which login and registration methods the gateway offers. On failure the previous
        /// options are renormalized rather than cleared, so the page keeps usable defaults, and a
        /// warning is logged. The finally block resyncs the page in both cases.
        /// ConfigureAwait(true) resumes on the captured context, so the field write and the UI
        /// calls run where the call started.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshPiaGatewayAuthOptionsAsync()
        {
            try
            {
                ExcelAiAddin.Contracts.ProviderDefinition gatewayProvider = ResolveGatewayProviderForPiaAuth();
                ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult options = await _gatewayEmailAuthClient.GetAuthOptionsAsync(
                    gatewayProvider,
                    BuildGatewayClientContextForGateway(false),
                    CancellationToken.None).ConfigureAwait(true);
                _gatewayAuthOptions = NormalizeGatewayAuthOptions(options);
            }
            catch (Exception exception)
            {
                _gatewayAuthOptions = NormalizeGatewayAuthOptions(_gatewayAuthOptions);
                AddLog("warning", "读取登录/注册入口配置失败。", FormatGatewayAuthExceptionMessage(exception));
            }
            finally
            {
                SyncStateToWebView();
            }
        }

        /// <summary>
        /// Fills gaps in the auth options, creating an empty instance when given null. It changes
        /// and returns the same object it receives, so passing _gatewayAuthOptions updates that
        /// field's object in place. A blank or disabled default login becomes phone if phone login
        /// is on, else code if email login is on, else empty. Registration chooses email before
        /// phone. Example: default "password" with email login off and phone login on becomes
        /// "phone".
        /// </summary>
        private static ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult NormalizeGatewayAuthOptions(ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult options)
        {
            ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult normalized = options ?? new ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult();
            if (string.IsNullOrWhiteSpace(normalized.DefaultLoginMethod) ||
                !IsGatewayLoginMethodEnabled(normalized, normalized.DefaultLoginMethod))
            {
                normalized.DefaultLoginMethod = normalized.PhoneLoginEnabled
                    ? "phone"
                    : (normalized.EmailLoginEnabled ? "code" : string.Empty);
            }

            if (string.IsNullOrWhiteSpace(normalized.DefaultRegisterMethod) ||
                !IsGatewayRegisterMethodEnabled(normalized, normalized.DefaultRegisterMethod))
            {
                normalized.DefaultRegisterMethod = normalized.EmailRegisterEnabled
                    ? "email"
                    : (normalized.PhoneRegisterEnabled ? "phone" : string.Empty);
            }

            if (string.IsNullOrWhiteSpace(normalized.TermsVersion))
            {
                normalized.TermsVersion = "cn-account-2026-07-18";
            }

            if (string.IsNullOrWhiteSpace(normalized.PrivacyPolicyVersion))
            {
                normalized.PrivacyPolicyVersion = "cn-privacy-2026-07-18";
            }

            // A URL that IsAllowedPiaLegalUrl rejects is replaced with the built-in default.
            if (!IsAllowedPiaLegalUrl(normalized.TermsUrl))
            {
                normalized.TermsUrl = "https://www.legal-docs.example/terms.html";
            }

            if (!IsAllowedPiaLegalUrl(normalized.PrivacyPolicyUrl))
            {
                normalized.PrivacyPolicyUrl = "https://www.legal-docs.example/privacy.html";
            }

            return normalized;
        }

        /// <summary>
        /// Method names are trimmed and lower-cased. "phone" maps to phone login, "code" and
        /// "password" both map to email login, and anything else counts as disabled.
        /// </summary>
        private static bool IsGatewayLoginMethodEnabled(ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult options, string method)
        {
            string normalizedMethod = (method ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedMethod == "phone")
            {
                return options.PhoneLoginEnabled;
            }

            return (normalizedMethod == "code" || normalizedMethod == "password")
                ? options.EmailLoginEnabled
                : false;
        }

        /// <summary>
        /// Only "phone" and "email" are known registration methods; anything else counts as
        /// disabled.
        /// </summary>
        private static bool IsGatewayRegisterMethodEnabled(ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult options, string method)
        {
            string normalizedMethod = (method ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedMethod == "phone")
            {
                return options.PhoneRegisterEnabled;
            }

            return normalizedMethod == "email" ? options.EmailRegisterEnabled : false;
        }

        /// <summary>
        /// Requests an email verification code for login or registration. It returns at once if an
        /// auth operation is already running and rejects an invalid address with a status message.
        /// For registration it also requires legal acceptance before sending. The in-flight flag is
        /// set before the first await and cleared in finally, so a repeat click while waiting is
        /// ignored and the flag is released even after a failure.
        /// </summary>
        private async System.Threading.Tasks.Task StartPiaEmailLoginAsync(string email, string purpose, bool legalAccepted)
        {
            if (_gatewayAuthOperationInFlight)
            {
                return;
            }

            string normalizedEmail = NormalizePiaGatewayEmail(email);
            // Any purpose other than "register", including null, is treated as login.
            string normalizedPurpose = string.Equals(purpose, "register", StringComparison.OrdinalIgnoreCase)
                ? "register"
                : "login";
            if (!IsPiaGatewayEmailValid(normalizedEmail))
            {
                _gatewayAuthStatus = "请输入有效邮箱。";
                SetStatus(_gatewayAuthStatus);
                SyncStateToWebView();
                return;
            }

            // Returns without touching the in-flight flag or the status; any message shown is left
            // to ValidatePiaRegistrationLegalAcceptance.
            if (normalizedPurpose == "register" && !ValidatePiaRegistrationLegalAcceptance(legalAccepted))
            {
                return;
            }

            _gatewayAuthOperationInFlight = true;
            _gatewayAuthStatus = "正在发送验证码...";
            SetStatus(_gatewayAuthStatus);
            SyncStateToWebView();
            try
            {
                ExcelAiAddin.Contracts.ProviderDefinition gatewayProvider = ResolveGatewayProviderForPiaAuth();
                // Renormalizing ensures the policy versions sent with the request are never blank.
                ExcelAiAddin.Core.Configuration.GatewayAuthOptionsResult options = NormalizeGatewayAuthOptions(_gatewayAuthOptions);
                ExcelAiAddin.Core.Configuration.GatewayEmailCodeStartResult result = await _gatewayEmailAuthClient.StartEmailCodeAsync(
                    gatewayProvider,
                    normalizedEmail,
                    BuildGatewayClientContextForGateway(false),
                    CancellationToken.None,
                    normalizedPurpose,
                    legalAccepted,
                    options.TermsVersion,
                    options.PrivacyPolicyVersion).ConfigureAwait(true);
                string status = BuildPiaEmailCodeStartStatus(result);
                _gatewayAuthStatus = status;
                SetStatus(status);
            }
            catch (Exception exception)
            {
                // An already-registered error is shown on its own; any other error is prefixed
                // with the send-failed wording.
                _gatewayAuthStatus = IsGatewayAlreadyRegisteredException(exception)
                    ? FormatGatewayAuthExceptionMessage(exception)
                    : "发送验证码失败: " + FormatGatewayAuthExceptionMessage(exception);
                SetStatus(_gatewayAuthStatus);
            }
            finally
            {
                _gatewayAuthOperationInFlight = false;
                SyncStateToWebView();
            }
        }
    }
}
