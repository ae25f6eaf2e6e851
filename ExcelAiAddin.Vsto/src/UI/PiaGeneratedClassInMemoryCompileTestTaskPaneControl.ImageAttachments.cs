/*
 * Rewrites a finished task-pane HTML page by splicing in an attachment composer, styling for
 * attachments and the examples panel, an attach button with a hidden multi-file input and an image
 * lightbox, then patches specific lines of the page's own script. InjectPiaImageAttachmentAssets
 * drives the whole process: it finds exact text anchors in the page and replaces each one, taking
 * CSS and markup from the three builders below and script from other builders of this class. The
 * builders only return constant strings and keep no state. Most replacements keep their anchor
 * text, so running the injection twice on one page would insert everything again.
 */
using System;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Applies a fixed chain of string.Replace calls, each rewriting every occurrence of an
        /// exact host fragment, including leading spaces and the \n breaks inside multi-line
        /// anchors; a fragment that is absent changes nothing and raises no error. Each call runs
        /// on the previous call's output. The paired model-option and modelSelect.title
        /// replacements match two wordings of the same host code, one reading displayModelName and
        /// groupName and one not, so whichever wording the page holds gains the capability suffix,
        /// option title and status update while the other call is a no-op.
        /// </summary>
        private static string InjectPiaImageAttachmentAssets(string html)
        {
            // Null or empty input comes back as is: calling Replace on a null string would throw
            // NullReferenceException, and an empty page has no anchors to match anyway.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Worked case for the rewritten generateButton line when not busy: a blank prompt, one
            // attachment and a selectable model give (true && 1 === 0) || false, which is false,
            // so the button is enabled; a blank prompt with no attachment disables it. The choose
            // button is disabled while busy or once the count reaches piaAttachmentMaxCount, and
            // busy also closes the examples panel. The log click hook runs before the existing
            // summary lookup and returns early; absent data attributes parse to -1, and images[-1]
            // is undefined, so such a click opens nothing.
            return html
                .Replace(
                    "  </style>",
                    BuildPiaImageAttachmentCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "      <textarea id='prompt' rows='3' placeholder='例如：把当前活动单元格填入 OK，并把字体设为加粗。'></textarea>",
                    "      <div id='piaPromptComposer' class='piaPromptComposer'>\n        <div id='piaPromptExamplesPanel' class='piaPromptExamplesPanel' hidden></div>\n        <button id='piaPromptExampleToggle' class='piaPromptExampleToggle' type='button' title='查看常用话术' aria-label='查看常用话术' aria-expanded='false'>" + BuildPiaIntentBulbIconSvg() + "</button>\n        <div id='piaImageAttachmentStrip' class='piaImageAttachmentStrip' hidden></div>\n        <textarea id='prompt' rows='3' placeholder='例如：把当前活动单元格填入 OK，并把字体设为加粗。'></textarea>\n      </div>")
                .Replace(
                    "          <button id='speechHoldButton' type='button'",
                    BuildPiaImageAttachmentMarkup() + Environment.NewLine + "          <button id='speechHoldButton' type='button'")
                .Replace(
                    "</body>",
                    BuildPiaImageLightboxMarkup() + Environment.NewLine + "</body>")
                .Replace(
                    "    const promptBox = document.getElementById('prompt');",
                    "    const promptBox = document.getElementById('prompt');" + Environment.NewLine + BuildPiaImageAttachmentElementScript())
                .Replace(
                    "      generateButton.disabled = busy ? false : (!promptBox.value.trim() || !hasSelectableModel);",
                    "      generateButton.disabled = busy ? false : ((!promptBox.value.trim() && getPiaImageAttachmentCount() === 0) || !hasSelectableModel);")
                .Replace(
                    "      speechHoldButton.disabled = busy || !speechEnabled;",
                    "      piaChooseImageButton.disabled = busy || getPiaImageAttachmentCount() >= piaAttachmentMaxCount;\n      piaPromptExampleToggle.disabled = busy;\n      if (busy) {\n        togglePiaPromptExamplesPanel(false);\n      }\n      speechHoldButton.disabled = busy || !speechEnabled;")
                .Replace(
                    "      const options = Array.isArray(state.modelOptions) ? state.modelOptions : [];",
                    "      const options = Array.isArray(state.modelOptions) ? state.modelOptions : [];\n      window.__piaModelOptions = options;")
                .Replace(
                    "        modelSelect.value = '';\n        return;\n      }\n\n      const selectableOptions = options.filter",
                    "        modelSelect.value = '';\n        updatePiaModelCapabilityStatus(null);\n        return;\n      }\n\n      const selectableOptions = options.filter")
                .Replace(
                    "          const displayName = String(option.modelName || option.displayName || '').trim() || '未命名模型';\n          const unavailableTag = isSelectable ? '' : '（不可用）';\n          const label = optionKey === resolvedSelectedModelKey ? `${displayName} ✓${unavailableTag}` : `${displayName}${unavailableTag}`;\n          return `<option value='${escapeHtml(optionKey)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(label)}</option>`;",
                    "          const displayName = String(option.modelName || option.displayName || '').trim() || '未命名模型';\n          const capabilitySuffix = buildPiaModelCapabilitySuffix(option);\n          const unavailableTag = isSelectable ? '' : '（不可用）';\n          const labelBase = `${displayName}${capabilitySuffix}${unavailableTag}`;\n          const label = optionKey === resolvedSelectedModelKey ? `${labelBase} ✓` : labelBase;\n          const capabilityTitle = buildPiaModelCapabilityTitle(option);\n          return `<option value='${escapeHtml(optionKey)}' title='${escapeHtml(capabilityTitle)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(label)}</option>`;")
                .Replace(
                    "          const displayName = String(option.displayModelName || option.modelName || option.displayName || '').trim() || '未命名模型';\n          const unavailableTag = isSelectable ? '' : '（不可用）';\n          const label = optionKey === resolvedSelectedModelKey ? `${displayName} ✓${unavailableTag}` : `${displayName}${unavailableTag}`;\n          return `<option value='${escapeHtml(optionKey)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(label)}</option>`;",
                    "          const displayName = String(option.displayModelName || option.modelName || option.displayName || '').trim() || '未命名模型';\n          const capabilitySuffix = buildPiaModelCapabilitySuffix(option);\n          const unavailableTag = isSelectable ? '' : '（不可用）';\n          const labelBase = `${displayName}${capabilitySuffix}${unavailableTag}`;\n          const label = optionKey === resolvedSelectedModelKey ? `${labelBase} ✓` : labelBase;\n          const capabilityTitle = buildPiaModelCapabilityTitle(option);\n          return `<option value='${escapeHtml(optionKey)}' title='${escapeHtml(capabilityTitle)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(label)}</option>`;")
                .Replace(
                    "      modelSelect.title = currentModelOption\n        ? `模型: ${(currentModelOption.providerName || 'Provider')} / ${(currentModelOption.modelName || '')}`\n        : '模型选择';",
                    "      modelSelect.title = buildPiaModelCapabilityTitle(currentModelOption);\n      updatePiaModelCapabilityStatus(currentModelOption);")
                .Replace(
                    "      modelSelect.title = currentModelOption\n        ? `模型: ${(currentModelOption.groupName || currentModelOption.displayProviderName || currentModelOption.providerName || 'Provider')} / ${(currentModelOption.displayModelName || currentModelOption.modelName || '')}`\n        : '模型选择';",
                    "      modelSelect.title = buildPiaModelCapabilityTitle(currentModelOption);\n      updatePiaModelCapabilityStatus(currentModelOption);")
                .Replace(
                    "        const detail = renderLogDetail(item);",
                    "        const detail = renderLogDetail(item);\n        const imageStrip = renderPiaLogImages(item, index) + renderPiaLogFiles(item);")
                .Replace(
                    "          ${detail}\n        </div>`;",
                    "          ${imageStrip}\n          ${detail}\n        </div>`;")
                .Replace(
                    "    logsBox.addEventListener('click', event => {\n      const detailsSummary = event.target.closest('.scopeConfirmDetails > summary, .confirmedScopeDetails > summary, .logSection > summary');",
                    "    logsBox.addEventListener('click', event => {\n      const logImageButton = event.target.closest('[data-log-image-index]');\n      if (logImageButton && logsBox.contains(logImageButton)) {\n        const logIndex = parseInt(logImageButton.getAttribute('data-log-index') || '-1', 10);\n        const imageIndex = parseInt(logImageButton.getAttribute('data-log-image-index') || '-1', 10);\n        const images = normalizePiaLogImages(currentLogs[logIndex]);\n        const image = images[imageIndex];\n        if (image) {\n          openPiaImageLightbox(buildPiaImageDataUri(image), image.fileName || 'image');\n        }\n        return;\n      }\n\n      const detailsSummary = event.target.closest('.scopeConfirmDetails > summary, .confirmedScopeDetails > summary, .logSection > summary');")
                .Replace(
                    "    promptBox.addEventListener('input', updateButtons);",
                    "    promptBox.addEventListener('input', updateButtons);" + Environment.NewLine + BuildPiaImageAttachmentEventScript());
        }

        /// <summary>
        /// Returns one verbatim CSS block that the injection places immediately before the page's
        /// closing style tag, so these rules follow the page's own rules and win ties of equal
        /// specificity. Colors go through var() with fallbacks, so the page's theme variables apply
        /// when they are defined and the literal values apply otherwise. Each
        /// body[data-theme='glass_dark'] rule raises specificity over its light counterpart, so it
        /// overrides the light colors only while that theme attribute is set on the body.
        /// </summary>
        private static string BuildPiaImageAttachmentCss()
        {
            // The strip and lightbox classes set display to flex and grid, which would beat the
            // hidden attribute's default, so the [hidden] rules force display: none !important.
            // The examples panel sits at bottom: calc(100% + 6px) inside a composer with visible
            // overflow, so it opens above the input. The 58px right padding keeps typed text clear
            // of the 24px toggle pinned 7px from the right edge. The lightbox's z-index of 3000
            // sits above the panel's 40, and its minmax(0, 1fr) row lets the stage shrink so that
            // max-height: 100% fits the image to the viewport.
            return @"
    .piaPromptComposer {
      width: 100%;
      position: relative;
      border: 1px solid var(--pia-frame-border-strong, rgba(84, 105, 128, 0.42));
      border-radius: 8px;
      background: var(--pia-input-bg, #ffffff);
      overflow: visible;
      box-shadow: inset 0 0 0 1px rgba(255, 255, 255, 0.72);
      transition: border-color 120ms ease, box-shadow 120ms ease;
    }
    .piaPromptComposer:focus-within {
      border-color: var(--accent, #2563eb);
      box-shadow: var(--focus, 0 0 0 3px rgba(37, 99, 235, 0.16));
    }
    .piaPromptComposer.dragOver {
      border-color: var(--accent, #2563eb);
      box-shadow: var(--focus, 0 0 0 3px rgba(37, 99, 235, 0.16));
      background: rgba(239, 246, 255, 0.96);
    }
    .piaPromptComposer textarea,
    .piaPromptComposer #prompt {
      border: 0 !important;
      border-radius: 0 !important;
      background: transparent !important;
      color: var(--text, #172033) !important;
      -webkit-text-fill-color: var(--text, #172033) !important;
      box-shadow: none !important;
      display: block;
      padding-right: 58px !important;
    }
    .piaPromptComposer textarea:focus,
    .piaPromptComposer #prompt:focus {
      box-shadow: none !important;
    }
    .piaPromptExampleToggle {
      position: absolute;
      top: 7px;
      right: 7px;
      z-index: 9;
      width: 24px;
      min-width: 24px;
      height: 22px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      border-radius: 999px;
      border-color: rgba(217, 119, 6, 0.28);
      background: rgba(254, 243, 199, 0.95);
      color: #b45309;
      -webkit-text-fill-color: #b45309;
      box-shadow: none;
    }
    .piaPromptExampleToggle:hover:enabled,
    .piaPromptExampleToggle[aria-expanded='true'] {
      border-color: rgba(217, 119, 6, 0.46);
      background: rgba(253, 230, 138, 0.98);
      color: #92400e;
      -webkit-text-fill-color: #92400e;
      transform: none;
    }
    .piaPromptExampleToggle:disabled {
      opacity: 0.48;
    }
    .piaPromptExampleToggle .intentBulbIcon {
      width: 14px;
      height: 14px;
      display: block;
      fill: #fde68a;
      stroke: #b45309;
      stroke-width: 1.6;
      stroke-linecap: round;
      stroke-linejoin: round;
    }
    .piaPromptExamplesPanel {
      position: absolute;
      right: 0;
      bottom: calc(100% + 6px);
      z-index: 40;
      width: min(420px, 100%);
      max-height: min(360px, calc(100vh - 140px));
      overflow: auto;
      padding: 10px;
      border: 1px solid rgba(148, 163, 184, 0.34);
      border-radius: 12px;
      background: linear-gradient(180deg, rgba(255, 255, 255, 0.84), rgba(248, 250, 252, 0.72));
      -webkit-backdrop-filter: blur(18px) saturate(1.32);
      backdrop-filter: blur(18px) saturate(1.32);
      box-shadow:
        0 22px 54px rgba(15, 23, 42, 0.18),
        inset 0 1px 0 rgba(255, 255, 255, 0.72);
    }
    .piaPromptExamplesPanel[hidden] {
      display: none !important;
    }
    .piaPromptExampleTabs {
      display: flex;
      gap: 4px;
      margin-bottom: 9px;
      overflow-x: auto;
      padding: 2px;
      border-radius: 999px;
      background: rgba(255, 255, 255, 0.44);
    }
    .piaPromptExampleTab {
      width: auto;
      min-width: 52px;
      height: 24px;
      padding: 0 8px;
      border-radius: 999px;
      border-color: transparent;
      background: transparent;
      color: var(--muted-strong, #334155);
      -webkit-text-fill-color: currentColor;
      font-size: 11px;
      font-weight: 700;
      white-space: nowrap;
    }
    .piaPromptExampleTab.active,
    .piaPromptExampleTab:hover:enabled {
      background: rgba(37, 99, 235, 0.12);
      border-color: rgba(37, 99, 235, 0.24);
      color: #1d4ed8;
      -webkit-text-fill-color: #1d4ed8;
      transform: none;
      box-shadow: inset 0 0 0 1px rgba(255, 255, 255, 0.40);
    }
    .piaPromptExampleList {
      display: grid;
      gap: 5px;
    }
    .piaPromptExampleItem {
      width: 100%;
      height: auto;
      min-height: 30px;
      display: block;
      padding: 7px 9px;
      border-radius: 8px;
      border-color: rgba(100, 116, 139, 0.16);
      background: rgba(255, 255, 255, 0.58);
      color: var(--text, #172033);
      -webkit-text-fill-color: var(--text, #172033);
      font-size: 12px;
      line-height: 1.35;
      text-align: left;
      white-space: normal;
      box-shadow: inset 0 1px 0 rgba(255, 255, 255, 0.54);
    }
    .piaPromptExampleItem:hover:enabled {
      border-color: rgba(37, 99, 235, 0.30);
      background: rgba(255, 255, 255, 0.86);
      color: #0f172a;
      -webkit-text-fill-color: #0f172a;
      transform: none;
    }
    .piaPromptExampleFooter {
      display: flex;
      justify-content: flex-end;
      margin-top: 7px;
      padding-top: 7px;
      border-top: 1px solid rgba(100, 116, 139, 0.14);
    }
    .piaPromptExampleClose {
      width: auto;
      min-width: 48px;
      height: 24px;
      padding: 0 9px;
      border-radius: 999px;
      border-color: transparent;
      background: transparent;
      color: var(--muted, #64748b);
      -webkit-text-fill-color: currentColor;
      font-size: 11px;
    }
    .piaPromptExampleClose:hover:enabled {
      background: rgba(100, 116, 139, 0.10);
      transform: none;
    }
    .piaImageAttachmentStrip {
      display: flex;
      flex-wrap: wrap;
      gap: 6px;
      padding: 7px 7px 2px;
      border-bottom: 1px solid rgba(120, 148, 180, 0.20);
      background: rgba(248, 251, 255, 0.82);
    }
    body[data-theme='glass_dark'] .piaPromptComposer {
      background: #0c1117;
      border-color: rgba(86, 105, 128, 0.78);
      box-shadow: inset 0 0 0 1px rgba(255, 255, 255, 0.03);
    }
    body[data-theme='glass_dark'] .piaPromptComposer textarea,
    body[data-theme='glass_dark'] .piaPromptComposer #prompt {
      color: #e8edf3 !important;
      -webkit-text-fill-color: #e8edf3 !important;
    }
    body[data-theme='glass_dark'] .piaPromptExampleToggle {
      border-color: rgba(96, 165, 250, 0.32);
      background: rgba(30, 41, 59, 0.96);
      color: #bfdbfe;
      -webkit-text-fill-color: #bfdbfe;
    }
    body[data-theme='glass_dark'] .piaPromptExamplesPanel {
      border-color: rgba(86, 105, 128, 0.78);
      background: linear-gradient(180deg, rgba(15, 23, 42, 0.82), rgba(15, 23, 42, 0.70));
      box-shadow:
        0 22px 54px rgba(0, 0, 0, 0.38),
        inset 0 1px 0 rgba(255, 255, 255, 0.08);
    }
    body[data-theme='glass_dark'] .piaPromptExampleTabs {
      background: rgba(15, 23, 42, 0.46);
    }
    body[data-theme='glass_dark'] .piaPromptExampleTab {
      color: #cbd5e1;
    }
    body[data-theme='glass_dark'] .piaPromptExampleTab.active,
    body[data-theme='glass_dark'] .piaPromptExampleTab:hover:enabled {
      background: rgba(96, 165, 250, 0.14);
      border-color: rgba(96, 165, 250, 0.30);
      color: #bfdbfe;
      -webkit-text-fill-color: #bfdbfe;
    }
    body[data-theme='glass_dark'] .piaPromptExampleItem {
      border-color: rgba(86, 105, 128, 0.58);
      background: rgba(30, 41, 59, 0.92);
      color: #e8edf3;
      -webkit-text-fill-color: #e8edf3;
    }
    body[data-theme='glass_dark'] .piaPromptExampleItem:hover:enabled {
      border-color: rgba(96, 165, 250, 0.40);
      background: rgba(30, 64, 120, 0.36);
    }
    body[data-theme='glass_dark'] .piaPromptExampleFooter {
      border-top-color: rgba(86, 105, 128, 0.46);
    }
    body[data-theme='glass_dark'] .piaPromptExampleClose {
      color: #cbd5e1;
    }
    body[data-theme='glass_dark'] .piaImageAttachmentStrip {
      background: rgba(12, 17, 23, 0.96);
    }
    .piaImageAttachmentStrip[hidden] {
      display: none !important;
    }
    .piaImageAttachmentItem {
      position: relative;
      width: 58px;
      height: 46px;
      border: 1px solid rgba(136, 164, 196, 0.42);
      border-radius: 6px;
      overflow: hidden;
      background: #101923;
    }
    .piaImageAttachmentItem.file {
      width: 132px;
      background: rgba(255,255,255,0.82);
      border-color: rgba(86, 112, 142, 0.34);
      display: flex;
      align-items: center;
      gap: 7px;
      padding: 6px 22px 6px 7px;
      color: var(--text, #172033);
    }
    body[data-theme='glass_dark'] .piaImageAttachmentItem.file {
      background: rgba(18, 27, 38, 0.96);
      color: #e8edf3;
    }
    .piaFileAttachmentIcon {
      width: 24px;
      min-width: 24px;
      height: 28px;
      border: 1px solid rgba(69, 96, 128, 0.38);
      border-radius: 4px;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      font-size: 10px;
      font-weight: 700;
      color: #2563eb;
      background: rgba(37, 99, 235, 0.08);
    }
    .piaFileAttachmentText {
      min-width: 0;
      display: flex;
      flex-direction: column;
      gap: 2px;
      overflow: hidden;
    }
    .piaFileAttachmentName,
    .piaFileAttachmentMeta {
      overflow: hidden;
      white-space: nowrap;
      text-overflow: ellipsis;
    }
    .piaFileAttachmentName {
      font-size: 11px;
      font-weight: 600;
    }
    .piaFileAttachmentMeta {
      font-size: 10px;
      color: var(--muted, #64748b);
    }
    .piaImageAttachmentPreview,
    .piaLogImageButton {
      width: 100%;
      min-width: 0;
      height: 100%;
      padding: 0;
      border: 0;
      border-radius: 0;
      background: transparent;
      display: block;
      cursor: zoom-in;
    }
    .piaImageAttachmentPreview:hover:enabled,
    .piaLogImageButton:hover:enabled {
      transform: none;
      background: transparent;
      border-color: transparent;
    }
    .piaImageAttachmentItem img,
    .piaLogImageButton img {
      width: 100%;
      height: 100%;
      object-fit: cover;
      display: block;
    }
    .piaImageAttachmentRemove {
      position: absolute;
      top: 2px;
      right: 2px;
      width: 16px;
      min-width: 16px;
      height: 16px;
      padding: 0;
      border-radius: 50%;
      border-color: rgba(255,255,255,0.38);
      background: rgba(8, 12, 18, 0.82);
      color: #fff;
      font-size: 11px;
      line-height: 14px;
    }
    .piaLogImageStrip,
    .piaLogAttachmentStrip {
      display: flex;
      flex-wrap: wrap;
      gap: 6px;
      margin: 6px 0 7px 0;
    }
    .piaLogImageItem {
      width: 68px;
      height: 52px;
      border: 1px solid rgba(136, 164, 196, 0.38);
      border-radius: 6px;
      overflow: hidden;
      background: #101923;
    }
    .piaLogFileItem {
      width: 156px;
      min-width: 0;
      min-height: 48px;
      border: 1px solid rgba(136, 164, 196, 0.38);
      border-radius: 6px;
      background: rgba(255,255,255,0.80);
      color: var(--text, #172033);
      display: flex;
      align-items: center;
      gap: 7px;
      padding: 7px 9px;
      overflow: hidden;
    }
    body[data-theme='glass_dark'] .piaLogFileItem {
      background: rgba(18, 27, 38, 0.96);
      color: #e8edf3;
    }
    .piaImageLightbox {
      position: fixed;
      inset: 0;
      z-index: 3000;
      display: grid;
      grid-template-rows: 36px minmax(0, 1fr);
      background: rgba(4, 8, 13, 0.86);
      backdrop-filter: blur(4px);
      -webkit-backdrop-filter: blur(4px);
      padding: 14px;
    }
    .piaImageLightbox[hidden] {
      display: none !important;
    }
    .piaImageLightboxBar {
      display: flex;
      justify-content: flex-end;
      align-items: center;
    }
    .piaImageLightboxClose {
      width: 32px;
      min-width: 32px;
      height: 32px;
      border-radius: 50%;
      font-size: 18px;
      line-height: 1;
      background: rgba(15, 23, 34, 0.92);
      border-color: rgba(207, 217, 230, 0.42);
    }
    .piaImageLightboxStage {
      min-height: 0;
      display: flex;
      align-items: center;
      justify-content: center;
      overflow: auto;
    }
    .piaImageLightboxStage img {
      max-width: 100%;
      max-height: 100%;
      object-fit: contain;
      border-radius: 8px;
      box-shadow: 0 18px 52px rgba(0,0,0,0.45);
    }
    #piaChooseImage {
      width: 30px;
      min-width: 30px;
      padding: 0;
    }
    #piaChooseImage svg {
      width: 15px;
      height: 15px;
      stroke: currentColor;
      stroke-width: 2;
      stroke-linecap: round;
      stroke-linejoin: round;
      fill: none;
    }";
        }

        /// <summary>
        /// Returns the attach control that is inserted just before the speech button. It is a
        /// hidden file input with multiple set, plus an icon button. The accept list names PNG,
        /// JPEG and WebP images, along with text, CSV, JSON, XML, Markdown, Word, Excel and PDF
        /// extensions and MIME types. The accept list only filters the browser's file dialog. It
        /// does not constrain dropped files, or a user who switches the dialog to all files. The
        /// list alone therefore does not limit which files reach the script.
        /// </summary>
        private static string BuildPiaImageAttachmentMarkup()
        {
            // The button id piaChooseImage is matched by the #piaChooseImage CSS rules, which fix
            // its width at 30px and draw its 15px outline icon from the stroke settings. Renaming
            // the id here drops that styling. The type='button' attribute keeps a click from
            // submitting any enclosing form.
            return @"
          <input id='piaImageFileInput' type='file' accept='image/png,image/jpeg,image/jpg,image/webp,.txt,.csv,.json,.xml,.md,.docx,.xlsx,.xls,.xlsm,.pdf,text/plain,text/csv,application/json,application/pdf,application/vnd.ms-excel,application/vnd.ms-excel.sheet.macroenabled.12,application/vnd.openxmlformats-officedocument.wordprocessingml.document,application/vnd.openxmlformats-officedocument.spreadsheetml.sheet' multiple hidden />
          <button id='piaChooseImage' class='iconGhost' type='button' title='添加附件' aria-label='添加附件'>
            <svg viewBox='0 0 24 24' focusable='false' aria-hidden='true'>
              <path d='M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z'></path>
              <path d='M14 3v5h5'></path>
              <path d='M12 12v6'></path>
              <path d='M9 15h6'></path>
            </svg>
          </button>";
        }

        /// <summary>
        /// Returns the full-screen image viewer that is appended just before the closing body tag.
        /// It starts with the hidden attribute, so nothing shows until script clears that
        /// attribute. Its image element starts with no src and an empty alt.
        /// </summary>
        private static string BuildPiaImageLightboxMarkup()
        {
            // Being a direct child of body, combined with position: fixed and inset: 0 in the CSS,
            // lets the viewer cover the whole task pane wherever the log or composer has scrolled.
            // The bar row holds only the close button, which the bar's flex rules align to the
            // right.
            return @"
  <div id='piaImageLightbox' class='piaImageLightbox' hidden>
    <div class='piaImageLightboxBar'>
      <button id='piaImageLightboxClose' class='piaImageLightboxClose' type='button' title='关闭' aria-label='关闭'>×</button>
    </div>
    <div id='piaImageLightboxStage' class='piaImageLightboxStage'>
      <img id='piaImageLightboxImage' alt='' />
    </div>
  </div>";
        }
    }
}
