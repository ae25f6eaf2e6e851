/*
 * Supplies the stylesheet and the browser script for the scope-confirmation card, both returned as
 * static strings for an HTML log. The script keeps the pending scope in pendingScopeConfirmation,
 * and normalizePendingScopeConfirmation yields null unless requiresConfirmation is set.
 * renderScopeConfirmationCard turns a scope into markup whose buttons carry
 * data-scope-option-index, and confirmPendingScopeOption maps that index to filter text and posts
 * a 'generate' message. Open or closed states of details elements survive a rebuild only if
 * captureTaskActivityDetailsState runs before the log markup is replaced, because rendering reads
 * the remembered state. The CSS class names match the markup the script emits.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns CSS for the card that renderScopeConfirmationCard emits and for segmented and
        /// prompt-submitted log items. Grids use minmax(0, 1fr) with min-width: 0 on their children
        /// so long text wraps instead of widening the pane. For example, .scopeFact gives the label
        /// a fixed 72px column and the value the rest. .scopeOption lays out a 22px number column,
        /// a flexible body and an auto-width badge. In the custom card, .scopeCustomInputRow and
        /// .scopeCustomError span columns 2 and 3, so they sit under the title and badge, clear of
        /// the number.
        /// </summary>
        private static string BuildPiaScopeConfirmationCss()
        {
            // The verbatim string has no escapes, so any double quote in the CSS would have to be
            // doubled; font names therefore use single quotes. Prompt-submitted hover actions
            // start at opacity 0 with pointer-events off, and they appear on :hover or
            // :focus-within, so keyboard focus also reveals them. The :hover:enabled selectors
            // leave disabled buttons unstyled on hover.
            return @"
    .logItem.logItemSegmented,
    .logItem.scopeConfirmItem {
      min-width: 0;
      padding-right: 8px;
    }
    .logItem.logItemSegmented .logHoverActions,
    .logItem.scopeConfirmItem .logHoverActions {
      top: 6px;
      bottom: auto;
    }
    .logItem.logItemSegmented .logSections,
    .logItem.logItemSegmented .logSection,
    .logItem.logItemSegmented .logSectionContent,
    .logItem.scopeConfirmItem .scopeFacts,
    .logItem.scopeConfirmItem .scopeOptions,
    .logItem.scopeConfirmItem .scopeConfirmDetails {
      width: 100%;
      max-width: none;
    }
    .logItem.logItemSegmented .logSection summary {
      align-items: flex-start;
    }
    .logItem.logItemSegmented .logSectionTitle {
      white-space: normal;
      overflow: visible;
      text-overflow: clip;
      overflow-wrap: anywhere;
      word-break: break-word;
      line-height: 1.35;
    }
    .businessSummaryBlock {
      width: 100%;
      max-width: none;
      padding: 10px 11px;
      border: 1px solid rgba(37, 99, 235, 0.18);
      border-left: 3px solid rgba(37, 99, 235, 0.55);
      border-radius: 6px;
      background: linear-gradient(180deg, #ffffff, #f7fbff);
      color: #111827;
      font-family: SimHei, 'Microsoft YaHei UI', 'Microsoft YaHei', sans-serif;
      font-size: 13px;
      font-weight: 650;
      line-height: 1.55;
      white-space: pre-wrap;
      overflow-wrap: anywhere;
      word-break: break-word;
    }
    .logTitle.assistantName {
      color: #1d5fbf;
      font-weight: 650;
    }
    .logItem.logItemPromptSubmitted {
      display: flex;
      flex-direction: column;
      align-items: flex-end;
      justify-content: flex-end;
      min-width: 0;
      position: relative;
      padding: 5px 8px 5px 20px;
      border-bottom: 0;
    }
    .logItem.logItemPromptSubmitted .logHead {
      display: none;
    }
    .logItem.logItemPromptSubmitted .logHoverActions {
      top: auto;
      right: 10px;
      bottom: 7px;
      display: inline-flex;
      opacity: 0;
      pointer-events: none;
      transform: translateY(2px);
      transition: opacity 120ms ease, transform 120ms ease;
    }
    .logItem.logItemPromptSubmitted:hover .logHoverActions,
    .logItem.logItemPromptSubmitted:focus-within .logHoverActions {
      opacity: 1;
      pointer-events: auto;
      transform: translateY(0);
    }
    .logItem.logItemPromptSubmitted .detail {
      max-width: 94%;
      margin-left: auto;
      padding: 8px 10px;
      border: 1px solid rgba(148, 163, 184, 0.45);
      border-radius: 6px;
      background: transparent;
      color: #334155;
      box-shadow: none;
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
      font-size: 13px;
      line-height: 1.5;
      white-space: pre-wrap;
      overflow-wrap: anywhere;
      word-break: break-word;
    }
    .logItem.logItemPromptSubmitted .piaLogImageStrip,
    .logItem.logItemPromptSubmitted .piaLogAttachmentStrip {
      max-width: 94%;
      justify-content: flex-end;
      margin: 0 0 6px auto;
    }
    .logHoverActions .mini,
    .resultFeedbackButton {
      width: 24px;
      min-width: 24px;
      height: 24px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
    }
    .logHoverActions .mini svg,
    .resultFeedbackButton svg {
      width: 14px;
      height: 14px;
      stroke: currentColor;
      stroke-width: 2;
      stroke-linecap: round;
      stroke-linejoin: round;
      fill: none;
      pointer-events: none;
    }
    .logHoverActions .mini {
      color: #64748b;
    }
    .logHoverActions .mini:hover:enabled {
      color: #1d4ed8;
    }
    .resultFeedbackActions {
      display: flex;
      justify-content: flex-end;
      gap: 6px;
      margin-top: 6px;
    }
    .resultFeedbackButton {
      border-radius: 999px;
      border-color: rgba(100, 116, 139, 0.36);
      background: rgba(255, 255, 255, 0.72);
      color: #64748b;
      line-height: 1;
    }
    .resultFeedbackButton svg {
      stroke: #64748b;
    }
    .resultFeedbackButton:hover:enabled,
    .resultFeedbackButton.active {
      border-color: rgba(37, 99, 235, 0.42);
      background: rgba(37, 99, 235, 0.10);
      color: #1d4ed8;
      transform: translateY(-1px);
    }
    .resultFeedbackButton:hover:enabled svg,
    .resultFeedbackButton.active svg {
      stroke: #1d4ed8;
    }
    .scopeConfirmItem {
      padding: 10px 11px 11px;
      border: 1px solid rgba(119, 142, 166, 0.22);
      border-radius: 6px;
      background:
        linear-gradient(180deg, #ffffff, #f8fbff);
      color: #172033;
      box-shadow: 0 10px 24px rgba(28, 46, 72, 0.10);
    }
    .scopeConfirmHead {
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 10px;
      color: #172033;
      font-weight: 600;
      margin-bottom: 6px;
    }
    .scopeConfirmRisk {
      flex: 0 0 auto;
      min-width: 42px;
      text-align: center;
      padding: 1px 7px;
      border-radius: 5px;
      border: 1px solid rgba(37, 99, 235, 0.24);
      color: #1d4ed8;
      background: rgba(37, 99, 235, 0.08);
      font-size: 11px;
      font-weight: 500;
    }
    .scopeConfirmIntro {
      color: #64748b;
      font-size: 12px;
      line-height: 1.5;
      margin-bottom: 8px;
    }
    .scopeFacts {
      display: grid;
      gap: 4px;
      margin-bottom: 8px;
      color: #334155;
      font-size: 12px;
    }
    .scopeFact {
      display: grid;
      grid-template-columns: 72px minmax(0, 1fr);
      gap: 8px;
      min-width: 0;
      align-items: start;
    }
    .scopeFactLabel {
      color: #64748b;
    }
    .scopeFactValue {
      min-width: 0;
      overflow: visible;
      text-overflow: clip;
      white-space: normal;
      overflow-wrap: anywhere;
      word-break: break-word;
      line-height: 1.45;
    }
    .scopeQuestion {
      color: #172033;
      margin: 10px 0 7px;
      font-size: 12px;
      font-weight: 600;
    }
    .scopeOptions {
      display: grid;
      grid-template-columns: minmax(0, 1fr);
      gap: 6px;
      margin-bottom: 9px;
    }
    .scopeOption {
      width: 100%;
      min-width: 0;
      height: auto;
      min-height: 44px;
      padding: 7px 8px;
      border-radius: 6px;
      display: grid;
      grid-template-columns: 22px minmax(0, 1fr) auto;
      align-items: start;
      gap: 8px;
      text-align: left;
      white-space: normal;
      line-height: 1.35;
      color: #172033;
      border: 1px solid rgba(37, 99, 235, 0.18);
      background: linear-gradient(180deg, #ffffff, #f7fbff);
      box-shadow: 0 1px 0 rgba(255, 255, 255, 0.90), 0 1px 3px rgba(28, 46, 72, 0.06);
      transform: none;
    }
    .scopeOptionNumber {
      width: 20px;
      height: 20px;
      border-radius: 50%;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      color: #2563eb;
      border: 1px solid rgba(37, 99, 235, 0.24);
      background: rgba(219, 234, 254, 0.74);
      font-size: 11px;
      font-weight: 600;
    }
    .scopeOptionBody {
      min-width: 0;
      display: grid;
      gap: 2px;
    }
    .scopeOptionTitle {
      min-width: 0;
      overflow: visible;
      text-overflow: clip;
      white-space: normal;
      overflow-wrap: anywhere;
      word-break: break-word;
      color: #172033;
      font-size: 12px;
      font-weight: 600;
      line-height: 1.38;
    }
    .scopeOptionCustomCard {
      padding: 8px;
      gap: 7px;
      grid-template-columns: 22px minmax(0, 1fr) auto;
      background: linear-gradient(180deg, #ffffff, #f7fbff);
    }
    .scopeOptionCustomCard .scopeOptionBody {
      gap: 0;
      align-self: center;
    }
    .scopeCustomInputRow {
      grid-column: 2 / span 2;
      min-width: 0;
      margin-top: 4px;
      display: flex;
      align-items: center;
      gap: 6px;
    }
    .scopeCustomInput {
      flex: 1 1 auto;
      min-width: 0;
      height: 26px;
      padding: 0 8px;
      border: 1px solid rgba(148, 163, 184, 0.55);
      border-radius: 5px;
      background: #ffffff;
      color: #172033;
      font-size: 12px;
      line-height: 26px;
    }
    .scopeCustomInput::placeholder {
      color: #94a3b8;
    }
    .scopeCustomInput:focus {
      outline: none;
      border-color: rgba(37, 99, 235, 0.46);
      box-shadow: 0 0 0 2px rgba(37, 99, 235, 0.14);
    }
    .scopeCustomConfirm {
      height: 26px;
      min-width: 88px;
      padding: 0 10px;
    }
    .scopeCustomError {
      grid-column: 2 / span 2;
      color: #b91c1c;
      font-size: 11px;
      line-height: 1.35;
      margin-top: 1px;
    }
    .scopeOptionBadge {
      align-self: start;
      padding: 1px 6px;
      border: 1px solid rgba(37, 99, 235, 0.28);
      border-radius: 999px;
      color: #1d4ed8;
      background: rgba(219, 234, 254, 0.82);
      font-size: 10px;
      line-height: 16px;
    }
    .scopeOptionBadge.neutral {
      border-color: rgba(100, 116, 139, 0.22);
      color: #64748b;
      background: rgba(241, 245, 249, 0.92);
    }
    .scopeOption:hover:enabled {
      background: #eff6ff;
      border-color: rgba(37, 99, 235, 0.38);
      color: #172033;
      transform: none;
    }
    .scopeOption:hover:enabled .scopeOptionNumber {
      color: #1d4ed8;
      border-color: rgba(37, 99, 235, 0.36);
      background: #dbeafe;
    }
    .scopeOption:focus-visible {
      outline: none;
      border-color: rgba(37, 99, 235, 0.48);
      box-shadow: 0 0 0 2px rgba(37, 99, 235, 0.16);
    }
    .scopeOptionCustomCard:hover .scopeOptionNumber {
      color: #1d4ed8;
      border-color: rgba(37, 99, 235, 0.36);
      background: #dbeafe;
    }
    .scopeSingleConfirm {
      width: 100%;
      min-width: 0;
      padding: 8px 9px;
      border-radius: 6px;
      border: 1px solid rgba(37, 99, 235, 0.18);
      background: linear-gradient(180deg, #ffffff, #f7fbff);
      color: #172033;
    }
    .scopeSingleTitle {
      color: #172033;
      font-size: 12px;
      font-weight: 600;
      line-height: 1.38;
      overflow-wrap: anywhere;
      word-break: break-word;
    }
    .scopeSingleHint {
      margin-top: 3px;
      color: #64748b;
      font-size: 11px;
      line-height: 1.35;
    }
    .scopeConfirmActions {
      display: flex;
      justify-content: flex-end;
      gap: 6px;
      margin-top: 6px;
    }
    .scopeConfirmDetails {
      margin-top: 7px;
      border: 1px solid rgba(119, 142, 166, 0.22);
      border-radius: 6px;
      background: rgba(248, 250, 252, 0.92);
      color: #475569;
      overflow: hidden;
    }
    .scopeConfirmDetails summary {
      cursor: pointer;
      padding: 5px 8px;
      color: #334155;
      user-select: none;
    }
    .scopeConfirmDetailsBody {
      border-top: 1px solid rgba(119, 142, 166, 0.20);
      padding: 7px 8px;
      white-space: pre-wrap;
      word-break: break-word;
      font-family: Consolas, 'Courier New', monospace;
      font-size: 11px;
      line-height: 1.45;
      background: #ffffff;
      color: #475569;
    }
    .confirmedScopeDetails {
      margin-top: 5px;
      border: 1px solid rgba(119, 142, 166, 0.20);
      border-radius: 6px;
      background: rgba(255, 255, 255, 0.72);
      overflow: hidden;
    }
    .confirmedScopeDetails summary {
      display: grid;
      grid-template-columns: auto minmax(0, 1fr);
      gap: 8px;
      align-items: center;
      padding: 6px 8px;
      cursor: pointer;
      color: #334155;
      user-select: none;
    }
    .confirmedScopeSummary {
      min-width: 0;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      color: #64748b;
      font-size: 11px;
    }
    .confirmedScopeBody {
      border-top: 1px solid rgba(119, 142, 166, 0.18);
      padding: 7px 8px;
      white-space: pre-wrap;
      word-break: break-word;
      color: #475569;
      font-size: 11px;
      line-height: 1.45;
    }
    .scopeConfirmItem .tiny {
      color: #475569;
      border-color: rgba(100, 116, 139, 0.24);
      background: #ffffff;
    }
    .scopeConfirmItem .tiny:hover:enabled {
      color: #172033;
      border-color: rgba(37, 99, 235, 0.30);
      background: #eff6ff;
    }
    .scopeConfirmPrimary {
      height: 24px;
      min-width: 76px;
      padding: 0 10px;
      border-radius: 5px;
      border-color: rgba(37, 99, 235, 0.42);
      background: #2563eb;
      color: #ffffff;
      font-size: 11px;
      font-weight: 600;
    }
    .scopeConfirmPrimary:hover:enabled {
      border-color: rgba(29, 78, 216, 0.64);
      background: #1d4ed8;
      color: #ffffff;
    }";
        }

        /// <summary>
        /// Returns the script behind the card. joinScopeValues trims each entry, drops empty ones
        /// and joins the rest with a full-width semicolon: ['A', '', ' B '] gives 'A；B'. A
        /// non-array or all-empty input gives a fixed placeholder. buildScopeDetailsText compares
        /// against that same placeholder to skip empty sections. normalizeScopeFilterOptions always
        /// yields at least one option: first filterOptions, then scope.filters, then a default
        /// sentence. describeScopeOption gives index 0 the first hint whatever its text. Other
        /// options match keyword groups in order, so the first matching group wins.
        /// </summary>
        private static string BuildPiaScopeConfirmationScript()
        {
            // The open-state map comes from Object.create(null), so keys such as 'constructor'
            // cannot hit a prototype, and lookups go through hasOwnProperty.call. Section keys
            // join timestamp, message, index and title, so identical entries share one state. In
            // confirmPendingScopeOption, index -1 comes from the custom button. Empty input shows
            // the error and refocuses the field, and nothing is posted. The error is hidden first,
            // so each attempt clears the last one. Any other index falls back to options[0] when
            // it is out of range: index 5 with two options posts options[0]. The prompt falls back
            // to promptBox.value when originalPrompt is empty.
            return @"
    var pendingScopeConfirmation = null;
    var scopeConfirmationDetailsOpen = false;
    var taskActivityDetailsOpenState = Object.create(null);

    function normalizePendingScopeConfirmation(scope) {
      if (!scope || !scope.requiresConfirmation) {
        return null;
      }

      return scope;
    }

    function joinScopeValues(values) {
      const list = Array.isArray(values)
        ? values.map(value => String(value || '').trim()).filter(Boolean)
        : [];
      return list.length > 0 ? list.join('；') : '未明确';
    }

    function buildTaskActivitySectionKey(item, section, sectionIndex) {
      const message = String((item && item.message) || '').trim();
      const timestamp = String((item && item.timestamp) || '').trim();
      const title = String((section && section.title) || '').trim();
      return `${timestamp}|${message}|${sectionIndex}|${title}`;
    }

    function rememberTaskActivityDetails(details) {
      if (!details) {
        return;
      }
      if (details.classList && details.classList.contains('scopeConfirmDetails')) {
        scopeConfirmationDetailsOpen = !!details.open;
        return;
      }
      const key = details.getAttribute ? details.getAttribute('data-log-section-key') : '';
      if (key) {
        taskActivityDetailsOpenState[key] = !!details.open;
      }
    }

    function captureTaskActivityDetailsState() {
      if (!logsBox || !logsBox.querySelectorAll) {
        return;
      }
      logsBox.querySelectorAll('details.scopeConfirmDetails, details[data-log-section-key]').forEach(details => {
        rememberTaskActivityDetails(details);
      });
    }

    function isTaskActivitySectionOpen(key, defaultOpen) {
      if (key && Object.prototype.hasOwnProperty.call(taskActivityDetailsOpenState, key)) {
        return !!taskActivityDetailsOpenState[key];
      }
      return !!defaultOpen;
    }

    function toggleTaskActivityDetailsFromSummary(summary) {
      const details = summary && summary.closest ? summary.closest('details') : null;
      if (!details) {
        return false;
      }
      details.open = !details.open;
      rememberTaskActivityDetails(details);
      return true;
    }

    function buildScopeDetailsText(scope) {
      const lines = [];
      const joins = joinScopeValues(scope.joins);
      const groups = joinScopeValues(scope.groups);
      const metrics = joinScopeValues(scope.metrics);
      const excluded = joinScopeValues(scope.excludedTables);
      const warnings = joinScopeValues(scope.warnings);
      if (joins !== '未明确') {
        lines.push('关联键: ' + joins);
      }
      if (groups !== '未明确') {
        lines.push('分组字段: ' + groups);
      }
      if (metrics !== '未明确') {
        lines.push('指标字段: ' + metrics);
      }
      if (excluded !== '未明确') {
        lines.push('排除的表: ' + excluded);
      }
      if (warnings !== '未明确') {
        lines.push('提示: ' + warnings);
      }
      return lines.join('\n') || '无更多需要确认的信息。';
    }

    function normalizeScopeFilterOptions(scope) {
      const list = Array.isArray(scope && scope.filterOptions)
        ? scope.filterOptions.map(value => String(value || '').trim()).filter(Boolean)
        : [];
      if (list.length > 0) {
        return list;
      }
      const fallback = String((scope && scope.filters) || '').trim();
      return [fallback || '按上方识别到的统计口径准确执行'];
    }

    function describeScopeOption(option, index) {
      const text = String(option || '');
      if (index === 0 || text.indexOf('全部') >= 0 || text.indexOf('不过滤') >= 0 || text.indexOf('不增加过滤') >= 0) {
        return '保持用户原始口径，不额外排除记录；适合没有明确过滤要求时。';
      }
      if (text.indexOf('已完成') >= 0 || text.indexOf('已通过') >= 0 || text.indexOf('有效') >= 0) {
        return '会减少参与统计的记录，可能改变订单数、销售额、毛利和占比。';
      }
      if (text.indexOf('排除') >= 0 || text.indexOf('取消') >= 0 || text.indexOf('作废') >= 0 || text.indexOf('退款') >= 0) {
        return '会剔除疑似无效记录，适合用户明确不想统计取消或退款数据时。';
      }
      return '按该条件执行，本次结果会以此为准。';
    }

    function isConfirmedScopeLogItem(item, detailText) {
      const message = String((item && item.message) || '').trim();
      const detail = String(detailText || '').trim();
      return message.indexOf('统计口径已确认') >= 0 ||
        (detail.indexOf('源数据表') >= 0 && detail.indexOf('过滤条件') >= 0);
    }

    function renderConfirmedScopeDetail(detailText) {
      const detail = String(detailText || '').trim();
      const lines = detail.split(/\r?\n/).map(line => line.trim()).filter(Boolean);
      const summary = lines.length > 0 ? lines[0] : '用户已确认的计算口径';
      return `<details class='confirmedScopeDetails'>
        <summary>
          <span>用户已确认的计算口径</span>
          <span class='confirmedScopeSummary'>${escapeHtml(summary)}</span>
        </summary>
        <div class='confirmedScopeBody'>${escapeHtml(detail)}</div>
      </details>`;
    }

    function renderScopeConfirmationCard(scope) {
      const filterOptions = normalizeScopeFilterOptions(scope);
      const hasFilterChoices = filterOptions.length > 1;
      const optionsHtml = filterOptions.map((option, index) => {
        const optionHint = describeScopeOption(option, index);
        const badge = index === 0 ? `<span class='scopeOptionBadge'>推荐</span>` : `<span class='scopeOptionBadge neutral'>可选</span>`;
        return `<button class='scopeOption' type='button' data-scope-option-index='${index}' title='${escapeHtml(optionHint)}'>
          <span class='scopeOptionNumber'>${index + 1}</span>
          <span class='scopeOptionBody'>
            <span class='scopeOptionTitle'>${escapeHtml(option)}</span>
          </span>
          ${badge}
        </button>`;
      }).join('') + `<div class='scopeOption scopeOptionCustomCard' title='如需按其他条件执行，请输入后确认。'>
          <span class='scopeOptionNumber'>+</span>
          <span class='scopeOptionBody'>
            <span class='scopeOptionTitle'>其他（手动输入条件）</span>
          </span>
          <span class='scopeOptionBadge neutral'>自定义</span>
          <div class='scopeCustomInputRow'>
            <input class='scopeCustomInput' type='text' data-scope-custom-input placeholder='例如：仅统计订单状态=已完成'>
            <button class='scopeConfirmPrimary scopeCustomConfirm' type='button' data-scope-option-index='-1'>按此执行</button>
          </div>
          <div class='scopeCustomError' data-scope-custom-error hidden>请先输入要执行的条件。</div>
        </div>`;
      const questionText = '请选择';
      const questionHintText = hasFilterChoices
        ? '以下条件会影响统计结果，请选择一项执行。选项说明可将鼠标移到选项上查看。'
        : '可直接选择已识别口径执行；如不满足需求，可在“其他”中输入条件。';
      const introText = '请确认以下统计信息是否正确。确认后，系统会按你选择的条件继续执行。';
      const details = buildScopeDetailsText(scope);
      return `<div class='logItem scopeConfirmItem'>
        <div class='scopeConfirmHead'>
          <span>确认统计口径</span>
          <span class='scopeConfirmRisk'>${escapeHtml(scope.riskLevel || '高风险')}</span>
        </div>
        <div class='scopeConfirmIntro'>${escapeHtml(introText)}</div>
        <div class='scopeFacts'>
          <div class='scopeFact'><span class='scopeFactLabel'>任务类型</span><span class='scopeFactValue'>${escapeHtml(scope.taskType || '统计分析')}</span></div>
          <div class='scopeFact'><span class='scopeFactLabel'>源数据表</span><span class='scopeFactValue' title='${escapeHtml(joinScopeValues(scope.sourceTables))}'>${escapeHtml(joinScopeValues(scope.sourceTables))}</span></div>
          <div class='scopeFact'><span class='scopeFactLabel'>关联键</span><span class='scopeFactValue' title='${escapeHtml(joinScopeValues(scope.joins))}'>${escapeHtml(joinScopeValues(scope.joins))}</span></div>
        </div>
        <div class='scopeQuestion'>${questionText}</div>
        <div class='scopeConfirmIntro'>${escapeHtml(questionHintText)}</div>
        <div class='scopeOptions'>${optionsHtml}</div>
        <details class='scopeConfirmDetails' ${scopeConfirmationDetailsOpen ? 'open' : ''}>
          <summary>查看已识别的更多口径</summary>
          <div class='scopeConfirmDetailsBody'>${escapeHtml(details)}</div>
        </details>
        <div class='scopeConfirmActions'>
          <button class='tiny' type='button' data-scope-cancel='true'>取消</button>
        </div>
      </div>`;
    }

    function confirmPendingScopeOption(index) {
      const scope = pendingScopeConfirmation;
      if (!scope) {
        return;
      }

      const options = normalizeScopeFilterOptions(scope);
      const customInput = logsBox && logsBox.querySelector ? logsBox.querySelector('[data-scope-custom-input]') : null;
      const customError = logsBox && logsBox.querySelector ? logsBox.querySelector('[data-scope-custom-error]') : null;
      let selectedFilterText = '';
      if (customError) {
        customError.hidden = true;
      }

      if (index === -1) {
        selectedFilterText = String((customInput && customInput.value) || '').trim();
        if (!selectedFilterText) {
          if (customError) {
            customError.hidden = false;
          }
          if (customInput && customInput.focus) {
            customInput.focus();
          }
          return;
        }
      } else {
        selectedFilterText = options[index] || options[0] || '';
      }
      post({
        type: 'generate',
        prompt: scope.originalPrompt || promptBox.value || '',
        autoRunEnabled: !!autoRunToggle.checked,
        scopeConfirmed: true,
        scopeConfirmationId: scope.confirmationId || '',
        selectedFilterText: selectedFilterText
      });
    }";
        }
    }
}
