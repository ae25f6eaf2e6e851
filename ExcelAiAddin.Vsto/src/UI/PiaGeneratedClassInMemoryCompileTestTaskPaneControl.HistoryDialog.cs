/*
 * Runs a separate WebView2 window that lists recent prompts and an archive tree of folders and
 * saved prompts, and turns the page's messages into archive changes or pane actions.
 * ShowPiaPromptHistoryDialog opens the window with HandlePiaPromptHistoryDialogMessage as its
 * message handler. The page then sends pageReady, and SendPiaPromptHistoryDialogState pushes the
 * full state as one JSON call. Archive commands go through HandlePiaPromptArchiveCommand to the
 * archive service; afterwards the state is resent with a toast and the main pane is synced. The
 * window reference, its ready flag, the history limit and the selected tree path are shared across
 * these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Vsto.UI;

public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
{
    /// <summary>
    /// Serves as both the path of the tree's root node and the default selection.
    /// ParsePiaArchiveFolderId maps it to null, which the archive service calls receive as the root
    /// folder id.
    /// </summary>
    private const string PiaPromptArchiveRootPath = "root";
    /// <summary>
    /// Set while a history window exists and cleared by its close callback, so only one such window
    /// is opened at a time.
    /// </summary>
    private WebView2? _piaPromptHistoryDialogWebView;
    /// <summary>
    /// Set only by the page's pageReady message; until then, state pushes are skipped.
    /// </summary>
    private bool _piaPromptHistoryDialogPageReady;
    /// <summary>
    /// Number of history records read per state push; it is kept between pushes so refreshes and
    /// commands reuse it.
    /// </summary>
    private int _piaPromptHistoryDialogLimit = 300;
    /// <summary>
    /// Survives across state pushes; commands set it to the node they touched so the page can
    /// select that node again.
    /// </summary>
    private string _piaPromptArchiveSelectedPath = PiaPromptArchiveRootPath;

    /// <summary>
    /// Opens the history and archive window, or brings the open one to the front and refreshes it.
    /// A request made before the pane's own page is ready is kept and served by
    /// TryOpenPendingWebDialogs.
    /// </summary>
    private void ShowPiaPromptHistoryDialog(int limit)
    {
        // A zero or negative limit, such as -5, falls back to 300. It is stored before the
        // readiness check so a deferred open keeps it.
        _piaPromptHistoryDialogLimit = limit > 0 ? limit : 300;
        // While the pane's own page isn't ready, only the pending flag is set and no window is
        // created.
        if (!_webViewPageReady)
        {
            _pendingPiaPromptHistoryDialog = true;
            return;
        }

        // A second open request reuses the existing window and resends state with the current
        // limit.
        if (_piaPromptHistoryDialogWebView is not null)
        {
            _piaPromptHistoryDialogWebView.FindForm()?.Activate();
            SendPiaPromptHistoryDialogState(null);
            return;
        }

        // A new page has not reported ready yet, so pushes stay blocked until its pageReady
        // message arrives.
        _piaPromptHistoryDialogPageReady = false;
        _piaPromptHistoryDialogWebView = OpenPiaWebDialog(
            UiText.T(_uiLanguage, "对话记录", "Conversation History"),
            BuildPiaPromptHistoryDialogHtml(_uiLanguage),
            HandlePiaPromptHistoryDialogMessage,
            () =>
            {
                // Clearing the reference lets the next open request create a new window instead of
                // activating a closed one.
                _piaPromptHistoryDialogWebView = null;
                _piaPromptHistoryDialogPageReady = false;
            });
    }

    private void SendPiaPromptHistoryDialogState(string? toastMessage)
    {
        // Before the dialog's page reports ready there is no receiver; its pageReady sends the state.
        if (_piaPromptHistoryDialogWebView?.CoreWebView2 is null || !_piaPromptHistoryDialogPageReady)
        {
            return;
        }

        // Newest first: the page lists the items in the order given and selects the first.
        var historyItems = ReadPiaPromptHistory(_piaPromptHistoryDialogLimit).Reverse().Select(item => new
        {
            historyKey = BuildPiaPromptHistoryKey(item),
            timestamp = item.Timestamp,
            flowId = item.FlowId,
            taskId = item.TaskId,
            modelDisplayName = item.ModelDisplayName,
            prompt = item.Prompt,
            backupPath = item.BackupPath,
            backupStatus = item.BackupStatus
        }).ToList();
        // The property names become the JSON keys the page reads. The archive tree is rebuilt from
        // the service on every push, so it reflects the last command.
        var state = new
        {
            historyItems,
            archiveTree = BuildPiaPromptArchiveTree(),
            archiveRoot = PiaPromptArchiveRootPath,
            selectedArchivePath = _piaPromptArchiveSelectedPath,
            toastMessage = toastMessage ?? string.Empty,
            uiLanguage = UiLanguage.Normalize(_uiLanguage)
        };
        // A JSON object is also a valid script expression, so it is placed straight into the call
        // below as the argument.
        string json = JsonConvert.SerializeObject(state, Formatting.None);
        // The call is guarded so a page without the receiver function ignores the script instead
        // of raising a script error.
        _piaPromptHistoryDialogWebView.ExecuteScriptAsync("window.receivePiaPromptHistoryDialogState && window.receivePiaPromptHistoryDialogState(" + json + ");");
    }

    private void HandlePiaPromptHistoryDialogMessage(JObject message)
    {
        // A message without a type becomes empty, matches no branch below, and is ignored.
        string type = message.Value<string>("type") ?? string.Empty;
        if (string.Equals(type, "pageReady", StringComparison.OrdinalIgnoreCase))
        {
            // The flag is set before sending, because SendPiaPromptHistoryDialogState returns
            // early while it is false.
            _piaPromptHistoryDialogPageReady = true;
            SendPiaPromptHistoryDialogState(null);
        }
        else if (string.Equals(type, "applyPromptFromHistoryDialog", StringComparison.OrdinalIgnoreCase))
        {
            // Only a mode equal to "send" (any case) submits the text; a missing or other mode
            // only fills the prompt box.
            ApplyPiaHistoryPromptToPane(message.Value<string>("prompt"), string.Equals(message.Value<string>("mode"), "send", StringComparison.OrdinalIgnoreCase));
        }
        else if (IsPiaPromptArchiveCommand(type))
        {
            // The command runs first, so the state pushed next already contains its result.
            // SyncStateToWebView then updates the main pane from the same data.
            HandlePiaPromptArchiveCommand(message, out string toastMessage);
            SendPiaPromptHistoryDialogState(toastMessage);
            SyncStateToWebView();
        }
        else if (string.Equals(type, "refreshHistoryDialog", StringComparison.OrdinalIgnoreCase))
        {
            // Refreshing reads the history and the archive tree again and shows a fixed toast.
            SendPiaPromptHistoryDialogState("历史记录已刷新。");
        }
        else if (string.Equals(type, "closeHistoryDialog", StringComparison.OrdinalIgnoreCase))
        {
            _piaPromptHistoryDialogWebView?.FindForm()?.Close();
        }
        else if (string.Equals(type, "openPathInExplorer", StringComparison.OrdinalIgnoreCase))
        {
            // The page supplies the path; it is passed on unchanged.
            OpenPathInExplorer(message.Value<string>("path"));
        }
    }

    /// <summary>
    /// Fill sets the pane's prompt box through the page's own replacePrompt. Send fills the box and
    /// then submits the text as the page's generate message would for a plain text request.
    /// </summary>
    private void ApplyPiaHistoryPromptToPane(string? prompt, bool send)
    {
        // The text is sanitized before the blank check, so a prompt that is empty after sanitizing
        // does nothing. Nothing happens either while the pane's WebView has no CoreWebView2.
        string text = SanitizePiaSubmittedUserPrompt(prompt);
        if (string.IsNullOrWhiteSpace(text) || _webView?.CoreWebView2 is null)
        {
            return;
        }

        // Serializing the string produces a quoted, escaped script literal, so quotes or line
        // breaks in the prompt cannot break the injected script.
        _webView.ExecuteScriptAsync("typeof replacePrompt === 'function' && replacePrompt(" + JsonConvert.SerializeObject(text) + ");");
        // Brings the pane's window forward so the filled prompt is visible.
        FindForm()?.Activate();
        if (!send)
        {
            return;
        }

        // History prompts are sent as plain text, so both attachment lists are empty.
        var noImages = Array.Empty<ChatImageAttachment>();
        var noFiles = Array.Empty<ChatFileAttachment>();
        // If the login check fails, the prompt stays filled in the box but nothing is logged or
        // routed.
        if (!RequirePiaGatewayLogin())
        {
            return;
        }

        // Logs the activity before routing, with the same text and empty attachments.
        AddSubmittedPromptTaskActivityLog(text, noImages, noFiles);
        RoutePiaSubmittedPromptAsync(text, null, noImages, noFiles);
    }

    private static bool IsPiaPromptArchiveCommand(string type)
    {
        // Uses the same trim and lower-case normalization as HandlePiaPromptArchiveCommand. Each
        // type listed here has a case there, so both lists must be changed together.
        switch ((type ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "archivehistoryprompt":
            case "deleteprompthistoryitem":
            case "createarchivedirectory":
            case "renamearchivedirectory":
            case "deletearchivenode":
            case "movearchivenode":
            case "movearchivenodewithinfolder":
            case "reorderarchivefiles":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs one history or archive command against the SQLite archive. toastMessage is the toast
    /// the page shows: the outcome, or the reason a folder name was refused (blank).
    /// </summary>
    private void HandlePiaPromptArchiveCommand(JObject message, out string toastMessage)
    {
        // Normalized as in IsPiaPromptArchiveCommand, so a type such as " MoveArchiveNode "
        // reaches the "movearchivenode" case.
        string type = (message.Value<string>("type") ?? string.Empty).Trim().ToLowerInvariant();
        try
        {
            switch (type)
            {
                case "archivehistoryprompt":
                {
                    string prompt = SanitizePiaSubmittedUserPrompt(message.Value<string>("prompt"));
                    if (string.IsNullOrWhiteSpace(prompt))
                    {
                        toastMessage = "操作失败：提示词为空。";
                        return;
                    }

                    DateTime? sourceCreatedAt = null;
                    // A timestamp that parses to DateTime.MinValue is treated as unknown and
                    // stored as a null source time.
                    DateTime parsed = ParsePiaPromptHistoryTimestamp(message.Value<string>("timestamp"));
                    if (parsed != DateTime.MinValue)
                    {
                        sourceCreatedAt = parsed;
                    }

                    // The title is the first line of the prompt, trimmed, which also removes a
                    // trailing carriage return. It is cut to 40 characters below, so "Sum column
                    // B\nthen chart it" becomes "Sum column B".
                    string title = prompt.Split('\n')[0].Trim();
                    PromptArchiveItemRecord item = _archiveLogService.CreatePromptArchiveItem(
                        ParsePiaArchiveFolderId(message.Value<string>("directoryPath")),
                        title.Length > 40 ? title.Substring(0, 40) : title,
                        prompt,
                        message.Value<string>("taskId") ?? string.Empty,
                        sourceCreatedAt,
                        "pia_prompt_history");
                    // The new item is selected so the page shows it after the push.
                    _piaPromptArchiveSelectedPath = "item:" + item.Id.ToString(CultureInfo.InvariantCulture);
                    toastMessage = "已存入存档目录。";
                    return;
                }
                case "deleteprompthistoryitem":
                    toastMessage = DeletePiaPromptHistoryItem(message.Value<string>("historyKey")) ? "对话记录已删除。" : "未找到要删除的对话记录。";
                    return;
                case "createarchivedirectory":
                {
                    // A parent path of "root", a blank path or an unparseable path gives null, so
                    // the folder is created at the root level.
                    long? parentId = ParsePiaArchiveFolderId(message.Value<string>("parentPath"));
                    string name = (message.Value<string>("name") ?? string.Empty).Trim();
                    // The name is checked before anything is created; a non-empty result means the
                    // name was refused and is the toast.
                    toastMessage = CheckPiaArchiveFolderName(name);
                    if (toastMessage.Length > 0)
                    {
                        return;
                    }

                    PromptArchiveFolderRecord folder = _archiveLogService.CreatePromptArchiveFolder(parentId, name);
                    _piaPromptArchiveSelectedPath = "folder:" + folder.Id.ToString(CultureInfo.InvariantCulture);
                    toastMessage = "目录已创建。";
                    return;
                }
                case "renamearchivedirectory":
                {
                    // A path without the "folder:" prefix, or with an unparseable id, gives 0,
                    // which is then looked up among all folders like any other id.
                    long folderId = ParsePiaArchiveNodeId(message.Value<string>("archivePath"), "folder:");
                    PromptArchiveFolderRecord? folder = _archiveLogService.GetPromptArchiveFolders().FirstOrDefault(x => x.Id == folderId);
                    if (folder is null)
                    {
                        toastMessage = "请选择要重命名的目录。";
                        return;
                    }

                    string name = (message.Value<string>("name") ?? string.Empty).Trim();
                    toastMessage = CheckPiaArchiveFolderName(name);
                    if (toastMessage.Length > 0)
                    {
                        return;
                    }

                    // The selection stays on the folder whether or not the rename succeeded.
                    toastMessage = _archiveLogService.RenamePromptArchiveFolder(folder.Id, name) ? "目录已重命名。" : "目录重命名失败。";
                    _piaPromptArchiveSelectedPath = "folder:" + folder.Id.ToString(CultureInfo.InvariantCulture);
                    return;
                }
                case "deletearchivenode":
                {
                    string path = message.Value<string>("archivePath") ?? string.Empty;
                    // Any path not starting with "folder:" is treated as an item. An item path
                    // that doesn't parse gives id 0 for the delete call.
                    bool deleted = path.StartsWith("folder:", StringComparison.Ordinal)
                        ? _archiveLogService.DeletePromptArchiveFolder(ParsePiaArchiveNodeId(path, "folder:"))
                        : _archiveLogService.DeletePromptArchiveItem(ParsePiaArchiveNodeId(path, "item:"));
                    // Selection moves to the parent path the page sent, or to the root when that
                    // path is blank, because the deleted node can no longer be selected.
                    _piaPromptArchiveSelectedPath = string.IsNullOrWhiteSpace(message.Value<string>("parentPath")) ? PiaPromptArchiveRootPath : message.Value<string>("parentPath")!;
                    toastMessage = deleted ? "存档已删除。" : "未找到要删除的存档。";
                    return;
                }
                case "movearchivenode":
                {
                    string path = message.Value<string>("archivePath") ?? string.Empty;
                    // A target path that is not a folder path, such as "root", gives null, so the
                    // node is moved to the root level.
                    long? targetId = ParsePiaArchiveFolderId(message.Value<string>("targetPath"));
                    bool moved = path.StartsWith("folder:", StringComparison.Ordinal)
                        ? _archiveLogService.MovePromptArchiveFolder(ParsePiaArchiveNodeId(path, "folder:"), targetId)
                        : _archiveLogService.MovePromptArchiveItem(ParsePiaArchiveNodeId(path, "item:"), targetId);
                    // The node's path is kept as the selection, because moving changes its parent
                    // but not its id.
                    _piaPromptArchiveSelectedPath = path;
                    toastMessage = moved ? "存档已移动。" : "存档移动失败。";
                    return;
                }
                case "movearchivenodewithinfolder":
                {
                    string path = message.Value<string>("archivePath") ?? string.Empty;
                    // Any direction other than "up", including a missing one, moves the node down.
                    bool up = string.Equals(message.Value<string>("direction"), "up", StringComparison.OrdinalIgnoreCase);
                    bool moved = path.StartsWith("folder:", StringComparison.Ordinal)
                        ? _archiveLogService.MovePromptArchiveFolderWithinParent(ParsePiaArchiveNodeId(path, "folder:"), up)
                        : _archiveLogService.MovePromptArchiveItemWithinFolder(ParsePiaArchiveNodeId(path, "item:"), up);
                    _piaPromptArchiveSelectedPath = path;
                    toastMessage = moved ? "存档顺序已更新。" : "当前项不能继续移动。";
                    return;
                }
                case "reorderarchivefiles":
                {
                    // A missing orderedPaths array gives an empty list. Entries without the
                    // "item:" prefix, or that don't parse, become 0.
                    var ids = (message["orderedPaths"] as JArray ?? new JArray())
                        .Select(x => ParsePiaArchiveNodeId((string?)x, "item:"))
                        .ToList();
                    bool reordered = _archiveLogService.ReorderPromptArchiveItems(ParsePiaArchiveFolderId(message.Value<string>("parentPath")), ids);
                    // The selection changes only if the page sent selectedPath.
                    _piaPromptArchiveSelectedPath = message.Value<string>("selectedPath") ?? _piaPromptArchiveSelectedPath;
                    toastMessage = reordered ? "存档顺序已更新。" : "当前项不能继续移动。";
                    return;
                }
                default:
                    // Types outside the handled list get an empty toast.
                    toastMessage = string.Empty;
                    return;
            }
        }
        catch (Exception exception)
        {
            // Any exception from the archive service is logged and its message shown as the toast.
            // The out value is assigned on this path as on every other.
            AddLog("error", "存档操作失败。", exception.Message);
            toastMessage = "操作失败：" + exception.Message;
        }
    }

    /// <summary>
    /// A blank name is refused with the text the page translates; the archive service would
    /// otherwise store a default name.
    /// </summary>
    private static string CheckPiaArchiveFolderName(string name)
    {
        return string.IsNullOrWhiteSpace(name) ? "目录名称不能为空。" : string.Empty;
    }

    /// <summary>
    /// Tree paths: "root" for the archive root, "folder:{id}" and "item:{id}" for the rows, so
    /// a path always names its table and row.
    /// </summary>
    private object BuildPiaPromptArchiveTree()
    {
        // Folders are read once and filtered in memory for each level, while items are fetched
        // from the service for each folder.
        IReadOnlyList<PromptArchiveFolderRecord> folders = _archiveLogService.GetPromptArchiveFolders();

        // Recursive local function that returns nested anonymous objects. Each node carries its
        // own path and its parent's path so the page can move or delete it without a second
        // lookup.
        object BuildFolder(long? folderId, string path, string name, string parentPath)
        {
            var children = new List<object>();
            // Folders whose ParentId equals the current folderId become child folders; at the root
            // both values are null. Ties in SortOrder are broken by Id so the order is stable.
            foreach (PromptArchiveFolderRecord folder in folders.Where(x => x.ParentId == folderId).OrderBy(x => x.SortOrder).ThenBy(x => x.Id))
            {
                children.Add(BuildFolder(folder.Id, "folder:" + folder.Id.ToString(CultureInfo.InvariantCulture), folder.Name, path));
            }

            // Items follow the subfolders and keep the order the service returns.
            foreach (PromptArchiveItemRecord item in _archiveLogService.GetPromptArchiveItems(folderId))
            {
                children.Add(new
                {
                    path = "item:" + item.Id.ToString(CultureInfo.InvariantCulture),
                    name = item.Title,
                    isDirectory = false,
                    parentPath = path,
                    prompt = item.Prompt,
                    modifiedText = item.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                });
            }

            return new { path, name, isDirectory = true, parentPath, children };
        }

        // The root node has an empty parent path.
        return BuildFolder(null, PiaPromptArchiveRootPath, "存档目录", string.Empty);
    }

    private static long? ParsePiaArchiveFolderId(string? path)
    {
        // Only positive ids count as folders. For example, "folder:7" gives 7, while "root",
        // "item:5", "folder:0" and a blank path all give null.
        long id = ParsePiaArchiveNodeId(path, "folder:");
        return id > 0 ? id : (long?)null;
    }

    private static long ParsePiaArchiveNodeId(string? path, string prefix)
    {
        // Surrounding whitespace is trimmed, but the prefix match is case-sensitive. With prefix
        // "folder:", "folder:12" gives 12, while "Folder:12" and "folder:abc" both give 0.
        string value = (path ?? string.Empty).Trim();
        return value.StartsWith(prefix, StringComparison.Ordinal)
            && long.TryParse(value.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
            ? id
            : 0;
    }
}
