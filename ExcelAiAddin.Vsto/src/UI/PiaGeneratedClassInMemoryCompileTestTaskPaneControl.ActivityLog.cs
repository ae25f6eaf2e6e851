/*
 * Turns AI-call diagnostics and UI activity into text for the task pane, and masks secrets, inline
 * images and non-loopback IPv4 addresses before anything is shown or written. Failed provider
 * calls become sectioned, truncated text blocks. Conversation entries are appended as one redacted
 * JSON line each to a shared file under a static lock. Prompt history is read from and deleted
 * through the archive service, with internal prompt sections and extracted attachment content
 * stripped out. Activity entries go into the shared `_logs` list, capped at 200, and each change
 * is pushed to the WebView as serialized state on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;

namespace ExcelAiAddin.Vsto.UI;

public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
{
    /// <summary>
    /// Every diagnostics read is null-conditional, so a null diagnostics gives empty endpoint and
    /// status, elapsed 0, fallback count 0, "false", and placeholder sections. The final Trim drops
    /// the blank line left after the last section.
    /// </summary>
    private static string BuildPiaInlineAiProviderErrorLog(ModelCallDiagnostics? diagnostics, string modelDisplayName, string stage, string flowId, int attemptInFlow, int callSerial)
    {
        var sb = new StringBuilder();
        AppendPiaInlineAiHeader(sb, modelDisplayName, stage, flowId, attemptInFlow, callSerial);
        sb.AppendLine("HTTP Endpoint: " + (diagnostics?.Endpoint ?? string.Empty));
        sb.AppendLine("HTTP Status: " + (diagnostics?.HttpStatusCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));
        sb.AppendLine("HTTP Elapsed: " + FormatElapsed(diagnostics?.ElapsedMilliseconds ?? 0));
        sb.AppendLine("FallbackCount: " + (diagnostics?.FallbackCount ?? 0).ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("ThinkingFallback: " + ((diagnostics?.ThinkingFallbackTriggered ?? false) ? "true" : "false"));
        sb.AppendLine();
        AppendPiaInlineAiSection(sb, "请求负载", BuildHiddenInlinePayloadDisplay(diagnostics?.RequestPayloadJson));
        // The final-payload section is added only when it differs ordinally from the first
        // payload; two nulls compare as equal empty strings. Both sections show a fixed notice
        // rather than the body, so this section only signals that a different final payload was
        // sent.
        if (!string.Equals(diagnostics?.RequestPayloadJson ?? string.Empty, diagnostics?.FinalRequestPayloadJson ?? string.Empty, StringComparison.Ordinal))
        {
            AppendPiaInlineAiSection(sb, "最终请求负载", BuildHiddenInlinePayloadDisplay(diagnostics?.FinalRequestPayloadJson));
        }

        AppendPiaInlineAiSection(sb, "错误返回 Body", diagnostics?.ErrorResponseBody ?? string.Empty);
        AppendPiaInlineAiSection(sb, "Usage", diagnostics?.UsageJson ?? string.Empty);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Never returns the payload itself: null or whitespace gives a fixed placeholder, and anything
    /// else gives a fixed hidden-body notice.
    /// </summary>
    private static string BuildHiddenInlinePayloadDisplay(string? payload)
    {
        return string.IsNullOrWhiteSpace(payload)
            ? "(无请求负载记录)"
            : "请求正文已隐藏，避免在界面暴露内部提示词、附件内容或模型协议细节。完整请求仍保留在本地审计日志中用于排查。";
    }

    private static void AppendPiaInlineAiHeader(StringBuilder sb, string modelDisplayName, string stage, string flowId, int attemptInFlow, int callSerial)
    {
        sb.AppendLine("阶段: " + (stage ?? string.Empty));
        sb.AppendLine("流程ID: " + (flowId ?? string.Empty));
        sb.AppendLine("流程内第 " + attemptInFlow + " 次 / 全局第 " + callSerial + " 次");
        sb.AppendLine("模型: " + (modelDisplayName ?? string.Empty));
    }

    /// <summary>
    /// Each section is a bracketed title line, a body line and a blank line. Redaction runs before
    /// truncation, so the length limit applies to the redacted text, and a secret near the cut
    /// point is already masked.
    /// </summary>
    private static void AppendPiaInlineAiSection(StringBuilder sb, string title, string content)
    {
        sb.AppendLine("[" + (title ?? string.Empty) + "]");
        string normalized = RedactSensitiveInlineAiLogText(content ?? string.Empty);
        // Content that is whitespace after redaction prints a placeholder instead of an empty
        // line.
        sb.AppendLine(string.IsNullOrWhiteSpace(normalized)
            ? "(空)"
            : TruncateForPiaInlineAiLog(normalized, PiaInlineAiLogSectionMaxLength));
        sb.AppendLine();
    }

    /// <summary>
    /// A maxLength of zero or less turns truncation off. Example: 5000 characters with a limit of
    /// 4000 gives the first 4000 characters, a newline, and a marker that reports the original
    /// length of 5000.
    /// </summary>
    private static string TruncateForPiaInlineAiLog(string text, int maxLength)
    {
        string normalized = text ?? string.Empty;
        if (maxLength <= 0 || normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized.Substring(0, maxLength) +
               Environment.NewLine +
               "...[页面日志已截断，原始长度 " + normalized.Length.ToString(CultureInfo.InvariantCulture) + " 字符；完整内容请打开本次审计 HTML 或 NDJSON]";
    }

    /// <summary>
    /// The passes run in a fixed order, and each one works on the output of the one before it.
    /// Empty input returns at once.
    /// </summary>
    private static string RedactSensitiveInlineAiLogText(string text)
    {
        string value = text ?? string.Empty;
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Inline base64 images of the listed types are replaced whole. The character class
        // includes CR and LF, so line-wrapped base64 is consumed too.
        value = Regex.Replace(
            value,
            "data:image/(?:png|jpeg|jpg|webp);base64,[A-Za-z0-9+/=\\r\\n]+",
            "data:image/[redacted];base64,[redacted-image]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Masks JSON string properties whose key matches a listed name, ignoring case, and keeps
        // the key and quotes. Example: "apiKey": "abc" becomes "apiKey": "***". Only quoted string
        // values are hit, and the value stops at its first quote character.
        foreach (string name in new[] { "api_key", "apiKey", "apikey", "authorization", "access_token", "accessToken", "refresh_token", "refreshToken", "token", "secret", "password" })
        {
            value = Regex.Replace(
                value,
                "(\"" + Regex.Escape(name) + "\"\\s*:\\s*\")([^\"]*)(\")",
                "$1***$3",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // Header form such as "Authorization: Bearer xyz" keeps the prefix and masks the token up
        // to whitespace or a quote.
        value = Regex.Replace(
            value,
            "(authorization\\s*[:=]\\s*bearer\\s+)[^\\s\\r\\n\"]+",
            "$1***",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Masks any remaining "bearer <token>" whatever comes before it. Only characters typical
        // of base64 or JWT tokens are consumed.
        value = Regex.Replace(
            value,
            "(bearer\\s+)[A-Za-z0-9._\\-+/=]+",
            "$1***",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Plain-text key: value or key=value pairs, with the value ending at whitespace, &, comma
        // or semicolon. The pattern has no word boundary, so a key that merely ends in one of
        // these words, such as csrf_token=abc, is masked as well.
        value = Regex.Replace(
            value,
            "((?:api[_-]?key|access[_-]?token|refresh[_-]?token|token|secret|password)\\s*[:=]\\s*)[^\\s\\r\\n&,;]+",
            "$1***",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Only & or whitespace ends the value here, which finishes what the previous pass cut
        // short. Example: "token=a,b" becomes "token=***,b" after that pass, and this pass then
        // matches "***,b" and yields "token=***".
        value = Regex.Replace(
            value,
            "((?:api[_-]?key|access[_-]?token|refresh[_-]?token|token|secret|password)=)[^&\\s\\r\\n]+",
            "$1***",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Endpoint masking runs last, so IPs are hidden in every text this method handles.
        return RedactNetworkEndpointsForInlineLog(value);
    }

    /// <summary>
    /// Matches dotted IPv4-shaped runs with an optional port of 2 to 5 digits. The lookarounds
    /// reject runs next to another digit or dot, so a five-part version string like 1.2.3.4.5 is
    /// left alone.
    /// </summary>
    private static string RedactNetworkEndpointsForInlineLog(string text)
    {
        string value = text ?? string.Empty;
        if (value.Length == 0)
        {
            return string.Empty;
        }

        return Regex.Replace(
            value,
            "(?<![\\d.])((?:\\d{1,3}\\.){3}\\d{1,3})(:\\d{2,5})?(?![\\d.])",
            match =>
            {
                string host = match.Groups[1].Value;
                if (!IPAddress.TryParse(host, out IPAddress? address) ||
                    IPAddress.IsLoopback(address) ||
                    string.Equals(host, "0.0.0.0", StringComparison.Ordinal))
                {
                    return match.Value;
                }

                return match.Groups[2].Success
                    ? "[redacted-endpoint]"
                    : "[redacted-ip]";
            },
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Null gives an empty string. If serialization with the shared JsonSettings throws, the
    /// value's ToString is used instead.
    /// </summary>
    private static string SafeJson(object? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        try
        {
            return JsonConvert.SerializeObject(value, Formatting.None, JsonSettings);
        }
        catch
        {
            return value.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Every failure is swallowed, so a logging problem never reaches the caller. LogPath is set on
    /// the caller's entry before serialization so the written line records its own file. The
    /// key-based JSON pass then masks secrets in the serialized properties. The static lock keeps
    /// concurrent appends in this process from interleaving.
    /// </summary>
    private static void AppendPiaAiConversationLog(PiaAiConversationLogEntry entry)
    {
        if (entry is null)
        {
            return;
        }

        try
        {
            string logPath = ResolvePiaAiConversationLogPath();
            string? directory = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            entry.LogPath = logPath;
            string redactedJson = RedactSensitiveInlineAiLogText(JsonConvert.SerializeObject(entry, Formatting.None, JsonSettings));
            lock (PiaAiConversationLogSync)
            {
                File.AppendAllText(logPath, redactedJson + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A limit of zero or less means 300. A null result from the service counts as empty, and
    /// records with no prompt are skipped. If reading throws, a warning is logged and the items
    /// gathered so far are returned.
    /// </summary>
    private IReadOnlyList<PiaPromptHistoryItem> ReadPiaPromptHistory(int limit)
    {
        int take = limit <= 0 ? 300 : limit;
        var items = new List<PiaPromptHistoryItem>();

        try
        {
            foreach (PiaPromptHistoryRecord record in _archiveLogService.GetPiaPromptHistoryItems(take) ?? Array.Empty<PiaPromptHistoryRecord>())
            {
                if (record is null || string.IsNullOrWhiteSpace(record.Prompt))
                {
                    continue;
                }

                items.Add(new PiaPromptHistoryItem
                {
                    Id = record.Id,
                    Timestamp = FormatPiaPromptHistoryTimestamp(record.Timestamp),
                    FlowId = record.FlowId ?? string.Empty,
                    TaskId = record.TaskId ?? string.Empty,
                    ModelDisplayName = record.ModelDisplayName ?? string.Empty,
                    Prompt = RemovePiaAttachmentExtractedContentForHistory(record.Prompt),
                    BackupId = record.BackupId ?? string.Empty,
                    BackupPath = record.BackupPath ?? string.Empty,
                    BackupStatus = record.BackupStatus ?? string.Empty
                });
            }
        }
        catch (Exception ex)
        {
            AddLog("warn", "对话历史读取失败。", ex.Message);
        }

        // Timestamps were formatted as "yyyy-MM-dd HH:mm:ss" above and are parsed back here for
        // ordering, oldest first with Id as tie-breaker. Unparseable or empty timestamps become
        // MinValue and sort first.
        items = items
            .OrderBy(x => ParsePiaPromptHistoryTimestamp(x.Timestamp))
            .ThenBy(x => x.Id)
            .ToList();

        // Keeps the newest items by dropping from the front. Example: 350 items with take 300
        // removes the first 50.
        if (items.Count > take)
        {
            items.RemoveRange(0, items.Count - take);
        }

        return items;
    }

    /// <summary>
    /// Stored items key as "sqlite:&lt;id&gt;". Other items hash their fields joined by the unit
    /// separator, which keeps ("ab","c") and ("a","bc") apart, and the hash is written as unpadded
    /// base64url. Only the sqlite form can later be deleted.
    /// </summary>
    private static string BuildPiaPromptHistoryKey(PiaPromptHistoryItem? item)
    {
        if (item is null)
        {
            return string.Empty;
        }

        if (item.Id > 0)
        {
            return "sqlite:" + item.Id.ToString(CultureInfo.InvariantCulture);
        }

        string raw = string.Join("\u001F",
            item.Timestamp ?? string.Empty,
            item.FlowId ?? string.Empty,
            item.TaskId ?? string.Empty,
            item.ModelDisplayName ?? string.Empty,
            item.Prompt ?? string.Empty,
            item.BackupId ?? string.Empty,
            item.BackupPath ?? string.Empty,
            item.BackupStatus ?? string.Empty);
        using SHA256 sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Tries an invariant DateTime parse first, then DateTimeOffset converted to local time, and
    /// otherwise MinValue.
    /// </summary>
    private static DateTime ParsePiaPromptHistoryTimestamp(string? timestamp)
    {
        if (DateTime.TryParse(timestamp ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
        {
            return result;
        }

        if (DateTimeOffset.TryParse(timestamp ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset offset))
        {
            return offset.LocalDateTime;
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// MinValue gives an empty string, which the parser above maps back to MinValue.
    /// </summary>
    private static string FormatPiaPromptHistoryTimestamp(DateTime timestamp)
    {
        if (timestamp == default || timestamp == DateTime.MinValue)
        {
            return string.Empty;
        }

        return timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only "sqlite:" keys, matched ignoring case and followed by a positive integer, reach the
    /// service. Hash keys, bad numbers, non-positive ids and service exceptions all return false.
    /// </summary>
    private bool DeletePiaPromptHistoryItem(string? historyKey)
    {
        string key = (historyKey ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (key.StartsWith("sqlite:", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(key.Substring("sqlite:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) &&
            id > 0)
        {
            try
            {
                return _archiveLogService.DeletePiaPromptHistoryItem(id);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Text before the first attachment-catalog marker is kept as the prefix. From the marker on,
    /// line endings are turned into LF and the text is processed line by line.
    /// </summary>
    private static string RemovePiaAttachmentExtractedContentForHistory(string? prompt)
    {
        string text = (prompt ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        int segmentIndex = text.IndexOf("附件文件（", StringComparison.Ordinal);
        if (segmentIndex < 0)
        {
            return text;
        }

        string prefix = text.Substring(0, segmentIndex).TrimEnd();
        string[] lines = text.Substring(segmentIndex)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        var sb = new StringBuilder();
        bool skippingExtractedContent = false;
        foreach (string rawLine in lines)
        {
            string line = rawLine ?? string.Empty;
            string trimmed = line.Trim();
            // An extracted-content line is replaced by a fixed hidden note, and the lines after it
            // are dropped until a line that starts with "<digits>. ", the next catalog item, which
            // is kept. A numbered line inside extracted content also ends the skipping.
            bool isExtractedContentStart = Regex.IsMatch(trimmed, "^提取内容[:：]", RegexOptions.CultureInvariant);
            bool isNextFileCatalogItem = Regex.IsMatch(trimmed, "^\\d+\\.\\s+", RegexOptions.CultureInvariant);

            if (isExtractedContentStart)
            {
                sb.AppendLine("提取内容：已隐藏。");
                skippingExtractedContent = true;
                continue;
            }

            if (skippingExtractedContent)
            {
                if (isNextFileCatalogItem)
                {
                    skippingExtractedContent = false;
                    sb.AppendLine(line);
                }

                continue;
            }

            sb.AppendLine(line);
        }

        string catalog = sb.ToString().Trim();
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return catalog;
        }

        if (string.IsNullOrWhiteSpace(catalog))
        {
            return prefix;
        }

        // Prefix and catalog are joined with a blank line. If either is empty, only the other is
        // returned.
        return prefix + Environment.NewLine + Environment.NewLine + catalog;
    }

    /// <summary>
    /// The steps run in order. It takes the text after the header marker, then the text after the
    /// last user-input marker, using whichever colon form appears later. It then cuts at the
    /// workbook summary and at the confirmed-calculation marker, strips internal sections, and
    /// hides attachment content.
    /// </summary>
    private static string ExtractUserPromptFromMergedPrompt(string? prompt)
    {
        string text = string.IsNullOrWhiteSpace(prompt) ? string.Empty : prompt!.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        const string headerMarker = "【用户提示词】";
        const string userInputMarker = "用户输入：";
        const string userInputMarkerAscii = "用户输入:";
        const string workbookSummaryMarker = "当前工作簿摘要";
        const string calcConfirmationMarker = "【用户已确认的计算口径】";

        int headerIndex = text.IndexOf(headerMarker, StringComparison.Ordinal);
        if (headerIndex >= 0)
        {
            text = text.Substring(headerIndex + headerMarker.Length).Trim();
        }

        // LastIndexOf picks the final occurrence, so an earlier marker quoted inside the prompt
        // does not start the user input too soon.
        int userInputIndex = text.LastIndexOf(userInputMarker, StringComparison.Ordinal);
        int userInputAsciiIndex = text.LastIndexOf(userInputMarkerAscii, StringComparison.Ordinal);
        if (userInputAsciiIndex > userInputIndex)
        {
            userInputIndex = userInputAsciiIndex;
        }

        if (userInputIndex >= 0)
        {
            string markerPart = text.Substring(userInputIndex);
            int markerLength = markerPart.StartsWith(userInputMarker, StringComparison.Ordinal)
                ? userInputMarker.Length
                : userInputMarkerAscii.Length;
            text = text.Substring(userInputIndex + markerLength).Trim();
        }

        int workbookSummaryIndex = text.IndexOf(workbookSummaryMarker, StringComparison.Ordinal);
        if (workbookSummaryIndex >= 0)
        {
            text = text.Substring(0, workbookSummaryIndex).Trim();
        }

        int calcConfirmationIndex = text.IndexOf(calcConfirmationMarker, StringComparison.Ordinal);
        if (calcConfirmationIndex >= 0)
        {
            text = text.Substring(0, calcConfirmationIndex).Trim();
        }

        text = StripPiaInternalPromptSections(text);
        return RemovePiaAttachmentExtractedContentForHistory(text);
    }

    private static string SanitizePiaSubmittedUserPrompt(string? prompt)
    {
        return StripPiaInternalPromptSections(prompt);
    }

    /// <summary>
    /// Cuts at whichever listed internal marker appears first. Example: "A【任务补充信息】B【前置意图判断】C"
    /// returns "A".
    /// </summary>
    private static string StripPiaInternalPromptSections(string? prompt)
    {
        string text = string.IsNullOrWhiteSpace(prompt) ? string.Empty : prompt!.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string[] markers =
        {
            "【前置意图判断】",
            "【图片表格还原任务专用约束】",
            "【图片内容识别任务专用约束】",
            "【任务补充信息】",
            "【内部任务补充信息】"
        };

        int cutoff = -1;
        foreach (string marker in markers)
        {
            int index = text.IndexOf(marker, StringComparison.Ordinal);
            if (index >= 0 && (cutoff < 0 || index < cutoff))
            {
                cutoff = index;
            }
        }

        return cutoff < 0
            ? text
            : text.Substring(0, cutoff).Trim();
    }

    /// <summary>
    /// The busy flag is set before the status update so that the state it pushes already carries
    /// the new flag.
    /// </summary>
    private void SetBusy(bool isBusy, string statusText)
    {
        _isBusy = isBusy;
        SetStatus(statusText);
        SyncStateToWebView();
    }

    /// <summary>
    /// Status text goes through endpoint masking before it reaches the host label and the WebView
    /// state.
    /// </summary>
    private void SetStatus(string? statusText)
    {
        _statusText = string.IsNullOrWhiteSpace(statusText) ? string.Empty : RedactNetworkEndpointsForInlineLog(statusText!);
        SetHostStatusLabelText(_statusText);
        SyncStateToWebView();
    }

    /// <summary>
    /// The prompt is stripped of internal sections, and nothing is logged if no text and no
    /// attachments remain.
    /// </summary>
    private void AddSubmittedPromptTaskActivityLog(
        string? prompt,
        IReadOnlyList<ChatImageAttachment>? imageAttachments = null,
        IReadOnlyList<ChatFileAttachment>? fileAttachments = null)
    {
        string sanitizedPrompt = SanitizePiaSubmittedUserPrompt(prompt);
        IReadOnlyList<ChatImageAttachment> normalizedImageAttachments = ClonePiaImageAttachments(imageAttachments);
        IReadOnlyList<ChatFileAttachment> normalizedFileAttachments = ClonePiaFileAttachments(fileAttachments);
        if (string.IsNullOrWhiteSpace(sanitizedPrompt) && normalizedImageAttachments.Count == 0 && normalizedFileAttachments.Count == 0)
        {
            return;
        }

        string level = "info";
        string message = NormalizeLogMessage("提交的提示词。");
        string normalizedDetail = NormalizeLogDetail(level, message, sanitizedPrompt);
        // Only the most recent entry is compared, including the formatted attachment summaries, so
        // an identical resubmission directly after is dropped but earlier repeats are not.
        if (_logs.Count > 0)
        {
            PiaGeneratedClassInMemoryCompileTestLogEntry last = _logs[_logs.Count - 1];
            if (string.Equals(last.Level, level, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(last.Message, message, StringComparison.Ordinal) &&
                string.Equals(last.Detail ?? string.Empty, normalizedDetail, StringComparison.Ordinal) &&
                string.Equals(FormatPiaImageAttachmentLog(last.ImageAttachments), FormatPiaImageAttachmentLog(normalizedImageAttachments), StringComparison.Ordinal) &&
                string.Equals(FormatPiaFileAttachmentLog(last.FileAttachments), FormatPiaFileAttachmentLog(normalizedFileAttachments), StringComparison.Ordinal))
            {
                return;
            }
        }

        _logs.Add(new PiaGeneratedClassInMemoryCompileTestLogEntry
        {
            Timestamp = DateTime.Now.ToString("HH:mm:ss"),
            Level = level,
            Message = message,
            Detail = normalizedDetail,
            ImageAttachments = ClonePiaImageAttachments(normalizedImageAttachments).ToList(),
            FileAttachments = ClonePiaFileAttachmentMetadata(normalizedFileAttachments).ToList()
        });
        // The list is capped at 200 entries by dropping the oldest.
        if (_logs.Count > 200)
        {
            _logs.RemoveRange(0, _logs.Count - 200);
        }

        SyncStateToWebView();
    }

    /// <summary>
    /// A message that is empty after trimming adds nothing. A consecutive duplicate is dropped,
    /// with level and action path compared ignoring case.
    /// </summary>
    private void AddLog(string level, string message, string? detail, string? actionPath = null)
    {
        string normalizedLevel = string.IsNullOrWhiteSpace(level) ? "info" : level;
        string normalizedMessage = NormalizeLogMessage(message);
        string normalizedDetail = NormalizeLogDetail(normalizedLevel, normalizedMessage, detail);
        string normalizedActionPath = (actionPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedMessage))
        {
            return;
        }

        if (_logs.Count > 0)
        {
            PiaGeneratedClassInMemoryCompileTestLogEntry last = _logs[_logs.Count - 1];
            if (string.Equals(last.Level, normalizedLevel, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(last.Message, normalizedMessage, StringComparison.Ordinal) &&
                string.Equals(last.Detail ?? string.Empty, normalizedDetail, StringComparison.Ordinal) &&
                string.Equals(last.ActionPath ?? string.Empty, normalizedActionPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        _logs.Add(new PiaGeneratedClassInMemoryCompileTestLogEntry
        {
            Timestamp = DateTime.Now.ToString("HH:mm:ss"),
            Level = normalizedLevel,
            Message = normalizedMessage,
            Detail = normalizedDetail,
            ActionPath = normalizedActionPath
        });
        if (_logs.Count > 200)
        {
            _logs.RemoveRange(0, _logs.Count - 200);
        }

        SyncStateToWebView();
    }

    /// <summary>
    /// Calls from other threads are posted to the UI thread. If posting throws
    /// InvalidOperationException, the update is silently lost.
    /// </summary>
    private void UpsertLog(string? logKey, string level, string message, string? detail)
    {
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string?, string, string, string?>(UpsertLog), logKey, level, message, detail);
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        string normalizedKey = (logKey ?? string.Empty).Trim();
        // With no key this behaves exactly like AddLog.
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            AddLog(level, message, detail);
            return;
        }

        string normalizedLevel = string.IsNullOrWhiteSpace(level) ? "info" : level;
        string normalizedMessage = NormalizeLogMessage(message);
        string normalizedDetail = NormalizeLogDetail(normalizedLevel, normalizedMessage, detail);
        if (string.IsNullOrWhiteSpace(normalizedMessage))
        {
            return;
        }

        // The latest entry with the same key is updated in place and keeps its original timestamp
        // and position. If the 200 cap has already trimmed it away, a new entry is appended.
        PiaGeneratedClassInMemoryCompileTestLogEntry? existing = _logs.LastOrDefault(x => string.Equals(x.LogKey, normalizedKey, StringComparison.Ordinal));
        if (existing is null)
        {
            _logs.Add(new PiaGeneratedClassInMemoryCompileTestLogEntry
            {
                LogKey = normalizedKey,
                Timestamp = DateTime.Now.ToString("HH:mm:ss"),
                Level = normalizedLevel,
                Message = normalizedMessage,
                Detail = normalizedDetail
            });

            if (_logs.Count > 200)
            {
                _logs.RemoveRange(0, _logs.Count - 200);
            }
        }
        else
        {
            existing.Level = normalizedLevel;
            existing.Message = normalizedMessage;
            existing.Detail = normalizedDetail;
        }

        SyncStateToWebView();
    }

    /// <summary>
    /// The detail is trimmed and gets endpoint masking only, not secret masking; whitespace becomes
    /// empty.
    /// </summary>
    private static string NormalizeLogDetail(string level, string message, string? detail)
    {
        string normalizedDetail = (detail ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(normalizedDetail))
        {
            return RedactNetworkEndpointsForInlineLog(normalizedDetail);
        }

        return string.Empty;
    }

    private static string NormalizeLogMessage(string? message)
    {
        string normalized = (message ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : RedactNetworkEndpointsForInlineLog(normalized);
    }

    /// <summary>
    /// Does nothing if the label is missing or disposed, and otherwise posts to the UI thread when
    /// needed.
    /// </summary>
    private void SetHostStatusLabelText(string? text)
    {
        if (_webHostStatusLabel is null || _webHostStatusLabel.IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string?>(SetHostStatusLabelText), text);
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        _webHostStatusLabel.Text = text ?? string.Empty;
    }

    /// <summary>
    /// Clearing both ready flags makes SyncStateToWebView return early, so the later status and log
    /// updates reach only the host label and `_logs`. The label is shown and the WebView hidden.
    /// </summary>
    private void ShowInitializationFailure(string message)
    {
        _webViewReady = false;
        _webViewPageReady = false;
        SetStatus(message + Environment.NewLine + "请检查 WebView2 Runtime 和 WebView2Loader.dll。");
        if (_webHostStatusLabel is not null)
        {
            _webHostStatusLabel.Visible = true;
        }

        if (_webView is not null)
        {
            _webView.Visible = false;
        }

        AddLog("error", "编译界面 WebView2 初始化失败。", message);
    }

    /// <summary>
    /// Pushes only when the control is alive, both ready flags are set and CoreWebView2 exists.
    /// </summary>
    private void SyncStateToWebView()
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(SyncStateToWebView));
            }
            catch (InvalidOperationException)
            {
            }

            return;
        }

        if (!_webViewReady || !_webViewPageReady || _webView is null || _webView.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            string json = JsonConvert.SerializeObject(BuildState(), Formatting.None, JsonSettings);
            // The JSON is embedded directly as a JavaScript object literal, and the existence
            // check makes the call a no-op until the page defines the receiver. The script task is
            // not awaited, so only exceptions thrown synchronously land in the catch.
            _webView.ExecuteScriptAsync("window.receivePiaGeneratedClassInMemoryCompileTestState && window.receivePiaGeneratedClassInMemoryCompileTestState(" + json + ");");
            // Pending dialogs are retried after every successful push.
            TryOpenPendingWebDialogs();
        }
        catch
        {
        }
    }
}
