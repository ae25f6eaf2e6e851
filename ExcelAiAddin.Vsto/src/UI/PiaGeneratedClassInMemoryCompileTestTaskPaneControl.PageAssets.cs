/*
 * Supplies the CSS, markup and script fragments that the task pane's web page gets, as C# strings.
 * Four builders return fixed text. InjectPiaPlanModeAssets edits a whole page instead, inserting
 * its pieces by exact text replacement at known anchor lines. The scripts use names they do not
 * declare, such as busy, promptBox, post, piaUiText and the attachment arrays, so they only run
 * correctly inside that page, next to its own script.
 */
using System;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// Page pieces spliced in by InjectPiaPageAssets: the data-cleaning button, the
    /// task activity helpers, the attachment and example-request events, and the developer-only
    /// plan mode and stream diagnostics controls.
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// The CSS only applies to the button with id dataCleanButton inside .rightActions. That id
        /// must match the markup below and the page's click wiring.
        /// </summary>
        private static string BuildPiaDataCleaningButtonCss()
        {
            // The icon's stroke is currentColor, so the hover colour change also recolours the
            // SVG. transform: none on hover overrides any transform a broader hover rule would
            // apply. Each var() has a fallback colour, which is used when the page defines no such
            // variable.
            return @"
    .rightActions #dataCleanButton {
      width: 28px;
      min-width: 28px;
      height: 28px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      border-color: transparent;
      background: transparent;
      box-shadow: none;
      color: var(--muted-strong, #334155);
    }
    .rightActions #dataCleanButton:hover:enabled {
      color: var(--pia-primary-hover, #1d4ed8);
      transform: none;
    }
    #dataCleanButton svg {
      width: 16px;
      height: 16px;
      stroke: currentColor;
      stroke-width: 1.8;
      stroke-linecap: round;
      stroke-linejoin: round;
      fill: none;
    }";
        }

        /// <summary>
        /// The button's click (wired in the page) posts openDataCleaningAssistant.
        /// </summary>
        private static string BuildPiaDataCleaningButtonMarkup()
        {
            // Attributes use single quotes, which need no escaping inside a C# verbatim string.
            // The SVG is aria-hidden because the button's aria-label already names it.
            return @"
          <button id='dataCleanButton' class='iconGhost' type='button' title='数据清洗' aria-label='数据清洗'>
            <svg viewBox='0 0 24 24' focusable='false' aria-hidden='true'>
              <path d='M15 3 10.5 10'></path>
              <path d='M6 11h9l3 10H4z'></path>
              <path d='M9 15v4'></path>
              <path d='M13 15v4'></path>
            </svg>
          </button>";
        }

        /// <summary>
        /// Task activity helpers the log renderer calls. They recognise entries by the messages
        /// the C# side logs: the submitted request, the assistant's reply, the run result and its
        /// business summary, and the model traces (shown in developer mode only). The C# side
        /// logs no elapsed-time line, so that list is empty.
        /// </summary>
        private static string BuildPiaTaskActivityScript()
        {
            // Every check is an exact match on the trimmed message, so changing a message text on
            // the C# side needs the same change here. isAssistantResponseItem drops one trailing
            // '。' before comparing, so the message matches with or without it. A business summary
            // counts only when its detail is non-blank. Because piaElapsedLogMessages is empty,
            // isElapsedLogItem is always false. The feedback buttons carry data-log-index so their
            // handler can find the log entry. updateSpeechHoldButtonStatus always toggles
            // speechReady, but for blank text it leaves the status box and tooltip unchanged.
            return @"
    const piaBusinessSummaryMessages = ['执行结果。'];
    const piaElapsedLogMessages = [];
    const piaResultLogMessages = ['执行完成。'];
    const piaDeveloperTraceMessages = ['AI 提交内容。', 'AI 返回内容。', 'AI 返回流。', 'AI 提交/错误返回内容。', 'PIA AI 响应已记录。', '请求已记录。'];

    function getPiaLogMessage(item) {
      return String((item && item.message) || '').trim();
    }

    function isSubmittedPromptItem(item) {
      return getPiaLogMessage(item) === '提交的提示词。';
    }

    function isAssistantResponseItem(item) {
      return getPiaLogMessage(item).replace(/。$/, '') === 'AI万能助手';
    }

    function isBusinessSummaryItem(item) {
      return piaBusinessSummaryMessages.indexOf(getPiaLogMessage(item)) >= 0 && !!String((item && item.detail) || '').trim();
    }

    function isElapsedLogItem(item) {
      return piaElapsedLogMessages.indexOf(getPiaLogMessage(item)) >= 0;
    }

    function isResultFeedbackItem(item) {
      return isBusinessSummaryItem(item) || isAssistantResponseItem(item) || piaResultLogMessages.indexOf(getPiaLogMessage(item)) >= 0;
    }

    function renderResultFeedbackActions(item, index) {
      if (!isResultFeedbackItem(item)) {
        return '';
      }
      const like = piaUiText('有用', 'Helpful');
      const dislike = piaUiText('没用', 'Not helpful');
      return `<div class='resultFeedbackActions'>
          <button class='resultFeedbackButton' type='button' data-result-feedback='like' data-log-index='${index}' title='${like}' aria-label='${like}'><svg viewBox='0 0 24 24' aria-hidden='true'><path d='M7 10v11'></path><path d='M15 5.9 14 10h5.8a2 2 0 0 1 2 2.3l-1.4 7a2 2 0 0 1-2 1.7H7V10l4-8a3 3 0 0 1 4 3.9z'></path></svg></button>
          <button class='resultFeedbackButton' type='button' data-result-feedback='dislike' data-log-index='${index}' title='${dislike}' aria-label='${dislike}'><svg viewBox='0 0 24 24' aria-hidden='true'><path d='M17 14V3'></path><path d='M9 18.1 10 14H4.2a2 2 0 0 1-2-2.3l1.4-7a2 2 0 0 1 2-1.7H17v11l-4 8a3 3 0 0 1-4-3.9z'></path></svg></button>
        </div>`;
    }

    function shouldHideTaskActivityItem(item) {
      return !document.body.classList.contains('developer-mode-active') &&
        piaDeveloperTraceMessages.indexOf(getPiaLogMessage(item)) >= 0;
    }

    function updateSpeechHoldButtonStatus(text) {
      speechHoldButton.classList.toggle('speechReady', !!speechEnabled);
      const value = String(text || '').trim();
      if (!value) {
        return;
      }
      speechStatusBox.textContent = value;
      speechHoldButton.title = piaUiText('按住说话（按下开始，松开结束，Esc 取消）', 'Hold to speak (press to start, release to finish, Esc to cancel)') + '\n' + localizePiaHostText(value);
    }";
        }

        /// <summary>
        /// Events of the attachment picker, paste and drop, the attachment strip, the example
        /// request panel and the image lightbox. openPiaPromptExampleGroup opens the examples on
        /// one group (the data-cleaning button's answer).
        /// </summary>
        private static string BuildPiaImageAttachmentEventScript()
        {
            // The picker, drop, paste and example-toggle handlers do nothing while busy. The file
            // input's value is cleared before the files are added, so picking the same file again
            // still fires change. Paste calls preventDefault only when the clipboard holds files,
            // so pasting plain text works as usual. dragover must call preventDefault, or the
            // browser never fires drop. In the strip, only the first match acts, checked in order:
            // zoom, then image removal, then file removal. A click anywhere outside both the panel
            // and its toggle closes the examples. Escape closes the lightbox and the examples
            // together. openPiaPromptExampleGroup turns its key into a valid group through
            // getPiaPromptExampleGroup.
            return @"
    piaChooseImageButton.addEventListener('click', () => {
      if (!busy) {
        piaImageFileInput.click();
      }
    });
    piaImageFileInput.addEventListener('change', () => {
      const files = Array.from(piaImageFileInput.files || []);
      piaImageFileInput.value = '';
      addPiaAttachmentFiles(files, 'picker');
    });
    promptBox.addEventListener('paste', event => {
      const files = Array.from((event.clipboardData && event.clipboardData.files) || []);
      if (files.length > 0 && !busy) {
        event.preventDefault();
        addPiaAttachmentFiles(files, 'clipboard');
      }
    });
    piaPromptComposer.addEventListener('dragover', event => {
      event.preventDefault();
      piaPromptComposer.classList.add('dragOver');
    });
    piaPromptComposer.addEventListener('dragleave', () => piaPromptComposer.classList.remove('dragOver'));
    piaPromptComposer.addEventListener('drop', event => {
      event.preventDefault();
      piaPromptComposer.classList.remove('dragOver');
      if (!busy) {
        addPiaAttachmentFiles(Array.from((event.dataTransfer && event.dataTransfer.files) || []), 'drop');
      }
    });
    piaImageAttachmentStrip.addEventListener('click', event => {
      const zoomButton = event.target.closest('[data-image-zoom-id]');
      const imageButton = event.target.closest('[data-image-id]');
      const fileButton = event.target.closest('[data-file-id]');
      if (zoomButton) {
        const image = piaImageAttachments.find(item => item.id === zoomButton.getAttribute('data-image-zoom-id'));
        if (image) {
          openPiaImageLightbox(image.previewUrl, image.fileName);
        }
      } else if (imageButton) {
        piaImageAttachments = piaImageAttachments.filter(item => item.id !== imageButton.getAttribute('data-image-id'));
        renderPiaImageAttachments();
      } else if (fileButton) {
        piaFileAttachments = piaFileAttachments.filter(item => item.id !== fileButton.getAttribute('data-file-id'));
        renderPiaImageAttachments();
      }
    });
    piaPromptExampleToggle.addEventListener('click', () => {
      if (!busy) {
        togglePiaPromptExamplesPanel();
      }
    });
    piaPromptExamplesPanel.addEventListener('click', event => {
      const tab = event.target.closest('[data-prompt-example-tab]');
      const example = event.target.closest('[data-prompt-example-text]');
      if (tab) {
        piaPromptExampleActiveGroup = tab.getAttribute('data-prompt-example-tab');
        renderPiaPromptExamplesPanel();
      } else if (example) {
        insertPiaPromptExample(example.getAttribute('data-prompt-example-text'));
      } else if (event.target.closest('[data-prompt-example-close]')) {
        togglePiaPromptExamplesPanel(false);
      }
    });
    document.addEventListener('click', event => {
      if (piaPromptExamplesOpen && !piaPromptExamplesPanel.contains(event.target) && !piaPromptExampleToggle.contains(event.target)) {
        togglePiaPromptExamplesPanel(false);
      }
    });
    piaImageLightboxClose.addEventListener('click', closePiaImageLightbox);
    piaImageLightbox.addEventListener('click', event => {
      if (event.target !== piaImageLightboxImage) {
        closePiaImageLightbox();
      }
    });
    window.addEventListener('keydown', event => {
      if (event.key === 'Escape') {
        closePiaImageLightbox();
        togglePiaPromptExamplesPanel(false);
      }
    });

    function openPiaPromptExampleGroup(key) {
      if (busy) {
        return;
      }
      piaPromptExampleActiveGroup = getPiaPromptExampleGroup(key).key;
      togglePiaPromptExamplesPanel(true);
    }";
        }

        /// <summary>
        /// Developer-only controls: the "more modes" button with its plan mode (a submitted
        /// request then asks the model to lay out its plan first), and the model stream
        /// diagnostics button in the task activity tools. setPiaDeveloperChromeVisible turns
        /// plan mode off when developer mode goes off.
        /// </summary>
        private static string InjectPiaPlanModeAssets(string html)
        {
            // Null or empty html is returned as it is, with no anchors searched.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // There are four replacements: the styles go before the closing style tag, the plan
            // control before the model strategy row, the diagnostics mini button after the audit
            // button, and the script before the state receiver. Each anchor must match character
            // for character, including its leading spaces. string.Replace changes every
            // occurrence, and quietly does nothing when an anchor is absent. The script looks up
            // piaPlanModePlus and the other ids at load, so its anchor and the control's anchor
            // only work as a pair. The capture-phase listener turns a prompt "汇总" into the prefix,
            // a newline and "汇总". A second click sees that the trimmed prompt already starts with
            // the trimmed prefix, and leaves it alone.
            return html
                .Replace(
                    "  </style>",
                    @"
    .piaPlanModeControl {
      position: relative;
      display: inline-flex;
      align-items: center;
      gap: 4px;
      flex: 0 0 auto;
    }
    .piaPlanModePlus {
      width: 26px;
      min-width: 26px;
      height: 26px;
      padding: 0;
    }
    .piaPlanModePanel {
      position: absolute;
      left: 0;
      bottom: calc(100% + 6px);
      z-index: 20;
      min-width: 210px;
      padding: 6px;
      border: 1px solid var(--pia-frame-border, rgba(84, 105, 128, 0.32));
      border-radius: 8px;
      background: var(--pia-input-bg, #ffffff);
      box-shadow: 0 10px 24px rgba(28, 46, 72, 0.16);
    }
    .piaPlanModePanel[hidden],
    .piaPlanModeBadge[hidden] {
      display: none !important;
    }
    .piaPlanModeOption {
      width: 100%;
      height: auto;
      display: flex;
      flex-direction: column;
      align-items: flex-start;
      gap: 2px;
      padding: 6px 8px;
      text-align: left;
    }
    .piaPlanModeOption.active {
      border-color: var(--accent, #2563eb);
    }
    #piaPlanModeHint {
      font-size: 11px;
      color: var(--muted, #64748b);
    }
    .piaPlanModeBadge {
      display: inline-flex;
      align-items: center;
      gap: 2px;
      padding: 1px 6px;
      border-radius: 999px;
      background: rgba(37, 99, 235, 0.12);
      color: var(--accent, #2563eb);
      font-size: 11px;
      cursor: pointer;
    }
  </style>")
                .Replace(
                    "          <div class='modelStrategyRow'>",
                    @"          <div class='piaPlanModeControl'>
            <button id='piaPlanModePlus' class='iconGhost piaPlanModePlus' type='button' title='更多模式' aria-label='更多模式' aria-expanded='false'>+</button>
            <div id='piaPlanModePanel' class='piaPlanModePanel' hidden>
              <button id='piaPlanModeOption' class='piaPlanModeOption' type='button' aria-pressed='false'>
                <span id='piaPlanModeLabel'>计划模式</span>
                <span id='piaPlanModeHint'>先整理计划，再继续当前对话</span>
              </button>
            </div>
            <span id='piaPlanModeBadge' class='piaPlanModeBadge' title='关闭计划模式' hidden><span id='piaPlanModeBadgeText'>计划</span> ×</span>
          </div>
          <div class='modelStrategyRow'>")
                .Replace(
                    "          <button id='logsAuditMini' class='mini' type='button' title='打开审计 HTML'>审</button>",
                    "          <button id='logsAuditMini' class='mini' type='button' title='打开审计 HTML'>审</button>\n" +
                    "          <button id='piaStreamDiagnosticsButton' class='mini piaStreamDiagnosticsButton' type='button' title='模型流诊断'>流</button>")
                .Replace(
                    "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {",
                    @"    const piaPlanModePlusButton = document.getElementById('piaPlanModePlus');
    const piaPlanModePanel = document.getElementById('piaPlanModePanel');
    const piaPlanModeOption = document.getElementById('piaPlanModeOption');
    const piaPlanModeBadge = document.getElementById('piaPlanModeBadge');
    let piaPlanModeEnabled = false;

    function setPiaPlanModePanelOpen(open) {
      piaPlanModePanel.hidden = !open;
      piaPlanModePlusButton.setAttribute('aria-expanded', open ? 'true' : 'false');
    }

    function setPiaPlanModeEnabled(enabled) {
      piaPlanModeEnabled = !!enabled;
      piaPlanModeBadge.hidden = !piaPlanModeEnabled;
      piaPlanModeOption.classList.toggle('active', piaPlanModeEnabled);
      piaPlanModeOption.setAttribute('aria-pressed', piaPlanModeEnabled ? 'true' : 'false');
    }

    function setPiaDeveloperChromeVisible(visible) {
      if (!visible) {
        setPiaPlanModePanelOpen(false);
        setPiaPlanModeEnabled(false);
      }
    }

    piaPlanModePlusButton.addEventListener('click', () => setPiaPlanModePanelOpen(piaPlanModePanel.hidden));
    piaPlanModeOption.addEventListener('click', () => {
      setPiaPlanModeEnabled(!piaPlanModeEnabled);
      setPiaPlanModePanelOpen(false);
    });
    piaPlanModeBadge.addEventListener('click', () => setPiaPlanModeEnabled(false));
    document.getElementById('piaStreamDiagnosticsButton').addEventListener('click', () => {
      post({ type: 'openModelStreamDiagnostics' });
    });
    // Runs before the submit button's own handler, which then sends the prompt as changed here.
    document.addEventListener('click', event => {
      const prefix = '请先整理执行计划（列出步骤），再按计划完成以下需求：\n';
      const prompt = String(promptBox.value || '').trim();
      if (piaPlanModeEnabled && !busy && prompt && prompt.indexOf(prefix.trim()) !== 0 && event.target.closest && event.target.closest('#generate')) {
        promptBox.value = prefix + prompt;
      }
    }, true);

    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {");
        }
    }
}
