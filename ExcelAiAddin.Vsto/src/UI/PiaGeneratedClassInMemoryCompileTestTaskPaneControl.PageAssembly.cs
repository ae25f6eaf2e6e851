/*
 * Rewrites a task pane's HTML page by splicing text into it: one static method takes the page as a
 * string and returns it with extra CSS, markup and JavaScript inserted at fixed anchor strings.
 * Most fragments come from Build* helpers on the same partial class, and whole feature groups are
 * added by the Inject* passes and ApplyTaskActivityRegionNaming. The added script handles theme
 * swatches and selects, settings toggles guarded by dirty flags, scope-confirmation cards, log
 * rendering and filtering, attachment checks before submit, UI localization and result feedback,
 * and it reaches the host through post messages. Each step edits the output of the previous one,
 * so the call order is part of the behaviour.
 */
namespace ExcelAiAddin.Vsto.UI
{
    using System;
    using WinFormsUserControl = System.Windows.Forms.UserControl;

    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : WinFormsUserControl
    {
        /// <summary>
        /// Returns the page with every injection applied and keeps no state of its own. An anchor
        /// that is not found leaves the text unchanged, because string.Replace does nothing when
        /// there is no match, so a changed base page loses the affected feature without any error.
        /// string.Replace also rewrites every occurrence, so an anchor that appears twice gets the
        /// fragment twice. Inserted script often falls back to stub objects such as { checked:
        /// true, addEventListener: function(){} } when an element id is missing, so later script
        /// lines can use those names without null checks.
        /// </summary>
        private static string InjectPiaPageAssets(string html)
        {
            // Null or empty input skips every pass. Calling Replace on null would throw, and an
            // empty string contains none of the anchors.
            if (string.IsNullOrEmpty(html))
            {
                // The input is returned unchanged, so null in gives null out and an empty string
                // in gives an empty string out.
                return html;
            }

            // Data flows from the inside out. The first Replace chain runs on html, and its result
            // goes through InjectPiaImageAttachmentAssets, InjectPiaPlanModeAssets,
            // InjectPiaGatewayLoginAssets and InjectPiaHistoryOverlayAssets in that order. A
            // second Replace chain follows, and ApplyTaskActivityRegionNaming runs last.
            // Replacements that keep their anchor at the end stack in call order: the six '
            // </style>' calls leave theme, compact, upward-select, path-action, data-cleaning and
            // support CSS in that sequence. Many anchors match text inserted earlier, for example
            // the second logsBox click anchor, which puts path and feedback handling ahead of the
            // scope buttons. Anchors that contain '\n' only match page text separated by LF line
            // endings.
            return ApplyTaskActivityRegionNaming(InjectPiaHistoryOverlayAssets(InjectPiaGatewayLoginAssets(InjectPiaPlanModeAssets(InjectPiaImageAttachmentAssets(html
                .Replace("<body>", "<body data-theme='simple'>")
                .Replace(
                    "  </style>",
                    BuildPiaPageThemeCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "  </style>",
                    BuildPiaCompactControlCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "  </style>",
                    BuildPiaUpwardSelectCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "  </style>",
                    BuildPiaPathActionCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "  </style>",
                    BuildPiaDataCleaningButtonCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "  </style>",
                    BuildPiaSupportCss() + Environment.NewLine + "  </style>")
                .Replace(
                    "    select option {\n      background: #131923;\n      color: #eef2f8;\n    }",
                    "    select option {\n      background: #131923;\n      color: #eef2f8;\n    }\n    select option:disabled {\n      color: #8b98a8;\n      font-weight: 600;\n    }")
                .Replace(
                    "    .splitter {",
                    BuildTaskActivityRegionCss() + Environment.NewLine + BuildLegacyWorkBotSpaceReleaseCss() + Environment.NewLine + BuildPiaScopeConfirmationCss() + Environment.NewLine + "    .splitter {")
                .Replace(
                    "                <option value='speed' title='",
                    "                <option value='__thinking_mode_header__' disabled>策略</option>\n                <option value='speed' title='")
                .Replace(
                    "    function renderLogDetail(item) {",
                    BuildPiaScopeConfirmationScript() + Environment.NewLine + BuildPiaTaskActivityScript() + Environment.NewLine + BuildPiaPageThemeScript() + Environment.NewLine + BuildPiaPathActionScript() + Environment.NewLine + "    function renderLogDetail(item) {")
                .Replace(
                    "    function renderLogDetail(item) {",
                    BuildPiaUpwardSelectScript() + Environment.NewLine + "    function renderLogDetail(item) {")
                .Replace(
                    "    function formatAllLogs(items) {",
                    "    function formatLogActionText(item) {\n" +
                    "      if (!item) {\n" +
                    "        return '';\n" +
                    "      }\n\n" +
                    "      const message = String(item.message || '').trim();\n" +
                    "      const detail = String(item.detail || '').trim();\n" +
                    "      if (detail) {\n" +
                    "        return detail;\n" +
                    "      }\n\n" +
                    "      return message;\n" +
                    "    }\n\n" +
                    "    function formatLogActionTextList(items) {\n" +
                    "      const list = Array.isArray(items) ? items : [];\n" +
                    "      return list.map(formatLogActionText).filter(Boolean).join('\\n\\n');\n" +
                    "    }\n\n" +
                    "    function formatAllLogs(items) {")
                .Replace(
                    "<select id='modelSelect' title='模型选择'></select>",
                    "<select id='modelSelect' title='模型选择'></select>")
                .Replace(
                    "        modelSelect.innerHTML = `<option value=''>",
                    "        modelSelect.innerHTML = `<option value='__model_header__' disabled>模型</option><option value=''>")
                .Replace(
                    "      modelSelect.innerHTML = Array.from(groupedModelOptions.entries()).map(entry => {",
                    "      modelSelect.innerHTML = `<option value='__model_header__' disabled>模型</option>` + Array.from(groupedModelOptions.entries()).map(entry => {")
                .Replace(
                    "      if (!shouldRenderSegmentedLog(item, detailText)) {",
                    "      if (isBusinessSummaryItem(item)) {\n" +
                    "        return `<div class='detail businessSummaryBlock'>${escapeHtml(detailText)}</div>`;\n" +
                    "      }\n\n" +
                    "      if (isConfirmedScopeLogItem(item, detailText)) {\n" +
                    "        return renderConfirmedScopeDetail(detailText);\n" +
                    "      }\n\n" +
                    "      if (!shouldRenderSegmentedLog(item, detailText)) {")
                .Replace(
                    "const providerName = String(option.providerName || '').trim() ||",
                    "const providerName = String(option.groupName || option.displayProviderName || option.providerName || '').trim() ||")
                .Replace(
                    "const displayName = String(option.modelName || option.displayName || '').trim() ||",
                    "const displayName = String(option.displayModelName || option.modelName || option.displayName || '').trim() ||")
                .Replace(
                    "${(currentModelOption.providerName || 'Provider')} / ${(currentModelOption.modelName || '')}",
                    "${(currentModelOption.groupName || currentModelOption.displayProviderName || currentModelOption.providerName || 'Provider')} / ${(currentModelOption.displayModelName || currentModelOption.modelName || '')}")
                .Replace(
                    "        const shouldOpen = isStream && sectionIndex === parsed.sections.length - 1;\n        const sectionClass = isStream ? 'logSection stream' : 'logSection';",
                    "        const defaultOpen = isStream && sectionIndex === parsed.sections.length - 1;\n        const sectionKey = buildTaskActivitySectionKey(item, section, sectionIndex);\n        const shouldOpen = isTaskActivitySectionOpen(sectionKey, defaultOpen);\n        const sectionClass = isStream ? 'logSection stream' : 'logSection';")
                .Replace(
                    "        return `<details class='${sectionClass}' ${shouldOpen ? 'open' : ''}>",
                    "        return `<details class='${sectionClass}' data-log-section-key='${escapeHtml(sectionKey)}' ${shouldOpen ? 'open' : ''}>")
                .Replace(
                    "      currentLogs = items;\n      logsBox.innerHTML = items.map((item, index) => {",
                    "      captureTaskActivityDetailsState();\n      currentLogs = items;\n      logsBox.innerHTML = items.map((item, index) => {")
                .Replace(
                    "    function renderLogs(logs) {",
                    "    function isLogsNearBottom(bufferPx) {\n" +
                    "      const threshold = typeof bufferPx === 'number' ? bufferPx : 80;\n" +
                    "      if (!logsBox) {\n" +
                    "        return true;\n" +
                    "      }\n" +
                    "      return (logsBox.scrollHeight - logsBox.scrollTop - logsBox.clientHeight) <= threshold;\n" +
                    "    }\n\n" +
                    "    function renderLogs(logs) {")
                .Replace(
                    "      const preserveStreamReadPosition = isStreamViewerActive();",
                    "      const preserveStreamReadPosition = isStreamViewerActive() || !isLogsNearBottom();")
                .Replace(
                    "        const itemHasContent = !!String(formatLogItem(item) || '').trim();",
                    "        const itemHasContent = !!String(formatLogActionText(item) || '').trim();")
                .Replace(
                    "      }).join('');\n      if (preserveStreamReadPosition) {",
                    "      }).join('');\n      if (pendingScopeConfirmation) {\n        logsBox.insertAdjacentHTML('beforeend', renderScopeConfirmationCard(pendingScopeConfirmation));\n      }\n      if (preserveStreamReadPosition) {")
                .Replace(
                    "      hasLogs = Array.isArray(state.logs) && state.logs.length > 0;\n      renderLogs(state.logs || []);",
                    "      pendingScopeConfirmation = normalizePendingScopeConfirmation(state.pendingScopeConfirmation);\n      hasLogs = Array.isArray(state.logs) && state.logs.length > 0;\n      renderLogs(state.logs || []);\n      renderPiaSupportState(state.support || {});")
                .Replace(
                    "  <div class='shell'>",
                    "  <div class='shell'>\n" +
                    "    <div class='themeHoverZone' title='界面风格'>\n" +
                    "      <div id='piaThemeSwatches' class='themeSwatches' role='group' aria-label='界面风格'>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='simple' data-theme-label='简洁' data-theme-desc='清爽蓝灰' title='简洁：清爽蓝灰' aria-label='简洁：清爽蓝灰'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='excel_light_green' data-theme-label='淡绿' data-theme-desc='柔和绿色' title='淡绿：柔和绿色' aria-label='淡绿：柔和绿色'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='excel_green' data-theme-label='Excel 绿' data-theme-desc='官方深绿' title='Excel 绿：官方深绿' aria-label='Excel 绿：官方深绿'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='glass_clear' data-theme-label='透明玻璃' data-theme-desc='轻透磨砂' title='透明玻璃：轻透磨砂' aria-label='透明玻璃：轻透磨砂'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='glass_silver' data-theme-label='银白玻璃' data-theme-desc='冷静高亮' title='银白玻璃：冷静高亮' aria-label='银白玻璃：冷静高亮'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='glass_dark' data-theme-label='深色玻璃' data-theme-desc='暗色磨砂' title='深色玻璃：暗色磨砂' aria-label='深色玻璃：暗色磨砂'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='deep_red' data-theme-label='深红' data-theme-desc='沉稳红色' title='深红：沉稳红色' aria-label='深红：沉稳红色'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='deep_orange' data-theme-label='深橙' data-theme-desc='暖色强调' title='深橙：暖色强调' aria-label='深橙：暖色强调'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='deep_yellow' data-theme-label='深黄' data-theme-desc='金色高亮' title='深黄：金色高亮' aria-label='深黄：金色高亮'></button>\n" +
                    "        <button class='themeDot' type='button' data-theme-value='deep_blue' data-theme-label='深蓝' data-theme-desc='专业蓝色' title='深蓝：专业蓝色' aria-label='深蓝：专业蓝色'></button>\n" +
                    "      </div>\n" +
                    "    </div>")
                .Replace(
                    "      <div class='settingsActions'>",
                    "      <div class='settingsField'>\n" +
                    "        <span class='settingsFieldLabel'>界面风格</span>\n" +
                    "        <select id='piaPageTheme' title='选择 AiTaskPane 窗体风格模板'>\n" +
                    "          <option value='simple'>简洁</option>\n" +
                    "          <option value='excel_light_green'>淡绿</option>\n" +
                    "          <option value='excel_green'>Excel 绿</option>\n" +
                    "          <option value='glass_clear'>透明玻璃</option>\n" +
                    "          <option value='glass_silver'>银白玻璃</option>\n" +
                    "          <option value='glass_dark'>深色玻璃</option>\n" +
                    "          <option value='deep_red'>深红</option>\n" +
                    "          <option value='deep_orange'>深橙</option>\n" +
                    "          <option value='deep_yellow'>深黄</option>\n" +
                    "          <option value='deep_blue'>深蓝</option>\n" +
                    "        </select>\n" +
                    "      </div>\n" +
                    "      <div class='settingsField'>\n" +
                    "        <label class='autoRunToggle' title='执行 Run 方法前保存当前工作簿副本'>\n" +
                    "          <input id='autoBackup' type='checkbox' checked />\n" +
                    "          <span>自动备份</span>\n" +
                    "        </label>\n" +
                    "      </div>\n" +
                    "      <div class='settingsActions'>")
                .Replace(
                    "      <div class='settingsActions'>",
                    "      <div id='developerModeField' style='display:none'>\n" +
                    "        <input id='developerModeEnabled' type='checkbox' />\n" +
                    "      </div>\n" +
                    "      <div id='modelAccessModeField' style='display:none'>\n" +
                    "        <select id='modelAccessMode'>\n" +
                    "          <option value='Direct'>本地模式</option>\n" +
                    "          <option value='Gateway'>网关模式</option>\n" +
                    "        </select>\n" +
                    "      </div>\n" +
                    "      <div class='settingsActions'>")
                .Replace(
                    "      <div id='developerModeField' class='settingsField' style='display:none'>",
                    "      <div class='settingsField'>\n" +
                    "        <label class='autoRunToggle' title='打开 Excel 后自动显示右侧栏'>\n" +
                    "          <input id='showPaneOnStartup' type='checkbox' checked />\n" +
                    "          <span>打开 Excel 时显示右边栏</span>\n" +
                    "        </label>\n" +
                    "      </div>\n" +
                    "      <div id='developerModeField' class='settingsField' style='display:none'>")
                .Replace(
                    "    const saveSettingsButton = document.getElementById('saveSettings');",
                    "    const saveSettingsButton = document.getElementById('saveSettings');\n" +
                    "    const pageThemeSelect = document.getElementById('piaPageTheme') || { value: 'simple', disabled: false, addEventListener: function(){} };\n" +
                    "    const themeSwatchGroup = document.getElementById('piaThemeSwatches') || { querySelectorAll: function(){ return []; }, addEventListener: function(){}, setAttribute: function(){}, contains: function(){ return false; } };\n" +
                    "    const autoBackupToggle = document.getElementById('autoBackup') || { checked: true, addEventListener: function(){} };\n" +
                    "    const developerModeField = document.getElementById('developerModeField') || { style: {}, addEventListener: function(){} };\n" +
                    "    const developerModeToggle = document.getElementById('developerModeEnabled') || { checked: false, addEventListener: function(){} };\n" +
                    "    const modelAccessModeField = document.getElementById('modelAccessModeField') || { style: {} };\n" +
                    "    const modelAccessModeSelect = document.getElementById('modelAccessMode') || { value: 'Direct', disabled: false, addEventListener: function(){} };")
                .Replace(
                    "    const developerModeField = document.getElementById('developerModeField')",
                    "    const showPaneOnStartupToggle = document.getElementById('showPaneOnStartup') || { checked: true, disabled: false, addEventListener: function(){} };\n" +
                    "    const developerModeField = document.getElementById('developerModeField')")
                .Replace(
                    "    let speechSettingsDirty = false;",
                    "    let speechSettingsDirty = false;\n" +
                    "    let pageThemeDirty = false;\n" +
                    "    let autoBackupDirty = false;\n" +
                    "    let developerSettingsDirty = false;")
                .Replace(
                    "    let developerSettingsDirty = false;",
                    "    let showPaneOnStartupDirty = false;\n" +
                    "    let developerSettingsDirty = false;")
                .Replace(
                    "      busy = !!state.isBusy;\n      workState = normalizeWorkState(state.workState);",
                    "      busy = !!state.isBusy;\n" +
                    "      if (busy && window.__piaPendingSubmitClear) {\n" +
                    "        promptBox.value = '';\n" +
                    "        clearPiaImageAttachments();\n" +
                    "        window.__piaPendingSubmitClear = false;\n" +
                    "      }\n" +
                    "      piaFileMaxBytes = normalizePiaConfiguredFileMaxBytes(state.piaFileAttachmentMaxBytes);\n" +
                    "      workState = normalizeWorkState(state.workState);")
                .Replace(
                    "      const incomingSpeechEnabled = !!state.speechEnabled;",
                    "      const incomingPageTheme = normalizePiaPageTheme(state.piaPageTheme);\n" +
                    "      if (!pageThemeDirty && pageThemeSelect.value !== incomingPageTheme) {\n" +
                    "        pageThemeSelect.value = incomingPageTheme;\n" +
                    "      }\n" +
                    "      applyPiaPageTheme(pageThemeSelect.value || incomingPageTheme);\n" +
                    "      if (pageThemeSelect.value === incomingPageTheme) {\n" +
                    "        pageThemeDirty = false;\n" +
                    "      }\n" +
                    "      const incomingAutoBackupEnabled = state.piaAutoBackupEnabled !== false;\n" +
                    "      if ((document.activeElement !== autoBackupToggle || !autoBackupDirty) &&\n" +
                    "          autoBackupToggle.checked !== incomingAutoBackupEnabled) {\n" +
                    "        autoBackupToggle.checked = incomingAutoBackupEnabled;\n" +
                    "      }\n" +
                    "      if (autoBackupToggle.checked === incomingAutoBackupEnabled) {\n" +
                    "        autoBackupDirty = false;\n" +
                    "      }\n" +
                    "      const developerAvailable = !!state.developerModeAvailable;\n" +
                    "      const developerEnabled = !!state.developerChromeVisible;\n" +
                    "      developerModeField.style.display = 'none';\n" +
                    "      modelAccessModeField.style.display = 'none';\n" +
                    "      if (!developerSettingsDirty) {\n" +
                    "        developerModeToggle.checked = developerEnabled;\n" +
                    "        modelAccessModeSelect.value = 'Gateway';\n" +
                    "      }\n" +
                    "      if (developerModeToggle.checked === developerEnabled && modelAccessModeSelect.value === 'Gateway') {\n" +
                    "        developerSettingsDirty = false;\n" +
                    "      }\n" +
                    "      const incomingSpeechEnabled = !!state.speechEnabled;")
                .Replace(
                    "      const developerAvailable = !!state.developerModeAvailable;",
                    "      const incomingShowPaneOnStartup = state.piaShowPaneOnStartup !== false;\n" +
                    "      if ((document.activeElement !== showPaneOnStartupToggle || !showPaneOnStartupDirty) &&\n" +
                    "          showPaneOnStartupToggle.checked !== incomingShowPaneOnStartup) {\n" +
                    "        showPaneOnStartupToggle.checked = incomingShowPaneOnStartup;\n" +
                    "      }\n" +
                    "      if (showPaneOnStartupToggle.checked === incomingShowPaneOnStartup) {\n" +
                    "        showPaneOnStartupDirty = false;\n" +
                    "      }\n" +
                    "      const developerAvailable = !!state.developerModeAvailable;")
                .Replace(
                    "      modelAccessModeField.style.display = 'none';\n      if (!developerSettingsDirty) {",
                    "      modelAccessModeField.style.display = 'none';\n" +
                    "      document.body.classList.toggle('developer-mode-active', developerEnabled);\n" +
                    "      if (typeof setPiaDeveloperChromeVisible === 'function') {\n" +
                    "        setPiaDeveloperChromeVisible(developerEnabled);\n" +
                    "      }\n" +
                    "      logsAuditMiniButton.style.display = developerEnabled ? '' : 'none';\n" +
                    "      logsAuditMiniButton.disabled = !developerEnabled;\n" +
                    "      if (!developerSettingsDirty) {")
                .Replace(
                    "        speechEnabled: !!speechEnabledToggle.checked\n      });",
                    "        speechEnabled: !!speechEnabledToggle.checked,\n" +
                    "        pageTheme: normalizePiaPageTheme(pageThemeSelect.value),\n" +
                    "        autoBackupEnabled: !!autoBackupToggle.checked,\n" +
                    "        developerModeEnabled: !!developerModeToggle.checked,\n" +
                    "        modelAccessMode: modelAccessModeSelect.value === 'Gateway' ? 'Gateway' : 'Direct'\n" +
                    "      });")
                .Replace(
                    "        autoBackupEnabled: !!autoBackupToggle.checked,\n        developerModeEnabled:",
                    "        autoBackupEnabled: !!autoBackupToggle.checked,\n        showPaneOnStartup: !!showPaneOnStartupToggle.checked,\n        developerModeEnabled:")
                .Replace(
                    "      setSpeechSettingsDirty(false);\n    });",
                    "      setSpeechSettingsDirty(false);\n      pageThemeDirty = false;\n      autoBackupDirty = false;\n      developerSettingsDirty = false;\n    });")
                .Replace(
                    "      autoBackupDirty = false;\n      developerSettingsDirty = false;",
                    "      autoBackupDirty = false;\n      showPaneOnStartupDirty = false;\n      developerSettingsDirty = false;")
                .Replace(
                    "    speechEnabledToggle.addEventListener('change', () => {\n      setSpeechSettingsDirty(true);\n    });",
                    "    speechEnabledToggle.addEventListener('change', () => {\n      setSpeechSettingsDirty(true);\n    });\n" +
                    "    pageThemeSelect.addEventListener('change', () => {\n" +
                    "      setPiaPageTheme(pageThemeSelect.value, true, false);\n" +
                    "    });\n" +
                    "    themeSwatchGroup.addEventListener('click', event => {\n" +
                    "      const dot = event.target && event.target.closest ? event.target.closest('[data-theme-value]') : null;\n" +
                    "      if (!dot || !themeSwatchGroup.contains(dot)) {\n" +
                    "        return;\n" +
                    "      }\n" +
                    "      setPiaPageTheme(dot.getAttribute('data-theme-value'), true, true);\n" +
                    "    });\n" +
                    "    themeSwatchGroup.addEventListener('keydown', event => {\n" +
                    "      if (event.key !== 'Enter' && event.key !== ' ') {\n" +
                    "        return;\n" +
                    "      }\n" +
                    "      const dot = event.target && event.target.closest ? event.target.closest('[data-theme-value]') : null;\n" +
                    "      if (!dot || !themeSwatchGroup.contains(dot)) {\n" +
                    "        return;\n" +
                    "      }\n" +
                    "      event.preventDefault();\n" +
                    "      setPiaPageTheme(dot.getAttribute('data-theme-value'), true, true);\n" +
                    "    });\n" +
                    "    autoBackupToggle.addEventListener('change', () => {\n" +
                    "      autoBackupDirty = true;\n" +
                    "    });\n" +
                    "    developerModeToggle.addEventListener('change', () => {\n" +
                    "      developerSettingsDirty = true;\n" +
                    "      const developerEnabledNow = !!developerModeToggle.checked;\n" +
                    "      modelAccessModeField.style.display = developerEnabledNow ? '' : 'none';\n" +
                    "      document.body.classList.toggle('developer-mode-active', developerEnabledNow);\n" +
                    "      if (typeof setPiaDeveloperChromeVisible === 'function') {\n" +
                    "        setPiaDeveloperChromeVisible(developerEnabledNow);\n" +
                    "      }\n" +
                    "      logsAuditMiniButton.style.display = developerEnabledNow ? '' : 'none';\n" +
                    "      logsAuditMiniButton.disabled = !developerEnabledNow;\n" +
                    "      post({ type: 'saveSettings', developerModeEnabled: developerEnabledNow, modelAccessMode: modelAccessModeSelect.value === 'Gateway' ? 'Gateway' : 'Direct' });\n" +
                    "    });\n" +
                    "    modelAccessModeSelect.addEventListener('change', () => {\n" +
                    "      developerSettingsDirty = true;\n" +
                    "      post({ type: 'saveSettings', developerModeEnabled: !!developerModeToggle.checked, modelAccessMode: modelAccessModeSelect.value === 'Gateway' ? 'Gateway' : 'Direct' });\n" +
                    "    });")
                .Replace(
                    "    developerModeToggle.addEventListener('change', () => {",
                    "    showPaneOnStartupToggle.addEventListener('change', () => {\n" +
                    "      showPaneOnStartupDirty = true;\n" +
                    "    });\n" +
                    "    developerModeToggle.addEventListener('change', () => {")
                .Replace(
                    "type: 'saveSettings', developerModeEnabled:",
                    "type: 'saveDeveloperSettings', developerModeEnabled:")
                .Replace(
                    "          const sub = [time, model].filter(Boolean).join(' 路 ');\n          const selected = entry.index === selectedHistoryIndex ? ' selected' : '';",
                    "          const sub = [time, model].filter(Boolean).join(' 路 ');\n          const selected = entry.index === selectedHistoryIndex ? ' selected' : '';")
                .Replace(
                    "    generateButton.addEventListener('click', () => {\n      if (busy) {\n        post({ type: 'cancelPiaOperation' });\n        return;\n      }\n\n      post({ type: 'generate', prompt: promptBox.value, autoRunEnabled: !!autoRunToggle.checked });\n    });",
                    "    generateButton.addEventListener('click', () => {\n      if (busy) {\n        post({ type: 'cancelPiaOperation' });\n        return;\n      }\n\n      const submittedPrompt = String(promptBox.value || '').trim();\n      const imageAttachments = getPiaImageAttachmentsForSubmit();\n      const fileAttachments = getPiaFileAttachmentsForSubmit();\n      if (!submittedPrompt && imageAttachments.length === 0 && fileAttachments.length === 0) {\n        updateButtons();\n        return;\n      }\n      if (imageAttachments.length > 0 && !doesCurrentPiaModelSupportImageInput()) {\n        applyPiaStatusDisplay('当前模型不支持图片输入，请切换到显示“图片”能力的模型。');\n        updateButtons();\n        return;\n      }\n\n      const fallbackPrompt = fileAttachments.length > 0 ? '请结合附件内容完成当前 Excel 任务。' : (imageAttachments.length > 0 ? '请结合图片内容完成当前 Excel 任务。' : '');\n      window.__piaPendingSubmitClear = true;\n      post({ type: 'generate', prompt: submittedPrompt || fallbackPrompt, imageAttachments: imageAttachments, fileAttachments: fileAttachments, autoRunEnabled: !!autoRunToggle.checked });\n      updateButtons();\n    });")
                .Replace(
                    "          <button id='speechHoldButton' type='button'",
                    BuildPiaDataCleaningButtonMarkup() + Environment.NewLine + "          <button id='speechHoldButton' type='button'")
                .Replace(
                    "          <button id='speechHoldButton' type='button'",
                    BuildPiaSupportButtonMarkup() + Environment.NewLine + "          <button id='speechHoldButton' type='button'")
                .Replace(
                    "  <script>",
                    BuildPiaSupportMarkup() + Environment.NewLine + "  <script>")
                .Replace(
                    "    const promptBox = document.getElementById('prompt');",
                    "    const promptBox = document.getElementById('prompt');" + Environment.NewLine + BuildPiaSupportElementScript())
                .Replace(
                    "      if (imageAttachments.length > 0 && !doesCurrentPiaModelSupportImageInput()) {\n        statusBox.textContent = '当前模型不支持图片输入，请切换到显示“图片”能力的模型。';\n        updateButtons();\n        return;\n      }\n\n      const fallbackPrompt = fileAttachments.length > 0 ? '请结合附件内容完成当前 Excel 任务。' : (imageAttachments.length > 0 ? '请结合图片内容完成当前 Excel 任务。' : '');",
                    "      if (imageAttachments.length > 0 && !doesCurrentPiaModelSupportImageInput()) {\n        statusBox.textContent = '当前模型不支持图片输入，请切换到显示“图片”能力的模型。';\n        updateButtons();\n        return;\n      }\n      if (fileAttachments.length > 0 && !shouldUsePiaLocalFileImport(submittedPrompt, fileAttachments) && !doesCurrentPiaModelSupportNativeFileInput()) {\n        statusBox.textContent = '当前模型不支持原生文件输入，将先尝试提取附件正文后提交。';\n      }\n\n      const fallbackPrompt = fileAttachments.length > 0 ? '请结合附件内容完成当前 Excel 任务。' : (imageAttachments.length > 0 ? '请结合图片内容完成当前 Excel 任务。' : '');")
                .Replace(
                    "      const fallbackPrompt = fileAttachments.length > 0 ? '请结合附件内容完成当前 Excel 任务。' : (imageAttachments.length > 0 ? '请结合图片内容完成当前 Excel 任务。' : '');",
                    "      const localImportMode = shouldUsePiaLocalFileImport(submittedPrompt, fileAttachments);\n      const localOnlyFiles = fileAttachments.filter(item => item && item.localOnly && !localImportMode);\n      if (localOnlyFiles.length > 0) {\n        applyPiaStatusDisplay('大文件不会发送到网关。请输入“导入到当前Excel”这类本地导入指令后再提交。');\n        updateButtons();\n        return;\n      }\n\n      const fallbackPrompt = fileAttachments.length > 0 ? '请结合附件内容完成当前 Excel 任务。' : (imageAttachments.length > 0 ? '请结合图片内容完成当前 Excel 任务。' : '');")
                .Replace(
                    "    historyToggleButton.addEventListener('click', () => {\n      setHistoryOpen(!historyOpen);\n    });",
                    "    const dataCleanButton = document.getElementById('dataCleanButton');\n    if (dataCleanButton) {\n      dataCleanButton.addEventListener('click', () => {\n        if (busy) {\n          return;\n        }\n        post({ type: 'openDataCleaningAssistant' });\n      });\n    }\n    historyToggleButton.addEventListener('click', () => {\n      post({ type: 'openPromptHistoryDialog', limit: 300 });\n    });")
                .Replace(
                    "    settingsToggleButton.addEventListener('click', () => {\n      setSettingsDialogOpen(!settingsDialogOpen);\n    });",
                    "    settingsToggleButton.addEventListener('click', () => {\n      post({ type: 'openPiaSettingsDialog' });\n    });")
                .Replace(
                    "    logsAuditMiniButton.addEventListener('click', () => {\n      post({ type: 'openLatestAuditHtml' });\n    });",
                    "    logsAuditMiniButton.addEventListener('click', () => {\n      if (logsAuditMiniButton.disabled || logsAuditMiniButton.style.display === 'none') {\n        return;\n      }\n      post({ type: 'openLatestAuditHtml' });\n    });")
                .Replace(
                    "    logsBox.addEventListener('click', event => {\n      const actionButton = event.target.closest('[data-log-action]');",
                    "    logsBox.addEventListener('click', event => {\n" +
                    "      const detailsSummary = event.target.closest('.scopeConfirmDetails > summary, .confirmedScopeDetails > summary, .logSection > summary');\n" +
                    "      if (detailsSummary && logsBox.contains(detailsSummary)) {\n" +
                    "        event.preventDefault();\n" +
                    "        toggleTaskActivityDetailsFromSummary(detailsSummary);\n" +
                    "        return;\n" +
                    "      }\n\n" +
                    "      const scopeOptionButton = event.target.closest('[data-scope-option-index]');\n" +
                    "      if (scopeOptionButton) {\n" +
                    "        const optionIndex = parseInt(scopeOptionButton.getAttribute('data-scope-option-index') || '-1', 10);\n" +
                    "        confirmPendingScopeOption(optionIndex);\n" +
                    "        return;\n" +
                    "      }\n\n" +
                    "      const scopeConfirmButton = event.target.closest('[data-scope-confirm]');\n" +
                    "      if (scopeConfirmButton) {\n" +
                    "        confirmPendingScopeOption(0);\n" +
                    "        return;\n" +
                    "      }\n\n" +
                    "      const scopeCancelButton = event.target.closest('[data-scope-cancel]');\n" +
                    "      if (scopeCancelButton) {\n" +
                    "        post({ type: 'cancelScopeConfirmation' });\n" +
                    "        return;\n" +
                    "      }\n\n" +
                    "      const actionButton = event.target.closest('[data-log-action]');")
                .Replace(
                    "      const text = formatLogItem(currentLogs[index]);",
                    "      const text = formatLogActionText(currentLogs[index]);")
                .Replace(
                    "copyText(formatAllLogs(currentLogs));",
                    "copyText(formatLogActionTextList(currentLogs));")
                .Replace(
                    "appendToPrompt(formatAllLogs(currentLogs));",
                    "appendToPrompt(formatLogActionTextList(currentLogs));")
                .Replace(
                    "    modelSelect.addEventListener('change', () => {\n      post({ type: 'modelChanged', modelKey: modelSelect.value || '' });\n    });",
                    "    modelSelect.addEventListener('change', () => {\n" +
                    "      const selectedModelKey = modelSelect.value || '';\n" +
                    "      if (!selectedModelKey || selectedModelKey === '__model_header__') {\n" +
                    "        return;\n" +
                    "      }\n" +
                    "      const selectedModelOption = getCurrentPiaModelOption();\n" +
                    "      modelSelect.title = buildPiaModelCapabilityTitle(selectedModelOption);\n" +
                    "      updatePiaModelCapabilityStatus(selectedModelOption);\n" +
                    "      post({ type: 'modelChanged', modelKey: selectedModelKey });\n" +
                    "    });")
                .Replace(
                    "    thinkingModeSelect.addEventListener('change', () => {\n      const thinkingMode = normalizeThinkingMode(thinkingModeSelect.value, 'speed');",
                    "    thinkingModeSelect.addEventListener('change', () => {\n" +
                    "      if (thinkingModeSelect.value === '__thinking_mode_header__') {\n" +
                    "        thinkingModeSelect.value = 'speed';\n" +
                    "        return;\n" +
                    "      }\n" +
                    "      const thinkingMode = normalizeThinkingMode(thinkingModeSelect.value, 'speed');")
                .Replace(
                    "        </div>`;\n        return `<div class='logItem'>",
                    "        </div>`;\n" +
                    "        const itemClasses = ['logItem'];\n" +
                    "        if (String(item.level || '').toLowerCase() === 'warning') {\n" +
                    "          itemClasses.push('logItemWarning');\n" +
                    "        }\n" +
                    "        if (detail.indexOf(\"detail segmented\") >= 0 || detail.indexOf(\"businessSummaryBlock\") >= 0) {\n" +
                    "          itemClasses.push('logItemSegmented');\n" +
                    "        }\n" +
                    "        if (isBusinessSummaryItem(item)) {\n" +
                    "          itemClasses.push('logItemBusinessSummary');\n" +
                    "        }\n" +
                    "        if (isSubmittedPromptItem(item)) {\n" +
                    "          itemClasses.push('logItemPromptSubmitted');\n" +
                    "        }\n" +
                    "        if (isElapsedLogItem(item)) {\n" +
                    "          itemClasses.push('logItemElapsed');\n" +
                    "        }\n" +
                    "        if (isResultFeedbackItem(item)) {\n" +
                    "          itemClasses.push('logItemFeedback');\n" +
                    "        }\n" +
                    "        const itemClass = itemClasses.join(' ');\n" +
                    "        return `<div class='${itemClass}'>")
                .Replace(
                    "        const itemClass = itemClasses.join(' ');\n        return `<div class='${itemClass}'>",
                    "        const itemClass = itemClasses.join(' ');\n" +
                    "        const titleClass = isAssistantResponseItem(item) ? 'logTitle assistantName' : 'logTitle';\n" +
                    "        return `<div class='${itemClass}'>")
                .Replace(
                    "            <span>${escapeHtml(item.message)}</span>",
                    "            <span class='${titleClass}'>${escapeHtml(localizePiaHostText(item.message))}</span>")
                .Replace(
                    "title='复制' data-log-action='copy'",
                    "title='${piaUiText('复制', 'Copy')}' data-log-action='copy'")
                .Replace(
                    "title='插入' data-log-action='insert'",
                    "title='${piaUiText('插入', 'Insert')}' data-log-action='insert'")
                .Replace(
                    ">⎘</button>",
                    ">" + BuildPiaCopyMiniIconSvg() + "</button>")
                .Replace(
                    ">↵</button>",
                    ">" + BuildPiaInsertMiniIconSvg() + "</button>")
                .Replace(
                    "            <span class='level ${level}'>${level}</span>\n",
                    string.Empty)
                .Replace(
                    "const items = Array.isArray(logs) ? logs : [];",
                    "const items = (Array.isArray(logs) ? logs : []).filter(item => !shouldHideTaskActivityItem(item));")
                .Replace(
                    "settingsToggleButton.disabled = busy;",
                    "settingsToggleButton.disabled = false;")
                .Replace(
                    "      thinkingModeSelect.disabled = busy;\n      speechHoldButton.disabled = busy || !speechEnabled;",
                    "      thinkingModeSelect.disabled = busy;\n      pageThemeSelect.disabled = busy;\n      showPaneOnStartupToggle.disabled = busy;\n      modelAccessModeSelect.disabled = busy;\n      speechHoldButton.disabled = busy || !speechEnabled;")
                .Replace(
                    "speechStatusBox.textContent = '当前环境不支持麦克风采集。';",
                    "updateSpeechHoldButtonStatus('当前环境不支持麦克风采集。');")
                .Replace(
                    "speechStatusBox.textContent = '麦克风不可用：' + ((error && error.message) ? error.message : '无法开始录音');",
                    "updateSpeechHoldButtonStatus('麦克风不可用：' + ((error && error.message) ? error.message : '无法开始录音'));")
                .Replace(
                    "      if (nextSpeechStatusText) {\n        speechStatusBox.textContent = nextSpeechStatusText;\n      }",
                    "      updateSpeechHoldButtonStatus(nextSpeechStatusText);")
                .Replace(
                    "      autoRunToggle.checked = !!state.piaAutoRunEnabled;\n      renderModelOptions(state || {});",
                    "      autoRunToggle.checked = !!state.piaAutoRunEnabled;\n      renderModelOptions(state || {});\n      setPiaSelectOption('modelSelect', '__model_header__', '模型', 'Models', '模型列表', 'Model list');")
                .Replace(
                    "      modelTestStatusBox.textContent = String(state.modelTestStatus || '');",
                    "      modelTestStatusBox.textContent = localizePiaHostText(String(state.modelTestStatus || ''));")
                .Replace(
                    "      setPiaSelectOption('modelSelect', '__model_header__',",
                    "      setPiaSelectOption('modelAccessMode', 'Direct', '本地模式', 'Local Mode', '使用插件本地 Provider 配置和本地下拉列表', 'Use local provider configuration and local model list.');\n      setPiaSelectOption('modelAccessMode', 'Gateway', '网关模式', 'Gateway Mode', '通过中心网关读取模型清单并访问模型服务', 'Use the central gateway model catalog and gateway access.');\n      setPiaSelectOption('modelSelect', '__model_header__',")
                .Replace(
                    "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {",
                    BuildPiaUiLocalizationScript() + Environment.NewLine + BuildPiaStatusDisplayScript() + Environment.NewLine + "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {\n      applyPiaUiLanguage(state && state.uiLanguage);")
                .Replace(
                    "        ? ('打开审计 HTML\\n' + latestPiaAuditHtmlPath)\n        : '打开审计 HTML';",
                    "        ? (piaUiText('打开审计 HTML', 'Open Audit HTML') + '\\n' + latestPiaAuditHtmlPath)\n        : piaUiText('打开审计 HTML', 'Open Audit HTML');")))))
                .Replace(
                    "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {",
                    BuildPiaSupportScript() + Environment.NewLine + "    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {")
                .Replace(
                    "    setHistoryOpen(false);",
                    BuildPiaSupportEventScript() + Environment.NewLine + "    setHistoryOpen(false);")
                .Replace(
                    "title='历史提示词' aria-label='历史提示词'",
                    "title='对话记录' aria-label='对话记录'")
                .Replace(
                    "placeholder='搜索历史提示词...'",
                    "placeholder='搜索对话记录...'")
                .Replace(
                    "historyOpen ? '收起历史提示词' : '历史提示词'",
                    "historyOpen ? '收起对话记录' : '对话记录'")
                .Replace(
                    "        const detail = renderLogDetail(item);",
                    "        const detail = renderLogDetail(item);\n" +
                    "        const pathAction = renderPiaPathAction(item);\n" +
                    "        const feedbackActions = renderResultFeedbackActions(item, index);")
                .Replace(
                    "          ${imageStrip}\n          ${detail}\n        </div>`;",
                    "          ${imageStrip}\n          ${detail}\n          ${pathAction}\n          ${feedbackActions}\n        </div>`;")
                .Replace(
                    "    logsBox.addEventListener('click', event => {\n",
                    "    logsBox.addEventListener('click', event => {\n" +
                    "      const pathActionButton = event.target.closest('[data-open-path]');\n" +
                    "      if (pathActionButton && logsBox.contains(pathActionButton)) {\n" +
                    "        post({ type: 'openPathInExplorer', path: pathActionButton.getAttribute('data-open-path') || '' });\n" +
                    "        return;\n" +
                    "      }\n\n" +
                    "      const feedbackButton = event.target.closest('[data-result-feedback]');\n" +
                    "      if (feedbackButton && logsBox.contains(feedbackButton)) {\n" +
                    "        const index = parseInt(feedbackButton.getAttribute('data-log-index') || '-1', 10);\n" +
                    "        if (!Number.isNaN(index) && index >= 0 && index < currentLogs.length) {\n" +
                    "          const item = currentLogs[index] || {};\n" +
                    "          const feedbackWrap = feedbackButton.closest('.resultFeedbackActions');\n" +
                    "          if (feedbackWrap) {\n" +
                    "            feedbackWrap.querySelectorAll('[data-result-feedback]').forEach(button => button.classList.remove('active'));\n" +
                    "          }\n" +
                    "          feedbackButton.classList.add('active');\n" +
                    "          post({\n" +
                    "            type: 'submitResultFeedback',\n" +
                    "            rating: feedbackButton.getAttribute('data-result-feedback') || 'like',\n" +
                    "            logIndex: index,\n" +
                    "            logKey: item.logKey || '',\n" +
                    "            message: item.message || '',\n" +
                    "            detail: item.detail || ''\n" +
                    "          });\n" +
                    "        }\n" +
                    "        return;\n" +
                    "      }\n\n"));
        }
    }
}
