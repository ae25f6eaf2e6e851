/*
 * Supplies the CSS and JavaScript for a movable prompt-history overlay in the task pane's web page
 * as C# verbatim strings, plus a text pass that renames the page's log region. The scripts call
 * each other and shared page globals by name, such as promptHistory, selectedHistoryIndex,
 * historyPanel, busy, escapeHtml and post, so they only work once joined into one page scope with
 * those names defined. Data flows from promptHistory through cleaning, filtering, date sorting and
 * grouping into historyList. The selected entry is then either reused or sent to the host for
 * archiving, while the drag functions keep the panel's position in inline styles.
 */
using System;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ExcelAiAddin.Vsto.UI {
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl {
		    /// <summary>
		    /// Builds the overlay stylesheet. The hidden panel keeps its box but uses zero opacity
		    /// and no pointer events, and the visible class switches it to a three-row grid whose
		    /// middle list row may shrink to zero and scroll. The panel is centred with left 50%
		    /// plus a translate. The dragged and dragging classes remove that transform so the drag
		    /// script's inline left and top act as plain viewport coordinates.
		    /// </summary>
		    private static string BuildPiaHistoryOverlayCss() {
		      // Below 420px of viewport width the panel is pinned 10px from the left with a
		      // full-width box, and only the vertical slide remains, because centring a narrow
		      // panel would add nothing.
		      return @"
    .historyPanel {
      position: fixed !important;
      left: 50%;
      top: 64px;
      right: auto;
      bottom: auto;
      width: min(420px, calc(100vw - 28px));
      height: min(520px, calc(100vh - 108px));
      max-height: min(520px, calc(100vh - 108px));
      z-index: 1000 !important;
      box-shadow: 0 18px 46px rgba(5, 12, 22, 0.38);
      transform: translate(-50%, -8px);
      opacity: 0;
      pointer-events: none;
      overflow: hidden;
    }
    .historyPanel.visible {
      display: grid !important;
      grid-template-rows: auto minmax(0, 1fr) auto;
      transform: translate(-50%, 0);
      opacity: 1;
      pointer-events: auto;
    }
    .historyPanel.dragged,
    .historyPanel.dragging {
      transform: none;
    }
    .historyPanel.dragging {
      transition: none !important;
      user-select: none;
    }
    .historyHead {
      cursor: move;
      user-select: none;
    }
    .historyHead input,
    .historyHead button {
      cursor: auto;
      user-select: auto;
    }
    .historyList {
      display: block;
      min-height: 0;
      overflow: auto;
      padding: 8px;
    }
    .historyDateGroup {
      display: grid;
      gap: 6px;
      min-width: 0;
      padding: 7px;
      margin: 0 0 8px;
      border: 1px solid rgba(119, 142, 166, 0.22);
      border-radius: 8px;
      background: rgba(255, 255, 255, 0.06);
    }
    .historyDateHeading {
      padding: 1px 2px 3px;
      color: var(--muted-strong, #c7d2e2);
      font-size: 12px;
      font-weight: 700;
      line-height: 1.25;
    }
    .historyItem {
      margin: 0;
      max-width: 100%;
      overflow: hidden;
    }
    .historyItem + .historyItem {
      margin-top: 0;
    }
    .historyPrompt {
      margin-top: 2px;
      max-width: 100%;
      overflow-wrap: anywhere;
      word-break: break-word;
    }
    .historyTime,
    .historyBackupName {
      max-width: 100%;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    @media (max-width: 420px) {
      .historyPanel {
        left: 10px;
        top: 54px;
        width: calc(100vw - 20px);
        transform: translateY(-8px);
      }
      .historyPanel.visible {
        transform: translateY(0);
      }
    }";
    }

		    /// <summary>
		    /// Builds two pure text helpers that turn stored history values into what the list
		    /// shows and searches; both return an empty string for null, undefined or blank input.
		    /// </summary>
		    private static string BuildPiaHistoryPromptCleanScript() {
		      // From the attachment marker on, the text is processed line by line: an
		      // extracted-content line becomes a fixed placeholder, and all following lines are
		      // dropped until one starts with digits, a dot and whitespace, such as "2. ", which
		      // resumes copying. Afterwards the text is cut at the first of two confirmation
		      // markers; the unbracketed marker also occurs inside the bracketed one, so both cuts
		      // remove it. For the file name, "C:\bk\pia_Book1.xlsx" splits on slashes and
		      // backslashes to "Book1.xlsx", while a value made only of separators is returned
		      // unchanged.
		      return @"
    function cleanHistoryPromptText(value) {
      let text = String(value || '').trim();
      if (!text) {
        return '';
      }

      const attachmentMarkerIndex = text.indexOf('附件文件（');
      if (attachmentMarkerIndex >= 0) {
        const before = text.substring(0, attachmentMarkerIndex).trimEnd();
        const blockLines = text.substring(attachmentMarkerIndex).split(/\r?\n/);
        const output = [];
        let skippingExtractedContent = false;
        blockLines.forEach(line => {
          const trimmed = String(line || '').trim();
          if (/^提取内容[:：]/.test(trimmed)) {
            output.push('提取内容：已隐藏。');
            skippingExtractedContent = true;
            return;
          }

          if (skippingExtractedContent) {
            if (/^\d+\.\s+/.test(trimmed)) {
              skippingExtractedContent = false;
              output.push(line);
            }
            return;
          }

          output.push(line);
        });
        text = [before, output.join('\n').trim()].filter(Boolean).join('\n\n').trim();
      }

      const markers = ['【用户已确认的计算口径】', '用户已确认的计算口径'];
      markers.forEach(marker => {
        const index = text.indexOf(marker);
        if (index >= 0) {
          text = text.substring(0, index).trim();
        }
      });
      return text;
    }

    function getHistoryBackupFileName(path) {
      const text = String(path || '').trim();
      if (!text) {
        return '';
      }

      const parts = text.split(/[\\\/]+/).filter(Boolean);
      const fileName = parts.length > 0 ? parts[parts.length - 1] : text;
      return fileName.replace(/^pia_/i, '');
    }
";
    }

	    /// <summary>
	    /// Builds the script that filters, sorts, date-groups and renders the history list, and
	    /// then sets the enabled state of the use and archive buttons from the selection and the
	    /// busy flag.
	    /// </summary>
	    private static string BuildPiaHistoryGroupedScript() {
	      // The filter keeps each item's position in promptHistory as index, because selection,
	      // data-history-index and archiving all address the unfiltered array. Date parts accept
	      // hyphen, slash, dot or the CJK year and month characters as separators and zero-pad
	      // month and day, so month 3 becomes 03. Otherwise the timestamp is parsed with its first
	      // space turned into T, and an unparsable timestamp falls into an "unknown" group.
	      // Sorting is newest first by parsed milliseconds; an unparsable timestamp sorts by its
	      // small array index, placing it after dated items, and ties go to the higher index. A
	      // new section opens only when the date key differs from the previous entry's, so
	      // grouping relies on that order. When the selection is not among the filtered entries,
	      // the first entry is selected instead.
	      return @"
    function getFilteredPromptHistory() {
      const keyword = String(historyFilter || '').trim().toLowerCase();
      const source = Array.isArray(promptHistory) ? promptHistory : [];
      return source
        .map((item, index) => ({ item, index }))
        .filter(entry => {
          if (!keyword) {
            return true;
          }

          const prompt = cleanHistoryPromptText(entry.item.prompt || '').toLowerCase();
          const model = String(entry.item.modelDisplayName || '').toLowerCase();
          const dateText = formatHistoryDateOnly(entry.item.timestamp).toLowerCase();
          const rawTime = String(entry.item.timestamp || '').toLowerCase();
          return prompt.indexOf(keyword) >= 0 ||
            model.indexOf(keyword) >= 0 ||
            dateText.indexOf(keyword) >= 0 ||
            rawTime.indexOf(keyword) >= 0;
        });
    }

    function padHistoryDatePart(value) {
      const number = parseInt(value, 10);
      if (Number.isNaN(number)) {
        return '00';
      }

      return number < 10 ? '0' + number : String(number);
    }

    function getHistoryDateParts(timestamp) {
      const text = String(timestamp || '').trim();
      const match = text.match(/(\d{4})[-\/.年](\d{1,2})[-\/.月](\d{1,2})/);
      if (match) {
        const year = match[1];
        const month = padHistoryDatePart(match[2]);
        const day = padHistoryDatePart(match[3]);
        return {
          key: `${year}-${month}-${day}`,
          text: `${year}年${month}月${day}日`
        };
      }

      const parsed = Date.parse(text.indexOf('T') >= 0 ? text : text.replace(' ', 'T'));
      if (!Number.isNaN(parsed)) {
        const date = new Date(parsed);
        const year = String(date.getFullYear());
        const month = padHistoryDatePart(date.getMonth() + 1);
        const day = padHistoryDatePart(date.getDate());
        return {
          key: `${year}-${month}-${day}`,
          text: `${year}年${month}月${day}日`
        };
      }

      return {
        key: 'unknown',
        text: '未标日期'
      };
    }

    function formatHistoryDateOnly(timestamp) {
      return getHistoryDateParts(timestamp).text;
    }

    function getHistorySortValue(entry) {
      const item = entry && entry.item ? entry.item : {};
      const text = String(item.timestamp || '').trim();
      const parsed = Date.parse(text.indexOf('T') >= 0 ? text : text.replace(' ', 'T'));
      if (!Number.isNaN(parsed)) {
        return parsed;
      }

      return Number(entry && entry.index ? entry.index : 0);
    }

    function renderHistoryItem(entry) {
      const item = entry.item || {};
      const prompt = cleanHistoryPromptText(item.prompt || '');
      const model = String(item.modelDisplayName || '').trim();
      const subParts = [
        model
      ].filter(Boolean);
      const sub = subParts.join(' · ');
      const selected = entry.index === selectedHistoryIndex ? ' selected' : '';
      return `<button class='historyItem${selected}' type='button' data-history-index='${entry.index}' title='${escapeHtml(prompt)}'>
        <div class='historyTime'>${escapeHtml(sub || '对话记录')}</div>
        <div class='historyPrompt'>${escapeHtml(prompt)}</div>
      </button>`;
    }

    function renderHistoryPanel() {
      const entries = getFilteredPromptHistory()
        .slice()
        .sort((left, right) => {
          const diff = getHistorySortValue(right) - getHistorySortValue(left);
          if (diff !== 0) {
            return diff;
          }

          return right.index - left.index;
        });

      if (entries.length > 0 && !entries.some(entry => entry.index === selectedHistoryIndex)) {
        selectedHistoryIndex = entries[0].index;
      }

      if (entries.length === 0) {
        selectedHistoryIndex = -1;
        historyList.innerHTML = `<div class='historyEmpty'>暂无对话记录。</div>`;
      } else {
        let currentDateKey = '';
        let html = '';
        entries.forEach(entry => {
          const dateParts = getHistoryDateParts((entry.item || {}).timestamp);
          if (dateParts.key !== currentDateKey) {
            if (currentDateKey) {
              html += `</section>`;
            }

            currentDateKey = dateParts.key;
            html += `<section class='historyDateGroup'>
              <div class='historyDateHeading'>${escapeHtml(dateParts.text)}</div>`;
          }

          html += renderHistoryItem(entry);
        });

        if (currentDateKey) {
          html += `</section>`;
        }

        historyList.innerHTML = html;
      }

      const selectedPrompt = getSelectedHistoryPrompt();
      historyUseButton.disabled = busy || !selectedPrompt;
      historyArchiveButton.disabled = busy || !selectedPrompt;
    }
";
	    }

	    /// <summary>
	    /// Builds the archive action, which asks the host to archive the selected prompt and does
	    /// nothing while busy or when no prompt is selected.
	    /// </summary>
	    private static string BuildPiaHistoryArchiveScript() {
	      // The metadata is read from promptHistory at the unfiltered selectedHistoryIndex, with
	      // an empty object when that slot is missing, and every field is coerced to a string
	      // defaulting to empty. The prompt itself comes from getSelectedHistoryPrompt, and
	      // directoryPath and limit are fixed values in the message.
	      return @"
    function archiveSelectedHistoryPrompt() {
      const promptText = getSelectedHistoryPrompt();
      if (!promptText || busy) {
        return;
      }

      const selectedHistoryForHost = promptHistory[selectedHistoryIndex] || {};
      post({
        type: 'archiveHistoryPrompt',
        directoryPath: 'root',
        timestamp: String(selectedHistoryForHost.timestamp || ''),
        taskId: String(selectedHistoryForHost.taskId || ''),
        modelDisplayName: String(selectedHistoryForHost.modelDisplayName || ''),
        backupPath: String(selectedHistoryForHost.backupPath || ''),
        backupStatus: String(selectedHistoryForHost.backupStatus || ''),
        prompt: promptText,
        limit: 300
      });
    }
";
	    }

	    /// <summary>
	    /// Builds the drag script for the overlay, which keeps the dragged position in inline
	    /// styles and the dragged and dragging classes.
	    /// </summary>
	    private static string BuildPiaHistoryDragScript() {
	      // Clamping keeps an 8px margin, and each upper bound is at least that margin, so a 420px
	      // panel in a 400px window gives max(8, -28) = 8 and stays pinned to the left edge. Once
	      // moveHistoryPanel has set the dragged class, the reset does nothing, so the user's
	      // position survives later reopening, and keepHistoryPanelInViewport re-clamps the
	      // current box. A drag starts only on the primary button, away from inputs, buttons and
	      // links, and only while the overlay is open. It first ends any other active drag or
	      // prompt resize, stores the pointer's offset from the panel's corner, and writes the
	      // current box as inline left and top before the transform is removed, so the panel does
	      // not jump. Each move places the corner at the pointer minus that offset.
	      return @"
    function clampHistoryPanelPosition(left, top) {
      if (!historyPanel) {
        return { left: left, top: top };
      }

      const margin = 8;
      const width = historyPanel.offsetWidth || 0;
      const height = historyPanel.offsetHeight || 0;
      const maxLeft = Math.max(margin, window.innerWidth - width - margin);
      const maxTop = Math.max(margin, window.innerHeight - height - margin);
      return {
        left: Math.min(Math.max(left, margin), maxLeft),
        top: Math.min(Math.max(top, margin), maxTop)
      };
    }

    function moveHistoryPanel(left, top) {
      if (!historyPanel) {
        return;
      }

      const next = clampHistoryPanelPosition(left, top);
      historyPanel.classList.add('dragged');
      historyPanel.style.left = `${next.left}px`;
      historyPanel.style.top = `${next.top}px`;
      historyPanel.style.right = 'auto';
      historyPanel.style.bottom = 'auto';
      historyPanel.style.transform = 'none';
    }

    function resetHistoryPanelPositionIfNeeded() {
      if (!historyPanel || historyPanel.classList.contains('dragged')) {
        return;
      }

      historyPanel.style.left = '';
      historyPanel.style.top = '';
      historyPanel.style.right = '';
      historyPanel.style.bottom = '';
      historyPanel.style.transform = '';
    }

    function keepHistoryPanelInViewport() {
      if (!historyPanel || !historyPanel.classList.contains('dragged')) {
        return;
      }

      const rect = historyPanel.getBoundingClientRect();
      moveHistoryPanel(rect.left, rect.top);
    }

    function beginHistoryPanelDrag(event) {
      if (!historyOpen || !historyPanel || event.button !== 0) {
        return;
      }
      if (event.target && event.target.closest && event.target.closest('input, button, textarea, select, a')) {
        return;
      }

      const rect = historyPanel.getBoundingClientRect();
      if (typeof endDrag === 'function') {
        endDrag();
      }
      if (typeof endPromptResize === 'function') {
        endPromptResize();
      }
      historyDragActive = true;
      historyDragOffsetX = event.clientX - rect.left;
      historyDragOffsetY = event.clientY - rect.top;
      historyPanel.classList.add('dragging');
      moveHistoryPanel(rect.left, rect.top);
      event.preventDefault();
      event.stopPropagation();
    }

    function updateHistoryPanelDrag(event) {
      if (!historyDragActive) {
        return;
      }

      moveHistoryPanel(event.clientX - historyDragOffsetX, event.clientY - historyDragOffsetY);
    }

    function endHistoryPanelDrag() {
      if (!historyDragActive) {
        return;
      }

      historyDragActive = false;
      if (historyPanel) {
        historyPanel.classList.remove('dragging');
      }
    }
";
	    }

	    /// <summary>
	    /// Renames the page's log region to a task-activity region by plain ordinal, case-sensitive
	    /// substring replacement over the whole HTML, covering markup, CSS selectors, element ids,
	    /// script identifiers and visible labels.
	    /// </summary>
	    private static string ApplyTaskActivityRegionNaming(string html) {
	      // Null or empty input is returned as it is, since there is nothing to rewrite.
	      if (string.IsNullOrEmpty(html)) {
	        return html;
	      }

	      // The order of these calls matters: the later selector ".workspace.taskActivityOnly
	      // .logs" only matches because "logsOnly" has already become "taskActivityOnly". Every
	      // match is replaced wherever it occurs, so a bare name such as "renderLogs" also changes
	      // inside any longer identifier that contains it.
	      return html
	        .Replace("拖动调整代码区和日志区高度", "拖动调整代码区和任务动态区高度")
	        .Replace("<div class='logs'>", "<div class='taskActivityPane'>")
	        .Replace("hoverTools logsTools", "hoverTools taskActivityTools")
	        .Replace("id='logsAuditMini'", "id='taskActivityAuditMini'")
	        .Replace("id='logsRepairMini'", "id='taskActivityRepairMini'")
	        .Replace("id='logsClearMini'", "id='taskActivityClearMini'")
	        .Replace("id='logsCopyMini'", "id='taskActivityCopyMini'")
	        .Replace("id='logsInsertMini'", "id='taskActivityInsertMini'")
	        .Replace("id='logs' class='logList'", "id='taskActivity' class='taskActivityList logList' aria-label='任务动态'")
	        .Replace("清除日志", "清除任务动态")
	        .Replace("logsOnly", "taskActivityOnly")
	        .Replace(".logs {", ".taskActivityPane {")
	        .Replace(".workspace.taskActivityOnly .logs", ".workspace.taskActivityOnly .taskActivityPane")
	        .Replace(".logs:hover .hoverTools.logsTools", ".taskActivityPane:hover .hoverTools.taskActivityTools")
	        .Replace("document.getElementById('logsAuditMini')", "document.getElementById('taskActivityAuditMini')")
	        .Replace("document.getElementById('logsRepairMini')", "document.getElementById('taskActivityRepairMini')")
	        .Replace("document.getElementById('logsClearMini')", "document.getElementById('taskActivityClearMini')")
	        .Replace("document.getElementById('logsCopyMini')", "document.getElementById('taskActivityCopyMini')")
	        .Replace("document.getElementById('logsInsertMini')", "document.getElementById('taskActivityInsertMini')")
	        .Replace("document.getElementById('logs')", "document.getElementById('taskActivity')")
	        .Replace("logsAuditMiniButton", "taskActivityAuditMiniButton")
	        .Replace("logsRepairMiniButton", "taskActivityRepairMiniButton")
	        .Replace("logsClearMiniButton", "taskActivityClearMiniButton")
	        .Replace("logsCopyMiniButton", "taskActivityCopyMiniButton")
	        .Replace("logsInsertMiniButton", "taskActivityInsertMiniButton")
	        .Replace("logsBox", "taskActivityBox")
	        .Replace("currentLogs", "currentTaskActivities")
	        .Replace("hasLogs", "hasTaskActivities")
	        .Replace("renderLogs", "renderTaskActivities")
	        .Replace("formatAllLogs", "formatAllTaskActivities")
	        .Replace("scrollLogsToLatestStream", "scrollTaskActivityToLatestStream");
	    }
    }
}
