/*
 * Builds fixed CSS and JavaScript fragments as C# verbatim strings, each returned by a stateless
 * static method for placement into the task pane's web page. The theme script maps loose theme
 * names to canonical keys, stamps the result on the body's data-theme attribute, syncs the theme
 * select and swatch buttons, and can mark the setting dirty or post it for saving. Two small style
 * blocks tune the task activity area and the speech button indicator and hide the bot stage. The
 * upward-select style and script wrap the modelSelect and thinkingMode selects in a custom button
 * whose menu opens above it.
 */
using System;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        /// <summary>
        /// The returned functions chain in one direction: setPiaPageTheme calls applyPiaPageTheme,
        /// which calls updatePiaPageThemeControls, so the theme passes through
        /// normalizePiaPageTheme before it is stored or shown. Normalizing trims and lowercases its
        /// input, so ' Light-Green' becomes 'light-green' and maps to 'excel_light_green'; null, an
        /// empty value or any unknown name falls to 'simple'. The script also uses pageThemeSelect,
        /// themeSwatchGroup, pageThemeDirty, post and updateButtons from the page, so those names
        /// must exist before setPiaPageTheme runs.
        /// </summary>
        private static string BuildPiaPageThemeScript()
        {
            // getPiaPageThemeLabel returns a fixed display label for each canonical key, and the
            // 'simple' label for anything unrecognised. updatePiaPageThemeControls writes the
            // select's value only when it differs. The swatch pass runs only if the group exists
            // and supports querySelectorAll. Each element with data-theme-value is compared after
            // normalizing, so a swatch tagged 'blue' is marked active when the theme is
            // 'deep_blue'. Its tooltip and aria-label become 'label: desc', or just the label when
            // data-theme-desc is empty, and data-theme-label, if present, overrides the computed
            // label. markDirty and persistImmediately act independently, and updateButtons runs in
            // every case.
            return @"
    function normalizePiaPageTheme(theme) {
      const value = String(theme || '').trim().toLowerCase();
      if (value === 'excel_light_green' || value === 'excel-light-green' || value === 'excel_light' || value === 'light_green' || value === 'light-green') {
        return 'excel_light_green';
      }
      if (value === 'excel_green' || value === 'excel-green' || value === 'excelgreen') {
        return 'excel_green';
      }
      if (value === 'glass_clear' || value === 'glass-clear' || value === 'clear_glass' || value === 'clear-glass' || value === 'transparent_glass' || value === 'transparent-glass' || value === 'frosted_glass' || value === 'frosted-glass') {
        return 'glass_clear';
      }
      if (value === 'glass_silver' || value === 'glass-silver' || value === 'silver_glass' || value === 'silver-glass') {
        return 'glass_silver';
      }
      if (value === 'glass_dark' || value === 'glass-dark' || value === 'dark_glass' || value === 'dark-glass') {
        return 'glass_dark';
      }
      if (value === 'deep_red' || value === 'deep-red' || value === 'red') {
        return 'deep_red';
      }
      if (value === 'deep_orange' || value === 'deep-orange' || value === 'orange') {
        return 'deep_orange';
      }
      if (value === 'deep_yellow' || value === 'deep-yellow' || value === 'yellow' || value === 'gold') {
        return 'deep_yellow';
      }
      if (value === 'deep_blue' || value === 'deep-blue' || value === 'blue') {
        return 'deep_blue';
      }
      return 'simple';
    }

    function getPiaPageThemeLabel(theme) {
      const normalized = normalizePiaPageTheme(theme);
      if (normalized === 'excel_light_green') {
        return '淡绿';
      }
      if (normalized === 'excel_green') {
        return 'Excel 绿';
      }
      if (normalized === 'glass_clear') {
        return '透明玻璃';
      }
      if (normalized === 'glass_silver') {
        return '银白玻璃';
      }
      if (normalized === 'glass_dark') {
        return '深色玻璃';
      }
      if (normalized === 'deep_red') {
        return '深红';
      }
      if (normalized === 'deep_orange') {
        return '深橙';
      }
      if (normalized === 'deep_yellow') {
        return '深黄';
      }
      if (normalized === 'deep_blue') {
        return '深蓝';
      }
      return '简洁';
    }

    function updatePiaPageThemeControls(theme) {
      const normalized = normalizePiaPageTheme(theme);
      if (pageThemeSelect && pageThemeSelect.value !== normalized) {
        pageThemeSelect.value = normalized;
      }
      if (themeSwatchGroup && themeSwatchGroup.querySelectorAll) {
        const dots = themeSwatchGroup.querySelectorAll('[data-theme-value]');
        dots.forEach(dot => {
          const selected = normalizePiaPageTheme(dot.getAttribute('data-theme-value')) === normalized;
          const label = dot.getAttribute('data-theme-label') || getPiaPageThemeLabel(dot.getAttribute('data-theme-value'));
          const desc = dot.getAttribute('data-theme-desc') || '';
          dot.classList.toggle('active', selected);
          dot.setAttribute('aria-pressed', selected ? 'true' : 'false');
          dot.setAttribute('title', desc ? (label + ': ' + desc) : label);
          dot.setAttribute('aria-label', desc ? (label + ': ' + desc) : label);
        });
        themeSwatchGroup.setAttribute('title', '界面风格: ' + getPiaPageThemeLabel(normalized));
      }
    }

    function applyPiaPageTheme(theme) {
      const normalized = normalizePiaPageTheme(theme);
      if (document.body) {
        document.body.setAttribute('data-theme', normalized);
      }
      updatePiaPageThemeControls(normalized);
      return normalized;
    }

    function setPiaPageTheme(theme, markDirty, persistImmediately) {
      const normalized = applyPiaPageTheme(theme);
      if (markDirty) {
        pageThemeDirty = true;
      }
      if (persistImmediately) {
        post({ type: 'saveSettings', pageTheme: normalized });
      }
      updateButtons();
      return normalized;
    }";
        }

        /// <summary>
        /// Returns styles for the task activity pane and the speech hold button. The pane gets
        /// position: relative so its absolutely placed ::before badge anchors to it, although that
        /// badge stays display: none. The log head time, the two audit mini elements and the speech
        /// status text are hidden. The .speechStatus rule uses !important so no other display rule
        /// can show it. Hovering the pane makes its hover tools visible and clickable.
        /// </summary>
        private static string BuildTaskActivityRegionCss()
        {
            // The speech indicator is a 6px ::after dot in the button's top-right corner, at
            // opacity 0 by default; the button's position: relative is what anchors it. The
            // speechReady class shows the dot blue at 0.9 opacity, and the recording class shows
            // it red at full opacity, with 120ms fades between the states. Both rules have equal
            // specificity, so when both classes are present the recording rule wins because it
            // comes later.
            return @"
    .taskActivityPane {
      min-height: 0;
      position: relative;
    }
    .taskActivityPane::before {
      content: '';
      display: none;
      position: absolute;
      left: 10px;
      top: 7px;
      z-index: 2;
      color: #718094;
      font-size: 11px;
      letter-spacing: 0;
      pointer-events: none;
    }
    .taskActivityList {
      padding-top: 8px;
    }
    .taskActivityPane:hover .hoverTools.taskActivityTools {
      opacity: 1;
      pointer-events: auto;
    }
    .logHead .time {
      display: none;
    }
    #logsAuditMini,
    #taskActivityAuditMini {
      display: none;
    }
    .speechStatus {
      display: none !important;
    }
    #speechHoldButton {
      position: relative;
    }
    #speechHoldButton::after {
      content: '';
      position: absolute;
      right: 2px;
      top: 2px;
      width: 6px;
      height: 6px;
      border-radius: 50%;
      background: #5b6d80;
      opacity: 0;
      box-shadow: 0 0 0 1px rgba(9, 14, 20, 0.78);
      transition: opacity 120ms ease, background 120ms ease, box-shadow 120ms ease;
    }
    #speechHoldButton.speechReady::after {
      opacity: 0.9;
      background: #4f83c7;
      box-shadow: 0 0 0 1px rgba(9, 14, 20, 0.78), 0 0 8px rgba(79, 131, 199, 0.38);
    }
    #speechHoldButton.recording::after {
      opacity: 1;
      background: #f87171;
      box-shadow: 0 0 0 1px rgba(9, 14, 20, 0.78), 0 0 10px rgba(248, 113, 113, 0.62);
    }";
        }

        /// <summary>
        /// Returns a single rule that keeps the .botStage region hidden; !important lets it
        /// override any display value set for that element elsewhere.
        /// </summary>
        private static string BuildLegacyWorkBotSpaceReleaseCss()
        {
            // Only the display property of elements with the botStage class is affected, so their
            // markup and other styling rules stay in the document.
            return @"
    /* 旧的电脑前工作人动效保留在 .botStage/.workBot 相关代码中；当前隐藏该区域。 */
    .botStage {
      display: none !important;
    }";
        }

        // The selected model and the strategy share the upward dropdown presentation.
        private static string BuildPiaUpwardSelectCss()
        {
            // The native select is not removed but shrunk to 1px, made transparent and given
            // pointer-events: none, so it keeps its value, options and change events while the
            // custom button takes its place. Both hosts are 118px wide, narrowing to 108px for the
            // model select and 112px for the strategy select when the viewport is at most 420px.
            // The arrow is a CSS triangle: transparent side borders plus a solid bottom border
            // draw an upward tip, matching a menu that opens above. The menu is position: fixed
            // with a very high z-index and stays display: none until the script adds the open
            // class.
            return @"
    .piaNativeSelectHidden {
      position: absolute !important;
      left: 0 !important;
      top: 0 !important;
      width: 1px !important;
      height: 1px !important;
      min-width: 1px !important;
      max-width: 1px !important;
      opacity: 0 !important;
      pointer-events: none !important;
      tab-index: -1;
    }
    .piaUpSelectHost {
      position: relative;
      display: inline-flex;
      align-items: stretch;
      min-width: 0;
      flex: 0 0 auto;
    }
    .piaUpSelectHost.modelSelect {
      width: 118px;
      min-width: 118px;
    }
    .piaUpSelectHost.thinkingMode {
      width: 118px;
      min-width: 118px;
    }
    .thinkingModeControl .piaUpSelectHost.thinkingMode {
      width: 118px;
      min-width: 118px;
    }
    .piaUpSelectButton {
      width: 100%;
      height: 30px;
      min-width: 0;
      display: inline-flex;
      align-items: center;
      justify-content: space-between;
      gap: 5px;
      padding: 0 10px;
      border-radius: 999px;
      border: 1px solid var(--pia-frame-border, rgba(119, 142, 166, 0.36));
      background: var(--glass-strong, rgba(255,255,255,0.92));
      color: var(--text, #172033);
      font-size: 12px;
      font-weight: 600;
      box-shadow: inset 0 0 0 1px rgba(255,255,255,0.42), 0 2px 8px rgba(30, 48, 75, 0.08);
      cursor: pointer;
      white-space: nowrap;
      overflow: hidden;
    }
    .piaUpSelectButton:hover:enabled {
      transform: none;
      border-color: var(--pia-primary-border-hover, rgba(37, 99, 235, 0.34));
      background: var(--accent-soft, rgba(37, 99, 235, 0.08));
      color: var(--text, #172033);
    }
    .piaUpSelectButton:disabled {
      opacity: 0.62;
      cursor: default;
    }
    .piaUpSelectLabel {
      min-width: 0;
      flex: 1 1 auto;
      overflow: hidden;
      text-overflow: ellipsis;
      text-align: left;
    }
    .piaUpSelectArrow {
      flex: 0 0 auto;
      width: 0;
      height: 0;
      border-left: 4px solid transparent;
      border-right: 4px solid transparent;
      border-bottom: 5px solid currentColor;
      opacity: 0.72;
    }
    .piaUpSelectMenu {
      position: fixed;
      z-index: 99999;
      display: none;
      max-height: 280px;
      overflow: auto;
      overscroll-behavior: contain;
      padding: 6px;
      border-radius: 8px;
      border: 1px solid var(--pia-frame-border, rgba(119, 142, 166, 0.34));
      background: var(--glass-strong, rgba(255, 255, 255, 0.98));
      color: var(--text, #172033);
      box-shadow: 0 18px 36px rgba(15, 23, 42, 0.20);
      backdrop-filter: blur(10px);
    }
    .piaUpSelectMenu.open {
      display: block;
    }
    .piaUpSelectGroup {
      padding: 5px 8px 3px;
      color: #64748b;
      font-size: 11px;
      font-weight: 700;
      line-height: 1.2;
    }
    .piaUpSelectOption {
      width: 100%;
      min-width: 0;
      height: 28px;
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 8px;
      padding: 0 8px;
      border: 0;
      border-radius: 6px;
      background: transparent;
      color: var(--text, #172033);
      box-shadow: none;
      font-size: 12px;
      font-weight: 500;
      text-align: left;
      cursor: pointer;
    }
    .piaUpSelectMenu.modelSelect .piaUpSelectOption {
      padding-left: 18px;
    }
    .piaUpSelectOption:hover:enabled {
      transform: none;
      background: var(--accent-soft, rgba(37, 99, 235, 0.08));
      color: var(--text, #172033);
    }
    .piaUpSelectOption.selected {
      background: var(--accent-soft, rgba(37, 99, 235, 0.12));
      color: var(--pia-primary-hover, #1d4ed8);
      font-weight: 700;
    }
    .piaUpSelectOptionText {
      min-width: 0;
      flex: 1 1 auto;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .piaUpSelectCheck {
      flex: 0 0 auto;
      color: var(--pia-primary-hover, #1d4ed8);
      font-weight: 800;
    }
    @media (max-width: 420px) {
      .piaUpSelectHost.modelSelect {
        width: 108px;
        min-width: 108px;
      }
      .piaUpSelectHost.thinkingMode,
      .thinkingModeControl .piaUpSelectHost.thinkingMode {
        width: 112px;
        min-width: 112px;
      }
    }";
        }

        /// <summary>
        /// Returns the script behind the custom selects. initializePiaUpwardSelects must run after
        /// the modelSelect and thinkingMode elements exist. A missing element is skipped, and the
        /// data-pia-upward-select marker makes a second enhancement of the same select do nothing.
        /// Only one menu is open at a time, tracked in piaUpwardSelectOpen: opening first closes
        /// every instance, and outside clicks, window resize and Escape close it, with Escape
        /// returning focus to its button. The script calls escapeHtml from the page for the labels,
        /// values and titles it inserts into menu markup.
        /// </summary>
        private static string BuildPiaUpwardSelectScript()
        {
            // A MutationObserver re-syncs the button whenever the select's options or attributes
            // change, and it re-renders an open menu. The menu is anchored by its bottom edge, so
            // it grows upward. For a model button at top 500, left 20, width 118 in a 400 by 600
            // window, width is min(388, max(118, 240)) = 240, max height is min(340, 488) = 340,
            // left is min(154, 20) = 20 and bottom is 600 - 500 + 5 = 105 pixels. Choosing an
            // option sets select.value and dispatches a bubbling change event. Model option text
            // drops a trailing ✓ or √ mark.
            return @"
    const piaUpwardSelectInstances = [];
    let piaUpwardSelectOpen = null;

    function initializePiaUpwardSelects() {
      enhancePiaUpwardSelect('modelSelect');
      enhancePiaUpwardSelect('thinkingMode');
      document.addEventListener('click', event => {
        if (!piaUpwardSelectOpen) {
          return;
        }
        if (piaUpwardSelectOpen.host.contains(event.target) || piaUpwardSelectOpen.menu.contains(event.target)) {
          return;
        }
        closePiaUpwardSelect(piaUpwardSelectOpen);
      });
      window.addEventListener('resize', closeAllPiaUpwardSelects);
      window.addEventListener('scroll', handlePiaUpwardSelectScroll, true);
      window.addEventListener('keydown', event => {
        if (event.key === 'Escape' && piaUpwardSelectOpen) {
          event.preventDefault();
          const openInstance = piaUpwardSelectOpen;
          closePiaUpwardSelect(openInstance);
          openInstance.button.focus();
        }
      });
    }

    function enhancePiaUpwardSelect(selectId) {
      const select = document.getElementById(selectId);
      if (!select || select.getAttribute('data-pia-upward-select') === '1') {
        return;
      }

      const host = document.createElement('span');
      host.className = 'piaUpSelectHost ' + selectId;
      select.parentNode.insertBefore(host, select);
      host.appendChild(select);
      select.setAttribute('data-pia-upward-select', '1');
      select.classList.add('piaNativeSelectHidden');
      select.tabIndex = -1;

      const button = document.createElement('button');
      button.type = 'button';
      button.className = 'piaUpSelectButton';
      button.setAttribute('aria-haspopup', 'listbox');
      button.innerHTML = '<span class=""piaUpSelectLabel""></span><span class=""piaUpSelectArrow""></span>';
      host.insertBefore(button, select);

      const menu = document.createElement('div');
      menu.className = 'piaUpSelectMenu ' + selectId;
      menu.setAttribute('role', 'listbox');
      document.body.appendChild(menu);

      const instance = { select, host, button, menu };
      piaUpwardSelectInstances.push(instance);

      button.addEventListener('click', event => {
        event.preventDefault();
        if (button.disabled) {
          return;
        }
        if (piaUpwardSelectOpen === instance) {
          closePiaUpwardSelect(instance);
        } else {
          openPiaUpwardSelect(instance);
        }
      });
      menu.addEventListener('wheel', event => {
        event.stopPropagation();
      });
      menu.addEventListener('pointerdown', event => {
        event.stopPropagation();
      });
      menu.addEventListener('mousedown', event => {
        event.stopPropagation();
      });
      menu.addEventListener('click', event => {
        event.stopPropagation();
      });
      select.addEventListener('change', () => syncPiaUpwardSelectButton(instance));
      const observer = new MutationObserver(() => {
        syncPiaUpwardSelectButton(instance);
        if (piaUpwardSelectOpen === instance) {
          renderPiaUpwardSelectMenu(instance);
          positionPiaUpwardSelectMenu(instance);
        }
      });
      observer.observe(select, { childList: true, subtree: true, characterData: true, attributes: true });
      syncPiaUpwardSelectButton(instance);
    }

    function syncPiaUpwardSelectButton(instance) {
      if (!instance || !instance.select || !instance.button) {
        return;
      }
      const selected = instance.select.selectedOptions && instance.select.selectedOptions.length
        ? instance.select.selectedOptions[0]
        : null;
      const label = instance.button.querySelector('.piaUpSelectLabel');
      const text = selected ? getPiaUpwardSelectOptionText(instance.select, selected) : '';
      label.textContent = text || (instance.select.id === 'thinkingMode' ? '策略' : '模型');
      instance.button.disabled = !!instance.select.disabled;
      instance.button.title = instance.select.title || '';
      if (instance.select.disabled && piaUpwardSelectOpen === instance) {
        closePiaUpwardSelect(instance);
      }
    }

    function openPiaUpwardSelect(instance) {
      closeAllPiaUpwardSelects();
      renderPiaUpwardSelectMenu(instance);
      positionPiaUpwardSelectMenu(instance);
      instance.menu.classList.add('open');
      instance.button.setAttribute('aria-expanded', 'true');
      piaUpwardSelectOpen = instance;
    }

    function closePiaUpwardSelect(instance) {
      if (!instance) {
        return;
      }
      instance.menu.classList.remove('open');
      instance.button.setAttribute('aria-expanded', 'false');
      if (piaUpwardSelectOpen === instance) {
        piaUpwardSelectOpen = null;
      }
    }

    function closeAllPiaUpwardSelects() {
      piaUpwardSelectInstances.forEach(closePiaUpwardSelect);
    }

    function isPiaUpwardSelectInternalEvent(event) {
      if (!piaUpwardSelectOpen || !event) {
        return false;
      }

      const target = event.target;
      if (target && (piaUpwardSelectOpen.host.contains(target) || piaUpwardSelectOpen.menu.contains(target))) {
        return true;
      }

      const path = typeof event.composedPath === 'function' ? event.composedPath() : [];
      return path.indexOf(piaUpwardSelectOpen.host) >= 0 || path.indexOf(piaUpwardSelectOpen.menu) >= 0;
    }

    function handlePiaUpwardSelectScroll(event) {
      if (!piaUpwardSelectOpen) {
        return;
      }

      if (isPiaUpwardSelectInternalEvent(event)) {
        return;
      }

      positionPiaUpwardSelectMenu(piaUpwardSelectOpen);
    }

    function positionPiaUpwardSelectMenu(instance) {
      const rect = instance.button.getBoundingClientRect();
      const desiredWidth = Math.min(window.innerWidth - 12, Math.max(rect.width, instance.select.id === 'modelSelect' ? 240 : 132));
      const availableTop = Math.max(96, rect.top - 12);
      instance.menu.style.width = desiredWidth + 'px';
      instance.menu.style.maxHeight = Math.min(instance.select.id === 'modelSelect' ? 340 : 280, availableTop) + 'px';
      instance.menu.style.left = Math.max(6, Math.min(window.innerWidth - desiredWidth - 6, rect.left)) + 'px';
      instance.menu.style.bottom = Math.max(6, window.innerHeight - rect.top + 5) + 'px';
    }

    function renderPiaUpwardSelectMenu(instance) {
      const select = instance.select;
      const selectedValue = String(select.value || '');
      const html = Array.from(select.children).map(child => {
        const tag = String(child.tagName || '').toLowerCase();
        if (tag === 'optgroup') {
          const label = `<div class='piaUpSelectGroup'>${escapeHtml(child.label || '')}</div>`;
          const items = Array.from(child.children || []).map(option => renderPiaUpwardSelectOption(option, selectedValue)).join('');
          return label + items;
        }
        if (tag === 'option') {
          if (child.disabled) {
            return `<div class='piaUpSelectGroup'>${escapeHtml(child.textContent || '')}</div>`;
          }
          return renderPiaUpwardSelectOption(child, selectedValue);
        }
        return '';
      }).join('');
      instance.menu.innerHTML = html || `<div class='piaUpSelectGroup'>暂无可选项</div>`;
      instance.menu.querySelectorAll('[data-select-value]').forEach(button => {
        button.addEventListener('click', () => {
          const value = button.getAttribute('data-select-value') || '';
          if (!value) {
            return;
          }
          select.value = value;
          select.dispatchEvent(new Event('change', { bubbles: true }));
          syncPiaUpwardSelectButton(instance);
          closePiaUpwardSelect(instance);
          instance.button.focus();
        });
      });
    }

    function renderPiaUpwardSelectOption(option, selectedValue) {
      if (!option || option.disabled) {
        return '';
      }
      const value = String(option.value || '');
      const text = getPiaUpwardSelectOptionText(option.parentElement ? option.parentElement.closest('select') : null, option);
      const selected = value === selectedValue;
      const title = String(option.title || '').trim();
      return `<button class='piaUpSelectOption${selected ? ' selected' : ''}' type='button' role='option' aria-selected='${selected ? 'true' : 'false'}' data-select-value='${escapeHtml(value)}' title='${escapeHtml(title)}'>
        <span class='piaUpSelectOptionText'>${escapeHtml(text)}</span>
        <span class='piaUpSelectCheck'>${selected ? '✓' : ''}</span>
      </button>`;
    }

    function getPiaUpwardSelectOptionText(select, option) {
      const raw = String(option && option.textContent ? option.textContent : '').trim();
      if (select && select.id === 'modelSelect') {
        return raw.replace(/[\s\u00a0]*[✓√]\s*$/u, '').trim();
      }
      return raw;
    }
";
        }
    }
}
