/*
 * Supplies the support-feedback dialog for a task pane web view as string fragments: CSS, HTML for
 * a trigger button and a modal overlay, and JavaScript that declares element handles, keeps dialog
 * state and wires events. The element script must run before the state and event scripts in the
 * same scope, because those refer to its constants, and the event script calls functions that the
 * state script defines. The dialog sends 'supportCreate' and 'supportOpenContact' messages through
 * post and takes state objects back through renderPiaSupportState. Other builders return small SVG
 * icons, a backup-file button renderer and compact toolbar styling; every builder is static and
 * returns a fixed string.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Styles the support button, its unread badge and the modal dialog; the selectors match
        /// the ids and classes used by the two markup builders below.
        /// </summary>
        private static string BuildPiaSupportCss()
        {
            // The overlay sets display: flex, which outranks the browser's default hiding of
            // elements that carry the hidden attribute, so the [hidden] rule with !important is
            // what actually hides the overlay when the script sets hidden = true. The badge is
            // absolutely placed 5px beyond the button's top-right corner, which works because the
            // button is position: relative. At 620px wide or less the dialog narrows to the
            // viewport width minus 18px.
            return
@"
    #piaSupportButton {
      position: relative;
    }
    #piaSupportButton svg {
      width: 15px;
      height: 15px;
      stroke: currentColor;
      stroke-width: 2;
      stroke-linecap: round;
      stroke-linejoin: round;
      fill: none;
    }
    .piaSupportBadge {
      position: absolute;
      top: -5px;
      right: -5px;
      min-width: 15px;
      height: 15px;
      padding: 0 4px;
      border-radius: 999px;
      background: #dc2626;
      color: #fff;
      font-size: 10px;
      line-height: 15px;
      font-weight: 700;
      box-shadow: 0 0 0 1px rgba(12, 18, 26, 0.9);
    }
    .piaSupportOverlay {
      position: fixed;
      inset: 0;
      z-index: 60;
      display: flex;
      align-items: flex-start;
      justify-content: center;
      padding: 42px 14px 14px;
      background: rgba(15, 23, 42, 0.24);
      backdrop-filter: blur(6px);
    }
    .piaSupportOverlay[hidden] {
      display: none !important;
    }
    .piaSupportDialog {
      width: min(520px, calc(100vw - 28px));
      max-height: calc(100vh - 56px);
      display: grid;
      grid-template-rows: auto minmax(0, auto);
      border: 1px solid #d8e4ef;
      border-radius: 8px;
      background: #f8fbff;
      color: #172033;
      box-shadow: 0 22px 60px rgba(15, 23, 42, 0.22);
      overflow: hidden;
    }
    .piaSupportHeader {
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 10px;
      padding: 10px 12px;
      border-bottom: 1px solid #dfe8f2;
      background: #ffffff;
    }
    .piaSupportTitle {
      font-size: 14px;
      font-weight: 700;
      color: #102033;
    }
    .piaSupportClose {
      width: 28px;
      min-width: 28px;
      height: 28px;
      padding: 0;
      border-radius: 6px;
    }
    .piaSupportHeaderActions {
      display: flex;
      align-items: center;
      gap: 8px;
    }
    .piaSupportContactButton {
      width: auto;
      min-width: 72px;
      height: 28px;
      border-color: #cbd7e3;
      background: #ffffff;
      color: #2563eb;
      font-weight: 650;
    }
    .piaSupportBody {
      min-height: 0;
      display: grid;
      grid-template-columns: minmax(0, 1fr);
      gap: 0;
    }
    .piaSupportCompose {
      min-height: 0;
      padding: 12px;
      overflow: auto;
    }
    .piaSupportCompose {
      display: grid;
      grid-template-rows: auto auto auto auto auto auto;
      gap: 9px;
      background: #f4f8fc;
    }
    .piaSupportFieldLabel {
      display: block;
      margin-bottom: 5px;
      color: #43556a;
      font-size: 11px;
      font-weight: 600;
    }
    #piaSupportCategory {
      width: 100%;
      min-width: 0;
      border-radius: 6px;
      background-position: center center, calc(100% - 15px) 12px, calc(100% - 10px) 12px;
    }
    #piaSupportBodyText {
      min-height: 132px;
      padding: 8px;
      border-radius: 6px;
      background: #ffffff;
      border-color: #cbd7e3;
      color: #172033;
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
      font-size: 12px;
      line-height: 1.45;
      resize: none;
    }
    .piaSupportPasteZone {
      min-height: 42px;
      display: flex;
      align-items: center;
      justify-content: center;
      padding: 7px 8px;
      border: 1px dashed #adc0d2;
      border-radius: 6px;
      color: #60748a;
      background: #ffffff;
      font-size: 11px;
      text-align: center;
      cursor: text;
    }
    .piaSupportAttachmentList {
      display: flex;
      flex-wrap: wrap;
      gap: 5px;
      min-height: 24px;
    }
    .piaSupportAttachmentChip {
      display: inline-flex;
      align-items: center;
      gap: 5px;
      max-width: 100%;
      padding: 3px 6px;
      border: 1px solid #bfdbfe;
      border-radius: 999px;
      background: #e8f3ff;
      color: #1e3a8a;
      font-size: 11px;
    }
    .piaSupportAttachmentChip button {
      width: 16px;
      min-width: 16px;
      height: 16px;
      padding: 0;
      border: 0;
      background: transparent;
      color: inherit;
    }
    .piaSupportSubmit {
      width: 100%;
      border-color: #2f8a55;
      background: #14783d;
      font-weight: 700;
    }
    .piaSupportSubmit:hover:enabled {
      background: #116b36;
      border-color: #3dae68;
    }
    .piaSupportStatus {
      min-height: 17px;
      color: #2563eb;
      font-size: 11px;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    @media (max-width: 620px) {
      .piaSupportDialog {
        width: calc(100vw - 18px);
        max-height: calc(100vh - 56px);
      }
      .piaSupportBody {
        grid-template-columns: 1fr;
      }
      .piaSupportCompose {
        grid-template-rows: auto auto auto auto auto auto;
      }
    }";
        }

        /// <summary>
        /// Builds the toolbar button that opens the dialog; its id is the one the element script
        /// looks up and the one the compact CSS sizes to 28 by 28 pixels inside .rightActions.
        /// </summary>
        private static string BuildPiaSupportButtonMarkup()
        {
            // The SVG paths are stroked outlines with no fill; size and stroke come from the
            // #piaSupportButton svg rule, so the icon follows the button's text color.
            return
@"
          <button id='piaSupportButton' class='iconGhost' type='button' title='反馈/问题' aria-label='反馈/问题'>
            <svg viewBox='0 0 24 24' focusable='false' aria-hidden='true'>
              <path d='M21 15a4 4 0 0 1-4 4H8l-5 3V7a4 4 0 0 1 4-4h10a4 4 0 0 1 4 4z'></path>
              <path d='M8 9h8'></path>
              <path d='M8 13h5'></path>
            </svg>
          </button>";
        }

        /// <summary>
        /// Builds the modal overlay and its compose form, starting hidden so nothing shows until
        /// the button's click handler unhides it.
        /// </summary>
        private static string BuildPiaSupportMarkup()
        {
            // Every id here is one the element script looks up. The option values bug, suggestion,
            // question and other are what reaches the host as category in the supportCreate
            // message. The paste zone has tabindex 0 so it can take focus and therefore receive
            // paste events; the attachment list starts empty and is refilled by
            // renderPiaSupportAttachments.
            return
@"
  <div id='piaSupportOverlay' class='piaSupportOverlay' hidden>
    <div class='piaSupportDialog' role='dialog' aria-modal='true' aria-label='用户反馈/工单'>
      <div class='piaSupportHeader'>
        <div class='piaSupportTitle'>提交反馈工单</div>
        <div class='piaSupportHeaderActions'>
          <button id='piaSupportContactButton' class='piaSupportContactButton' type='button'>联系支持</button>
          <button id='piaSupportClose' class='piaSupportClose' type='button' title='关闭' aria-label='关闭'>×</button>
        </div>
      </div>
      <div class='piaSupportBody'>
        <div class='piaSupportCompose'>
          <div class='piaSupportTitle'>提交新反馈</div>
          <div>
            <label class='piaSupportFieldLabel' for='piaSupportCategory'>分类</label>
            <select id='piaSupportCategory'>
              <option value='bug'>BUG</option>
              <option value='suggestion'>建议</option>
              <option value='question'>咨询</option>
              <option value='other'>其他</option>
            </select>
          </div>
          <div>
            <label class='piaSupportFieldLabel' for='piaSupportBodyText'>描述</label>
            <textarea id='piaSupportBodyText' placeholder='请粘贴错误信息，或描述遇到的问题。'></textarea>
          </div>
          <div id='piaSupportPasteZone' class='piaSupportPasteZone' tabindex='0'>可在这里或文本框内粘贴截图，最多 3 张</div>
          <div id='piaSupportAttachmentList' class='piaSupportAttachmentList'></div>
          <button id='piaSupportSubmitButton' class='piaSupportSubmit' type='button'>提交反馈</button>
          <div id='piaSupportStatus' class='piaSupportStatus'></div>
        </div>
      </div>
    </div>
  </div>";
        }

        /// <summary>
        /// Declares one constant per support element; the state and event fragments refer to these
        /// names.
        /// </summary>
        private static string BuildPiaSupportElementScript()
        {
            // When an id is not found, the || fallback supplies a plain object with only the
            // members later code reads or calls, such as no-op addEventListener and focus, so the
            // later scripts run without throwing. For example, a missing category select yields
            // value 'bug', matching the submit handler's default, and a missing badge starts with
            // hidden true and empty text.
            return
@"
    const piaSupportButton = document.getElementById('piaSupportButton') || { disabled: false, addEventListener: function(){}, classList: { toggle: function(){} } };
    const piaSupportBadge = document.getElementById('piaSupportBadge') || { hidden: true, textContent: '' };
    const piaSupportOverlay = document.getElementById('piaSupportOverlay') || { hidden: true, addEventListener: function(){}, contains: function(){ return false; } };
    const piaSupportClose = document.getElementById('piaSupportClose') || { addEventListener: function(){} };
    const piaSupportContactButton = document.getElementById('piaSupportContactButton') || { addEventListener: function(){} };
    const piaSupportCategory = document.getElementById('piaSupportCategory') || { value: 'bug' };
    const piaSupportBodyText = document.getElementById('piaSupportBodyText') || { value: '', addEventListener: function(){}, focus: function(){} };
    const piaSupportPasteZone = document.getElementById('piaSupportPasteZone') || { addEventListener: function(){}, focus: function(){} };
    const piaSupportAttachmentList = document.getElementById('piaSupportAttachmentList') || { innerHTML: '', addEventListener: function(){} };
    const piaSupportSubmitButton = document.getElementById('piaSupportSubmitButton') || { disabled: false, addEventListener: function(){} };
    const piaSupportStatus = document.getElementById('piaSupportStatus') || { textContent: '' };";
        }

        /// <summary>
        /// Holds the dialog state and the render, validation and image-reading functions.
        /// piaSupportPendingCreate is set by the submit handler and cleared in
        /// renderPiaSupportState once a non-busy state arrives: a status containing 反馈已提交 also
        /// clears the body text and attachments, while one containing 失败 only drops the flag, so a
        /// failed submit keeps the draft. Unread counts are clamped at zero and shown as 99+ above
        /// 99, e.g. 150 shows 99+ and -3 hides the badge. The submit button is disabled while busy,
        /// or when the trimmed body is empty and no image is attached.
        /// </summary>
        private static string BuildPiaSupportScript()
        {
            // formatPiaSupportSize returns '' for 0 or missing sizes, rounds to whole KB with a
            // floor of 1 (300 bytes gives 1KB, 1536 gives 2KB) and switches to one-decimal MB from
            // 1,048,576 bytes (2,621,440 gives 2.5MB). readPiaSupportImageFile checks type, count,
            // per-file size and total size before reading: 4MB plus 4MB attached plus a new 3MB
            // image is 11MB and is refused. The read is asynchronous; on load only the text after
            // the data URL's first comma is kept as base64. Paste handling cancels the default
            // only when an image file is present, so plain text still pastes.
            return
@"
    let piaSupportState = { busy: false, tickets: [], selectedTicket: null, unreadCount: 0, status: '' };
    let piaSupportOpen = false;
    let piaSupportAttachments = [];
    let piaSupportPendingCreate = false;

    function formatPiaSupportSize(bytes) {
      const value = Number(bytes || 0);
      if (!value) return '';
      if (value >= 1024 * 1024) return (value / 1024 / 1024).toFixed(1) + 'MB';
      return Math.max(1, Math.round(value / 1024)) + 'KB';
    }

    function renderPiaSupportAttachments() {
      piaSupportAttachmentList.innerHTML = piaSupportAttachments.map((item, index) => {
        return `<span class='piaSupportAttachmentChip' title='${escapeHtml(item.fileName || '')}'>${escapeHtml(item.fileName || '截图')} ${escapeHtml(formatPiaSupportSize(item.sizeBytes))}<button type='button' data-support-attachment-remove='${index}' title='移除'>×</button></span>`;
      }).join('');
      updatePiaSupportButtons();
    }

    function updatePiaSupportButtons() {
      const busy = !!(piaSupportState && piaSupportState.busy);
      const hasBody = !!String(piaSupportBodyText.value || '').trim();
      const hasAttachments = piaSupportAttachments.length > 0;
      piaSupportSubmitButton.disabled = busy || (!hasBody && !hasAttachments);
      piaSupportButton.disabled = false;
    }

    function openPiaSupportDialog() {
      piaSupportOpen = true;
      piaSupportOverlay.hidden = false;
      piaSupportBodyText.focus();
    }

    function closePiaSupportDialog() {
      piaSupportOpen = false;
      piaSupportOverlay.hidden = true;
    }

    function renderPiaSupportState(state) {
      piaSupportState = state || {};
      const unread = Math.max(0, Number(piaSupportState.unreadCount || 0));
      piaSupportBadge.hidden = unread <= 0;
      piaSupportBadge.textContent = unread > 99 ? '99+' : String(unread);
      const statusText = String(piaSupportState.status || '');
      piaSupportStatus.textContent = statusText.indexOf('HTTP 404') >= 0
        ? '反馈接口尚未部署到当前服务器，请更新 Gateway 后再使用。'
        : statusText;
      if (!piaSupportState.busy && piaSupportPendingCreate && statusText.indexOf('反馈已提交') >= 0) {
        piaSupportBodyText.value = '';
        piaSupportAttachments = [];
        renderPiaSupportAttachments();
        piaSupportPendingCreate = false;
      } else if (!piaSupportState.busy && piaSupportPendingCreate && statusText.indexOf('失败') >= 0) {
        piaSupportPendingCreate = false;
      }

      updatePiaSupportButtons();
    }

    function readPiaSupportImageFile(file) {
      if (!file || !/^image\/(png|jpe?g|webp)$/i.test(file.type || '')) {
        piaSupportStatus.textContent = '只支持 png、jpg、webp 图片。';
        return;
      }
      if (piaSupportAttachments.length >= 3) {
        piaSupportStatus.textContent = '最多粘贴 3 张图片。';
        return;
      }
      if (file.size > 5 * 1024 * 1024) {
        piaSupportStatus.textContent = '单张图片不能超过 5MB。';
        return;
      }
      const totalSize = piaSupportAttachments.reduce((sum, item) => sum + Number(item.sizeBytes || 0), 0) + file.size;
      if (totalSize > 10 * 1024 * 1024) {
        piaSupportStatus.textContent = '图片总大小不能超过 10MB。';
        return;
      }
      const reader = new FileReader();
      reader.onload = () => {
        const dataUrl = String(reader.result || '');
        const comma = dataUrl.indexOf(',');
        piaSupportAttachments.push({
          fileName: file.name || ('support-' + (piaSupportAttachments.length + 1) + '.png'),
          mimeType: file.type || 'image/png',
          sizeBytes: file.size || 0,
          base64Data: comma >= 0 ? dataUrl.substring(comma + 1) : dataUrl
        });
        renderPiaSupportAttachments();
      };
      reader.readAsDataURL(file);
    }

    function handlePiaSupportPaste(event) {
      const items = event.clipboardData && event.clipboardData.items ? Array.from(event.clipboardData.items) : [];
      const imageItems = items.filter(item => item && item.kind === 'file' && /^image\//i.test(item.type || ''));
      if (imageItems.length === 0) {
        return;
      }
      event.preventDefault();
      imageItems.forEach(item => readPiaSupportImageFile(item.getAsFile()));
    }";
        }

        /// <summary>
        /// Binds the support elements to the functions above, so it must run after both the element
        /// and state fragments.
        /// </summary>
        private static string BuildPiaSupportEventScript()
        {
            // Mousedown on the overlay closes the dialog only when the target is the backdrop
            // itself, so presses inside the dialog are ignored. Remove buttons share one delegated
            // listener because chips are rebuilt through innerHTML on each render; the index is
            // parsed from data-support-attachment-remove, bounds-checked and spliced out, and
            // re-rendering renumbers the rest, e.g. removing index 0 of three turns the old 1 and
            // 2 into 0 and 1. Submit sets the pending flag before posting the trimmed body, the
            // category and the attachments array.
            return
@"
    piaSupportButton.addEventListener('click', () => {
      openPiaSupportDialog();
    });
    piaSupportClose.addEventListener('click', () => {
      closePiaSupportDialog();
    });
    piaSupportContactButton.addEventListener('click', () => {
      post({ type: 'supportOpenContact' });
    });
    piaSupportOverlay.addEventListener('mousedown', event => {
      if (event.target === piaSupportOverlay) {
        closePiaSupportDialog();
      }
    });
    piaSupportBodyText.addEventListener('input', updatePiaSupportButtons);
    piaSupportBodyText.addEventListener('paste', handlePiaSupportPaste);
    piaSupportPasteZone.addEventListener('paste', handlePiaSupportPaste);
    piaSupportPasteZone.addEventListener('click', () => {
      piaSupportBodyText.focus();
    });
    piaSupportAttachmentList.addEventListener('click', event => {
      const remove = event.target.closest('[data-support-attachment-remove]');
      if (!remove) {
        return;
      }
      const index = parseInt(remove.getAttribute('data-support-attachment-remove') || '-1', 10);
      if (!Number.isNaN(index) && index >= 0 && index < piaSupportAttachments.length) {
        piaSupportAttachments.splice(index, 1);
        renderPiaSupportAttachments();
      }
    });
    piaSupportSubmitButton.addEventListener('click', () => {
      const body = String(piaSupportBodyText.value || '').trim();
      piaSupportPendingCreate = true;
      post({
        type: 'supportCreate',
        category: piaSupportCategory.value || 'bug',
        body: body,
        attachments: piaSupportAttachments
      });
    });";
        }

        /// <summary>
        /// Returns inline SVG of two overlapping rounded outlines; it sets no size or stroke
        /// itself, so surrounding rules such as .hoverTools .mini svg decide its look.
        /// </summary>
        private static string BuildPiaCopyMiniIconSvg()
        {
            return "<svg viewBox='0 0 24 24' aria-hidden='true' focusable='false'><rect x='8' y='8' width='11' height='11' rx='2'></rect><path d='M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1'></path></svg>";
        }

        /// <summary>
        /// Returns inline SVG of a bulb outline; unlike the other icons here it carries the
        /// intentBulbIcon class, giving styles a hook to target it.
        /// </summary>
        private static string BuildPiaIntentBulbIconSvg()
        {
            return "<svg class='intentBulbIcon' viewBox='0 0 24 24' aria-hidden='true' focusable='false'><path d='M9 18h6'></path><path d='M10 21h4'></path><path d='M8.8 15.2c-.7-.9-1.8-2.1-1.8-4.2a5 5 0 1 1 10 0c0 2.1-1.1 3.3-1.8 4.2-.5.6-.7 1-.7 1.6H9.5c0-.6-.2-1-.7-1.6z'></path></svg>";
        }

        /// <summary>
        /// Returns inline SVG of a bent arrow drawn from two stroked paths, with no size or stroke
        /// set here.
        /// </summary>
        private static string BuildPiaInsertMiniIconSvg()
        {
            return "<svg viewBox='0 0 24 24' aria-hidden='true' focusable='false'><path d='M9 10 4 15l5 5'></path><path d='M20 4v7a4 4 0 0 1-4 4H4'></path></svg>";
        }

        /// <summary>
        /// Styles the backup-file button emitted by renderPiaPathAction: full width, left-aligned
        /// and green-tinted, with the name kept to one line.
        /// </summary>
        private static string BuildPiaPathActionCss()
        {
            // flex: 1 1 auto with min-width: 0 lets the name span shrink below its text width,
            // which text-overflow needs in order to show the ellipsis. The verb and path classes
            // are hidden outright, so only the name is visible even where markup includes them.
            // Text color reads the --text variable, falling back to a fixed color when it is
            // undefined.
            return
@"
    .piaPathAction {
      width: 100%;
      height: auto;
      min-height: 28px;
      display: flex;
      align-items: center;
      margin-top: 8px;
      padding: 6px 8px;
      text-align: left;
      border-color: rgba(41, 126, 92, 0.36);
      background: rgba(34, 197, 94, 0.10);
      color: var(--text, #172033);
    }
    .piaPathAction:hover:enabled {
      border-color: rgba(34, 197, 94, 0.56);
      background: rgba(34, 197, 94, 0.16);
      color: var(--text, #172033);
      transform: none;
    }
    .piaPathActionName {
      min-width: 0;
      flex: 1 1 auto;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      font-weight: 700;
    }
    .piaPathActionVerb,
    .piaPathActionPath {
      display: none;
    }";
        }

        /// <summary>
        /// Turns an item's actionPath into a button that shows a file name and carries the full
        /// path in data-open-path; items with no path render as ''.
        /// </summary>
        private static string BuildPiaPathActionScript()
        {
            // piaFileNameFromPath splits on runs of backslashes or slashes and keeps the last
            // piece, and piaBackupDisplayNameFromPath drops a leading pia_ in any letter case, so
            // C:\bak\pia_Report.xlsx shows Report.xlsx. A path ending in a separator leaves an
            // empty last piece, both helpers give '', and the name falls back to the whole path.
            // The tooltip prefix comes from piaUiText when that is a function, otherwise from the
            // Chinese default. Path, name and tooltip pass through escapeHtml before going into
            // attributes or text.
            return
@"
    function piaFileNameFromPath(path) {
      const value = String(path || '').trim();
      if (!value) return '';
      const parts = value.split(/[\\/]+/);
      return parts.length ? parts[parts.length - 1] : value;
    }
    function piaBackupDisplayNameFromPath(path) {
      const fileName = piaFileNameFromPath(path);
      if (!fileName) return '';
      return fileName.replace(/^pia_/i, '');
    }
    function renderPiaPathAction(item) {
      const path = String((item && item.actionPath) || '').trim();
      if (!path) return '';
      const name = piaBackupDisplayNameFromPath(path) || piaFileNameFromPath(path) || path;
      const tooltip = (typeof piaUiText === 'function' ? piaUiText('备份文件 ', 'Backup file ') : '备份文件 ') + name;
      return `<button class='piaPathAction' type='button' data-open-path='${escapeHtml(path)}' title='${escapeHtml(tooltip)}'>
        <span class='piaPathActionName'>${escapeHtml(name)}</span>
      </button>`;
    }";
        }

        /// <summary>
        /// Tightens the toolbar layout: fixed-width model and thinking selects, square transparent
        /// icon buttons, developer-mode-only controls and hover-revealed task tools.
        /// </summary>
        private static string BuildPiaCompactControlCss()
        {
            // Both selects are 118px wide, dropping to 108px and 112px when the viewport is at
            // most 420px, with the thinking control's flex basis following. Rows use nowrap with
            // min-width 0 on the flexible parts so they shrink rather than wrap. modelTestEntry
            // buttons and the plan-mode and stream-diagnostics controls display only while body
            // has developer-mode-active. Task activity hover tools stay transparent and ignore
            // pointer events until the pane is hovered or holds focus. Feedback log items reserve
            // 104px on the right for absolutely placed feedback actions, except business
            // summaries, which place them statically below.
            return
@"
    #modelSelect {
      width: 118px;
      min-width: 118px;
      max-width: 32vw;
      font-size: 12px;
      padding-left: 9px;
      padding-right: 24px;
      background-position:
        center center,
        calc(100% - 13px) 12px,
        calc(100% - 8px) 12px;
    }
    #modelSelect option {
      font-size: 13px;
    }
    #thinkingMode {
      width: 118px;
      min-width: 118px;
      max-width: 40vw;
      font-size: 11px;
      padding-left: 9px;
      padding-right: 24px;
      background-position:
        center center,
        calc(100% - 13px) 12px,
        calc(100% - 8px) 12px;
    }
    .thinkingModeControl {
      flex: 0 0 118px;
      min-width: 118px;
    }
    .thinkingModeControl #thinkingMode {
      width: 118px;
      min-width: 118px;
    }
    @media (max-width: 420px) {
      #modelSelect {
        width: 108px;
        min-width: 108px;
      }
      #thinkingMode {
        width: 112px;
        min-width: 112px;
      }
      .thinkingModeControl {
        flex-basis: 112px;
        min-width: 112px;
      }
      .thinkingModeControl #thinkingMode {
        width: 112px;
        min-width: 112px;
      }
    }
    .promptActionsRow,
    .leftActions {
      gap: 5px;
    }
    .promptActionsRow {
      flex-wrap: nowrap;
    }
    .leftActions {
      flex: 1 1 auto;
      min-width: 0;
      flex-wrap: nowrap;
    }
    .modelStrategyRow {
      gap: 4px;
      flex: 1 1 auto;
      min-width: 0;
      flex-wrap: nowrap;
    }
    .rightActions {
      gap: 3px;
      flex: 0 0 auto;
    }
    .rightActions #piaChooseImage,
    .rightActions #piaSupportButton,
    .rightActions #speechHoldButton,
    .rightActions #historyToggle,
    .rightActions #settingsToggle,
    .rightActions #generate {
      width: 28px;
      min-width: 28px;
      height: 28px;
      padding: 0;
    }
    #speechHoldButton::after,
    #speechHoldButton.speechReady::after,
    #speechHoldButton.recording::after {
      content: none !important;
      display: none !important;
    }
    body.developer-mode-active button.modelTestEntry {
      display: inline-flex !important;
      align-items: center;
      justify-content: center;
    }
    body:not(.developer-mode-active) button.modelTestEntry,
    body:not(.developer-mode-active) .piaPlanModePlus,
    body:not(.developer-mode-active) .piaStreamDiagnosticsButton,
    body:not(.developer-mode-active) .piaPlanModePanel {
      display: none !important;
    }
    #taskActivityRepairMini {
      display: none !important;
    }
    #taskActivityCopyMini,
    #taskActivityInsertMini {
      display: none !important;
    }
    .hoverTools.taskActivityTools {
      opacity: 0;
      pointer-events: none;
    }
    .taskActivityPane:hover .hoverTools.taskActivityTools,
    .taskActivityPane:focus-within .hoverTools.taskActivityTools {
      opacity: 1;
      pointer-events: auto;
    }
    .rightActions #piaChooseImage,
    .rightActions #piaSupportButton,
    .rightActions #speechHoldButton,
    .rightActions #historyToggle,
    .rightActions #settingsToggle,
    .hoverTools .mini,
    .logHoverActions .mini,
    .resultFeedbackButton {
      border-color: transparent;
      background: transparent;
      box-shadow: none;
      color: var(--muted-strong, #334155);
      -webkit-text-fill-color: currentColor;
    }
    .rightActions #piaChooseImage:hover:enabled,
    .rightActions #piaSupportButton:hover:enabled,
    .rightActions #speechHoldButton:hover:enabled,
    .rightActions #historyToggle:hover:enabled,
    .rightActions #settingsToggle:hover:enabled,
    .hoverTools .mini:hover:enabled,
    .logHoverActions .mini:hover:enabled,
    .resultFeedbackButton:hover:enabled {
      border-color: transparent;
      background: transparent;
      box-shadow: none;
      color: var(--pia-primary-hover, #1d4ed8);
      -webkit-text-fill-color: currentColor;
      transform: none;
    }
    .rightActions #piaChooseImage svg,
    .rightActions #piaSupportButton svg,
    .rightActions #speechHoldButton svg,
    .rightActions #settingsToggle svg,
    .hoverTools .mini svg,
    .logHoverActions .mini svg,
    .resultFeedbackButton svg {
      stroke: currentColor;
      fill: none;
    }
    .logHoverActions .mini,
    .resultFeedbackButton {
      border-radius: 0;
      color: #64748b;
      -webkit-text-fill-color: #64748b;
    }
    .logItem.logItemFeedback {
      padding-right: 104px;
    }
    .logItem.logItemFeedback .resultFeedbackActions {
      position: absolute;
      top: 6px;
      right: 58px;
      margin-top: 0;
      z-index: 3;
    }
    .logItem.logItemBusinessSummary.logItemFeedback {
      padding-right: 8px;
    }
    .logItem.logItemBusinessSummary .resultFeedbackActions {
      position: static;
      justify-content: flex-start;
      margin-top: 6px;
      margin-left: 0;
      z-index: auto;
    }
    .historyClock {
      width: 16px;
      height: 16px;
      border-width: 1.8px;
      box-sizing: border-box;
    }
    .historyClock::before {
      left: 50%;
      top: 50%;
      width: 1.7px;
      height: 5px;
      transform: translate(-50%, -100%);
      transform-origin: center bottom;
    }
    .historyClock::after {
      left: 50%;
      top: 50%;
      width: 4px;
      height: 1.7px;
      transform: translate(0, -50%);
      transform-origin: left center;
    }";
        }
    }
}
