#pragma warning disable 1591

namespace ExcelAiAddin.Vsto.UI {
    
    
    /// <summary>
    /// TaskPaneControl 的表示形式。
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : System.Windows.Forms.UserControl {
        /// <summary>
        /// Each call returns the same literal text. Many selectors are declared several times, so
        /// the CSS cascade decides the result: among rules of equal specificity the later one wins,
        /// and an !important declaration beats a plain one. For example, .gatewayAccountBar gets
        /// top 10px, then 7px, and finally top: 10px !important, so 10px applies. Its width starts
        /// at 22px and expands only on hover, but the final width: auto !important keeps it
        /// expanded all the time. To change the bar, edit the last matching block or add a later
        /// one.
        /// </summary>
        private static string BuildPiaGatewayLoginCss() {
            // The verbatim @ string keeps the CSS lines as written, so every quote inside uses
            // single quotes; a double quote would have to be doubled or it would end the literal.
            // The .gatewayAccountStatusText selector gets two display: … !important rules, and the
            // later inline-block one wins. Even so, .gatewayAccountStatusText[hidden] still hides
            // the element, because the attribute selector has higher specificity. The dot colour
            // follows the bar's state class: green for registered, blue for anonymous and amber
            // for blocked. Below 420px wide, login fields stack into one column, the 64px left
            // indents drop to zero and the code button narrows from 92px to 86px.
            return @"
    .gatewayAccountBar {
      position: fixed;
      left: 12px;
      top: 10px;
      z-index: 1180;
      display: inline-flex;
      align-items: center;
      gap: 7px;
      max-width: calc(100vw - 24px);
      min-height: 30px;
      padding: 4px 6px 4px 9px;
      border: 1px solid rgba(79, 111, 150, 0.34);
      border-radius: 8px;
      background: rgba(13, 20, 31, 0.82);
      color: #eaf2fb;
      box-shadow: 0 10px 24px rgba(4, 10, 18, 0.24);
      backdrop-filter: blur(10px);
      overflow: visible;
      transform-origin: left top;
      transition: transform 180ms ease, opacity 180ms ease, border-color 180ms ease, box-shadow 180ms ease;
    }
    .gatewayAccountBar[hidden] {
      display: none !important;
    }
    .gatewayAccountBar.enter {
      animation: gatewayAccountEnter 420ms ease both;
    }
    .gatewayAccountDot {
      width: 8px;
      height: 8px;
      border-radius: 50%;
      background: #22c55e;
      box-shadow: 0 0 8px rgba(34, 197, 94, 0.62);
      flex: 0 0 auto;
    }
    .gatewayAccountText {
      min-width: 0;
      max-width: 220px;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      font-size: 12px;
      font-weight: 600;
    }
    .gatewayAccountMenuButton {
      width: 22px !important;
      min-width: 22px !important;
      height: 22px !important;
      padding: 0 !important;
      display: inline-grid;
      place-items: center;
      border-radius: 5px !important;
      border: 1px solid rgba(148, 163, 184, 0.22) !important;
      background: rgba(255, 255, 255, 0.08) !important;
      color: #d9e5f3 !important;
    }
    .gatewayAccountMenuButton:hover,
    .gatewayAccountMenuButton:focus {
      background: rgba(255, 255, 255, 0.14) !important;
      border-color: rgba(148, 163, 184, 0.36) !important;
    }
    .gatewayAccountArrow {
      width: 0;
      height: 0;
      border-left: 4px solid transparent;
      border-right: 4px solid transparent;
      border-top: 5px solid currentColor;
      transform: translateY(1px);
      transition: transform 140ms ease;
    }
    .gatewayAccountBar.menuOpen .gatewayAccountArrow {
      transform: translateY(0) rotate(180deg);
    }
    .gatewayAccountMenu {
      position: absolute;
      left: 0;
      top: calc(100% + 7px);
      width: min(270px, calc(100vw - 24px));
      display: grid;
      gap: 0;
      padding: 6px;
      border: 1px solid rgba(102, 128, 158, 0.34);
      border-radius: 8px;
      background: rgba(248, 251, 255, 0.98);
      color: #172033;
      box-shadow: 0 18px 44px rgba(4, 10, 18, 0.28);
      opacity: 1;
      transform: translateY(0);
      transition: opacity 140ms ease, transform 140ms ease;
    }
    .gatewayAccountMenu[hidden] {
      display: none !important;
    }
    .gatewayAccountMenuSection {
      min-width: 0;
      display: grid;
      gap: 2px;
      padding: 8px 9px;
      border-radius: 6px;
    }
    .gatewayAccountMenuLabel {
      color: #64748b;
      font-size: 11px;
      line-height: 1.2;
    }
    .gatewayAccountMenuValue {
      min-width: 0;
      color: #172033;
      font-size: 12px;
      font-weight: 650;
      line-height: 1.4;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .gatewayAccountMenuActions {
      display: grid;
      grid-template-columns: minmax(0, 1fr) minmax(0, 1fr);
      gap: 6px;
      padding: 4px 3px 0;
    }
    .gatewayAccountMenuAction {
      width: 100%;
      height: 30px;
      min-width: 0;
      border-radius: 6px;
      border: 1px solid rgba(39, 119, 76, 0.18);
      background: #f8fafc;
      color: #0f7d43;
      font-size: 12px;
      font-weight: 700;
      text-align: center;
      padding: 0 9px;
    }
    .gatewayAccountMenuAction[hidden] {
      display: none !important;
    }
    .gatewayAccountMenuActionPrimary {
      background: #0f7d43;
      border-color: #0f7d43;
      color: #ffffff;
    }
    .gatewayAccountMenuActionSecondary {
      background: rgba(15, 125, 67, 0.08);
      border-color: rgba(15, 125, 67, 0.22);
      color: #0f7d43;
    }
    .gatewayAccountMenuActionDanger {
      grid-column: 1 / -1;
      border-color: rgba(185, 28, 28, 0.16);
      background: rgba(254, 242, 242, 0.9);
      color: #b91c1c;
      text-align: left;
    }
    .gatewayAccountMenuAction:hover,
    .gatewayAccountMenuAction:focus {
      background: #e9f7ef;
      color: #0c6336;
    }
    .gatewayAccountMenuActionPrimary:hover,
    .gatewayAccountMenuActionPrimary:focus {
      background: #0c6336;
      color: #ffffff;
    }
    .gatewayAccountMenuActionDanger:hover,
    .gatewayAccountMenuActionDanger:focus {
      background: #fee2e2;
      color: #991b1b;
    }
    .gatewayAccountBar {
      width: 22px;
      max-width: 22px;
      min-height: 22px;
      gap: 0;
      padding: 7px;
      border-color: transparent;
      background: transparent;
      box-shadow: none;
      backdrop-filter: none;
      -webkit-backdrop-filter: none;
    }
    .gatewayAccountText,
    .gatewayAccountStatusText {
      width: 0;
      max-width: 0;
      margin: 0;
      padding: 0;
      opacity: 0;
      overflow: hidden;
      pointer-events: none;
      transition: opacity 150ms ease, max-width 180ms ease, padding 180ms ease, margin 180ms ease;
    }
    .gatewayAccountStatusText {
      color: #b7c8dc;
      font-size: 11px;
      font-weight: 650;
      line-height: 1;
      white-space: nowrap;
      border-left: 0 solid transparent;
    }
    .gatewayAccountMenuButton {
      width: 0 !important;
      min-width: 0 !important;
      border-width: 0 !important;
      opacity: 0;
      pointer-events: none;
      overflow: hidden;
      transition: opacity 150ms ease, width 180ms ease, min-width 180ms ease, border-color 180ms ease, background 120ms ease;
    }
    .gatewayAccountBar:hover,
    .gatewayAccountBar:focus-within,
    .gatewayAccountBar.menuOpen {
      width: auto;
      max-width: calc(100vw - 24px);
      min-height: 30px;
      gap: 7px;
      padding: 4px 6px 4px 9px;
      border-color: rgba(79, 111, 150, 0.34);
      background: rgba(13, 20, 31, 0.70);
      box-shadow: 0 10px 24px rgba(4, 10, 18, 0.18);
      backdrop-filter: blur(10px);
      -webkit-backdrop-filter: blur(10px);
    }
    .gatewayAccountBar:hover .gatewayAccountText,
    .gatewayAccountBar:focus-within .gatewayAccountText,
    .gatewayAccountBar.menuOpen .gatewayAccountText {
      width: auto;
      max-width: 170px;
      opacity: 1;
      pointer-events: auto;
    }
    .gatewayAccountBar:hover .gatewayAccountStatusText,
    .gatewayAccountBar:focus-within .gatewayAccountStatusText,
    .gatewayAccountBar.menuOpen .gatewayAccountStatusText {
      width: auto;
      max-width: 92px;
      margin-left: 1px;
      padding-left: 7px;
      opacity: 1;
      border-left-width: 1px;
      border-left-color: rgba(183, 200, 220, 0.28);
      pointer-events: auto;
    }
    .gatewayAccountBar:hover .gatewayAccountMenuButton,
    .gatewayAccountBar:focus-within .gatewayAccountMenuButton,
    .gatewayAccountBar.menuOpen .gatewayAccountMenuButton {
      width: 22px !important;
      min-width: 22px !important;
      border-width: 1px !important;
      opacity: 1;
      pointer-events: auto;
    }
    @keyframes gatewayAccountEnter {
      0% {
        opacity: 0;
        transform: translateY(-8px) scale(0.98);
        box-shadow: 0 0 0 rgba(34, 197, 94, 0);
      }
      48% {
        opacity: 1;
        transform: translateY(0) scale(1.015);
        border-color: rgba(34, 197, 94, 0.42);
        box-shadow: 0 14px 30px rgba(4, 10, 18, 0.22), 0 0 0 4px rgba(34, 197, 94, 0.10);
      }
      100% {
        opacity: 1;
        transform: translateY(0) scale(1);
      }
    }
    .gatewayLoginOverlay {
      position: fixed;
      inset: 0;
      z-index: 1400;
      display: flex;
      align-items: center;
      justify-content: center;
      padding: 18px;
      background:
        linear-gradient(180deg, rgba(6, 12, 22, 0.80), rgba(8, 15, 25, 0.88));
      backdrop-filter: blur(10px);
      opacity: 1;
      transition: opacity 260ms ease;
    }
    .gatewayLoginOverlay[hidden] {
      display: none !important;
    }
    .gatewayLoginOverlay.success {
      opacity: 0;
      pointer-events: none;
    }
    .gatewayLoginCard {
      width: min(430px, calc(100vw - 34px));
      min-height: 390px;
      position: relative;
      display: flex;
      flex-direction: column;
      gap: 16px;
      padding: 28px 28px 22px;
      border: 1px solid rgba(142, 166, 196, 0.30);
      border-radius: 8px;
      background: #f8fbff;
      color: #172033;
      box-shadow: 0 24px 64px rgba(0, 0, 0, 0.38);
      transform: translateY(-42px);
      opacity: 1;
      max-height: calc(100vh - 36px);
      overflow-y: auto;
      transition: transform 260ms ease, opacity 260ms ease;
    }
    .gatewayLoginOverlay.success .gatewayLoginCard {
      opacity: 0;
      transform: translateY(-56px) scale(0.985);
    }
    .gatewayLoginHeader {
      display: flex;
      flex-direction: column;
      align-items: center;
      justify-content: center;
      gap: 9px;
      min-width: 0;
      padding: 4px 0 8px;
      text-align: center;
    }
    .gatewayLoginIcon {
      width: 46px;
      height: 46px;
      display: grid;
      place-items: center;
      border-radius: 8px;
      background: linear-gradient(180deg, #149750 0%, #0f6b3a 100%);
      color: #ffffff;
      font-size: 23px;
      font-weight: 800;
      font-family: 'Segoe UI', Arial, sans-serif;
      box-shadow: inset 0 -2px 0 rgba(0, 0, 0, 0.16), 0 10px 22px rgba(15, 107, 58, 0.22);
      flex: 0 0 auto;
    }
    .gatewayLoginTitle {
      font-size: 19px;
      font-weight: 750;
      color: #102033;
      line-height: 1.22;
      min-width: 0;
    }
    .gatewayLoginTitleBlock {
      min-width: 0;
      display: grid;
      justify-items: center;
      gap: 4px;
      text-align: center;
    }
    .gatewayProductTitle {
      font-size: 16px;
      font-weight: 800;
      color: #107c41;
      line-height: 1.18;
      white-space: nowrap;
    }
    .gatewayLoginPage {
      min-width: 0;
      display: grid;
      gap: 14px;
      min-height: 204px;
      align-content: start;
    }
    .gatewayLoginPage[hidden],
    .gatewayLoginFormLayer[hidden] {
      display: none !important;
    }
    .gatewayLegacyAuthTabs,
    .gatewayLegacyAccountField {
      display: none !important;
    }
    .gatewayAccountFirstField {
      margin-bottom: -2px;
    }
    .gatewayInlineSwitch {
      min-width: 0;
      display: inline-flex;
      align-items: center;
      justify-content: flex-start;
      gap: 6px;
      min-height: 28px;
      margin-top: -4px;
    }
    .gatewayInlineSwitch[hidden] {
      display: none !important;
    }
    .gatewayInlineSwitchButton {
      height: 28px;
      padding: 0 11px;
      border: 1px solid #d7e0ea;
      border-radius: 6px;
      background: #ffffff;
      color: #526070;
      font-size: 12px;
      font-weight: 650;
      cursor: pointer;
      box-shadow: 0 3px 10px rgba(30, 45, 62, 0.06);
    }
    .gatewayInlineSwitchButton.active {
      border-color: rgba(16, 124, 65, 0.45);
      background: rgba(16, 124, 65, 0.08);
      color: #107c41;
    }
    .gatewayInlineSwitchButton:focus-visible {
      outline: 2px solid rgba(16, 124, 65, 0.22);
      outline-offset: 2px;
    }
    .gatewayLoginTabs {
      min-width: 0;
      display: flex;
      align-items: center;
      column-gap: 14px;
      row-gap: 8px;
      min-height: 34px;
      padding: 8px 0 8px 0;
      border: 0;
      background: transparent;
      flex-wrap: wrap;
      overflow: visible;
    }
    .gatewayLoginRadio {
      display: inline-flex;
      align-items: center;
      justify-content: flex-start;
      gap: 5px;
      height: 20px;
      min-height: 20px;
      padding: 0;
      color: #526070;
      font-size: 12px;
      font-weight: 400;
      line-height: 20px;
      white-space: nowrap;
      cursor: pointer;
      overflow: visible;
    }
    .gatewayLoginRadio[hidden],
    .gatewayLoginRadio.authOptionHidden {
      display: none !important;
    }
    .gatewayLoginRadio span {
      display: block;
      min-height: 20px;
      line-height: 20px;
      padding-top: 0;
    }
    .gatewayLoginRadio input[type='radio'] {
      -webkit-appearance: none;
      appearance: none;
      box-sizing: border-box;
      width: 13px;
      height: 13px;
      min-width: 13px;
      flex: 0 0 13px;
      margin: 0;
      padding: 0;
      display: grid;
      place-content: center;
      align-self: center;
      border: 1px solid #9aa8b8;
      border-radius: 50%;
      background: #ffffff;
      cursor: pointer;
      vertical-align: middle;
    }
    .gatewayLoginRadio input[type='radio']::before {
      content: '';
      width: 5px;
      height: 5px;
      border-radius: 50%;
      background: #4f9d72;
      transform: scale(0);
      transition: transform 80ms ease;
    }
    .gatewayLoginRadio input[type='radio']:checked {
      border-color: #4f9d72;
      background: #ffffff;
    }
    .gatewayLoginRadio input[type='radio']:checked::before {
      transform: scale(1);
    }
    .gatewayLoginRadio input[type='radio']:focus-visible {
      outline: 2px solid rgba(79, 157, 114, 0.28);
      outline-offset: 2px;
    }
    .gatewayLoginRadio.active {
      color: #253244;
    }
    .gatewayLoginFormLayer {
      min-width: 0;
      display: grid;
      gap: 14px;
    }
    .gatewayRegisterTitle {
      display: none;
      color: #102033;
      font-size: 14px;
      font-weight: 400;
      line-height: 1.25;
    }
    .gatewayLoginField {
      display: grid;
      grid-template-columns: 52px minmax(0, 1fr);
      align-items: center;
      gap: 12px;
      min-width: 0;
    }
    .gatewayLoginField > span:not(.gatewayCodeInputRow) {
      color: #334155;
      font-size: 12px;
      font-weight: 400;
      text-align: right;
    }
    .gatewayLoginField input {
      width: 100%;
      height: 34px;
      border: 1px solid rgba(92, 116, 145, 0.38);
      border-radius: 6px;
      background: #fbfdff;
      color: #172033;
      outline: none;
      padding: 0 10px;
      font-size: 13px;
    }
    .gatewayLoginField input::placeholder {
      color: #cbd4df;
    }
    .gatewayLoginField input:focus {
      border-color: rgba(16, 124, 65, 0.76);
      box-shadow: 0 0 0 3px rgba(16, 124, 65, 0.14);
    }
    .gatewayRegistrationLegal {
      display: grid;
      grid-template-columns: 16px minmax(0, 1fr);
      align-items: start;
      gap: 8px;
      padding-left: 64px;
      color: #64748b;
      font-size: 11px;
      line-height: 1.55;
      cursor: pointer;
    }
    .gatewayRegistrationLegal[hidden] {
      display: none !important;
    }
    .gatewayRegistrationLegal input {
      width: 15px;
      height: 15px;
      margin: 1px 0 0;
      accent-color: #0f6b3a;
    }
    .gatewayRegistrationLegal button {
      display: inline;
      min-width: 0;
      height: auto;
      margin: 0;
      padding: 0;
      border: 0;
      background: transparent;
      color: #0f6b3a;
      font: inherit;
      font-weight: 700;
      text-decoration: underline;
      text-underline-offset: 2px;
      cursor: pointer;
    }
    .gatewayRegistrationLegal button:hover,
    .gatewayRegistrationLegal button:focus {
      color: #084f2c;
      background: transparent;
    }
    .gatewayCodeInputRow {
      display: grid;
      grid-template-columns: minmax(0, 1fr) 92px;
      align-items: center;
      gap: 8px;
      min-width: 0;
    }
    .gatewayCodeInputRow button {
      width: 92px;
      min-width: 92px;
      height: 30px;
      padding: 0 8px;
      border-radius: 6px;
      border: 1px solid rgba(68, 91, 119, 0.32);
      background: #eef4fb;
      color: #172033;
      font-size: 12px;
      font-weight: 700;
      white-space: nowrap;
    }
    .gatewayLoginActions {
      display: grid;
      grid-template-columns: minmax(0, 1fr);
      gap: 0;
      padding-left: 64px;
      margin-top: 2px;
    }
    .gatewayLoginActions button {
      width: 100%;
      height: 36px;
      border-radius: 6px;
      border-color: rgba(68, 91, 119, 0.32);
      background: #eef4fb;
      color: #172033;
      font-weight: 700;
    }
    .gatewayLoginActions .gatewayPrimaryButton {
      background: #0f6b3a;
      border-color: #0f6b3a;
      color: #ffffff;
      box-shadow: 0 8px 18px rgba(15, 107, 58, 0.22);
    }
    .gatewayLoginActions .gatewayPrimaryButton:hover,
    .gatewayLoginActions .gatewayPrimaryButton:focus {
      background: #0b5f34;
      border-color: #0b5f34;
      color: #ffffff;
    }
    .gatewayLoginActions .gatewayPrimaryButton:focus-visible {
      outline: none;
      box-shadow: 0 0 0 3px rgba(15, 107, 58, 0.22), 0 8px 18px rgba(15, 107, 58, 0.22);
    }
    .gatewayLoginActions .gatewayPrimaryButton:active {
      background: #084f2c;
      border-color: #084f2c;
      color: #ffffff;
      transform: translateY(1px);
    }
    .gatewayLoginActions .gatewayPrimaryButton:disabled {
      background: #5f9878;
      border-color: #5f9878;
      color: #edf7f1;
      box-shadow: none;
    }
    .gatewayLoginFooter {
      margin-top: auto;
      display: flex;
      align-items: flex-end;
      justify-content: space-between;
      gap: 12px;
      min-width: 0;
      min-height: 34px;
    }
    .gatewayLoginSwitch {
      display: inline-flex;
      align-items: center;
      justify-content: flex-end;
      gap: 0;
      padding: 0;
      border: 0;
      border-radius: 0;
      background: transparent;
      min-width: 0;
    }
    .gatewayLoginSwitchButton {
      height: 26px;
      min-width: 48px;
      padding: 0 4px;
      border: 0;
      background: transparent;
      color: #6f7e90;
      font-size: 12px;
      font-weight: 400;
      white-space: nowrap;
    }
    .gatewayLoginSwitchButton:hover,
    .gatewayLoginSwitchButton:focus {
      color: #475569;
      background: transparent;
    }
    .gatewayLoginSwitchButton[hidden] {
      display: none !important;
    }
    .gatewayTextButton {
      min-width: 72px;
      height: 26px;
      padding: 0 8px;
      border: 0;
      background: transparent;
      color: #107c41;
      font-weight: 700;
    }
    .gatewayContinueTrialButton {
      position: absolute;
      top: 12px;
      right: 14px;
      min-width: 70px;
      height: 24px;
      padding: 0 8px;
      border-radius: 999px;
      background: rgba(15, 125, 67, 0.08);
      color: #107c41;
      font-size: 12px;
    }
    .gatewayContinueTrialButton:hover,
    .gatewayContinueTrialButton:focus {
      background: rgba(15, 125, 67, 0.14);
      color: #0b6334;
    }
    .gatewayLoginStatus {
      min-width: 0;
      min-height: 18px;
      padding-left: 64px;
      margin: -10px 0 -4px;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: normal;
      color: #64748b;
      font-size: 12px;
      line-height: 1.35;
      text-align: left;
    }
    .gatewayLoginStatus[hidden],
    .gatewayLoginStatus:empty {
      display: none;
    }
    .gatewayLoginStatus.error {
      color: #b91c1c;
    }
    @media (max-width: 420px) {
      .gatewayLoginCard {
        transform: translateY(-24px);
      }
      .gatewayLoginField {
        grid-template-columns: 1fr;
        gap: 6px;
      }
      .gatewayLoginField > span:not(.gatewayCodeInputRow) {
        text-align: left;
      }
      .gatewayLoginActions {
        padding-left: 0;
      }
      .gatewayRegistrationLegal {
        padding-left: 0;
      }
      .gatewayLoginStatus {
        padding-left: 0;
        margin: -8px 0 -4px;
      }
      .gatewayCodeInputRow {
        grid-template-columns: minmax(0, 1fr) 86px;
      }
      .gatewayCodeInputRow button {
        width: 86px;
        min-width: 86px;
        padding: 0 6px;
      }
    }
    .shell {
      padding-top: 38px !important;
    }
    .gatewayAccountBar {
      position: fixed;
      left: 14px;
      right: 56px;
      top: 7px;
      z-index: 1180;
      width: auto;
      max-width: none;
      min-height: 28px;
      display: flex;
      align-items: center;
      gap: 6px;
      padding: 0;
      border: 0;
      border-radius: 0;
      background: transparent;
      color: #94a3b8;
      box-shadow: none;
      -webkit-backdrop-filter: none;
      backdrop-filter: none;
      overflow: visible;
      transform-origin: left top;
    }
    body[data-theme='glass_dark'] .gatewayAccountBar {
      background: transparent;
      color: #94a3b8;
      border-color: transparent;
      box-shadow: none;
    }
    .gatewayAccountBar[hidden] {
      display: none !important;
    }
    .gatewayAccountDot {
      width: 8px;
      height: 8px;
      min-width: 8px;
      border-radius: 50%;
      background: #22c55e;
      opacity: 0.85;
      box-shadow: none;
    }
    .gatewayAccountText {
      width: auto;
      max-width: 210px;
      min-width: 0;
      opacity: 1;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      color: #94a3b8;
      font-size: 12px;
      font-weight: 600;
      pointer-events: auto;
      transition: color 140ms ease;
    }
    .gatewayAccountBar:hover .gatewayAccountText,
    .gatewayAccountBar:focus-within .gatewayAccountText,
    .gatewayAccountBar.menuOpen .gatewayAccountText {
      color: var(--text, #172033);
    }
    body[data-theme='glass_dark'] .gatewayAccountBar:hover .gatewayAccountText,
    body[data-theme='glass_dark'] .gatewayAccountBar:focus-within .gatewayAccountText,
    body[data-theme='glass_dark'] .gatewayAccountBar.menuOpen .gatewayAccountText {
      color: #e8edf3;
    }
    .gatewayAccountStatusText {
      display: none !important;
    }
    .gatewayAccountStatusText[hidden] {
      display: none !important;
    }
    .gatewayAccountMenuButton {
      width: 18px !important;
      min-width: 18px !important;
      height: 18px !important;
      margin-left: 0;
      padding: 0 !important;
      display: inline-grid;
      place-items: center;
      border-width: 1px !important;
      border-color: transparent !important;
      border-radius: 6px !important;
      background: transparent !important;
      color: #94a3b8 !important;
      opacity: 0.72;
      pointer-events: auto;
      overflow: visible;
    }
    .gatewayAccountMenuButton:hover,
    .gatewayAccountMenuButton:focus {
      background: transparent !important;
      border-color: transparent !important;
      color: var(--text, #172033) !important;
      opacity: 1;
      transform: none;
    }
    .gatewayAccountMenu {
      left: 0;
      top: calc(100% + 7px);
    }
    .themeHoverZone {
      position: fixed;
      top: 7px;
      right: 14px;
      width: 34px;
      height: 28px;
      z-index: 1190;
      align-items: center;
      justify-content: center;
      padding-left: 0;
      border-left: 0;
    }
    .themeHoverZone::before {
      width: 12px;
      height: 12px;
      margin: 0;
      opacity: 0.58;
      box-shadow: none;
      transition: opacity 140ms ease, transform 140ms ease;
    }
    .themeHoverZone:hover::before,
    .themeHoverZone:focus-within::before {
      opacity: 0.92;
      transform: scale(1.05);
    }
    .themeSwatches {
      top: 0;
      right: 0;
    }
    .shell {
      padding-top: 12px !important;
    }
    .gatewayAccountBar {
      left: 14px !important;
      right: auto !important;
      top: 10px !important;
      width: auto !important;
      max-width: min(320px, calc(100vw - 28px)) !important;
      height: auto !important;
      min-height: 28px !important;
      gap: 6px !important;
      padding: 3px 6px 3px 8px !important;
      border: 1px solid rgba(119, 142, 166, 0.32) !important;
      border-radius: 999px !important;
      background: rgba(248, 251, 255, 0.94) !important;
      color: #172033 !important;
      box-shadow: 0 8px 20px rgba(28, 46, 72, 0.12) !important;
      -webkit-backdrop-filter: blur(10px) !important;
      backdrop-filter: blur(10px) !important;
      overflow: visible !important;
    }
    body[data-theme='glass_dark'] .gatewayAccountBar {
      background: rgba(15, 23, 42, 0.82) !important;
      color: #e8edf3 !important;
      box-shadow: 0 8px 20px rgba(0, 0, 0, 0.22) !important;
    }
    .gatewayAccountDot {
      width: 8px !important;
      min-width: 8px !important;
      height: 8px !important;
      margin: 0 !important;
      opacity: 1 !important;
      cursor: pointer;
    }
    .gatewayAccountBar.registered .gatewayAccountDot {
      background: #22c55e !important;
      box-shadow: 0 0 8px rgba(34, 197, 94, 0.50) !important;
    }
    .gatewayAccountBar.anonymous .gatewayAccountDot {
      background: #3b82f6 !important;
      box-shadow: 0 0 8px rgba(59, 130, 246, 0.45) !important;
    }
    .gatewayAccountBar.blocked .gatewayAccountDot {
      background: #f59e0b !important;
      box-shadow: 0 0 8px rgba(245, 158, 11, 0.45) !important;
    }
    .gatewayAccountText {
      display: inline-block !important;
      width: auto !important;
      max-width: 205px !important;
      margin: 0 !important;
      opacity: 1 !important;
      color: inherit !important;
      pointer-events: auto !important;
      transition: color 140ms ease !important;
    }
    .gatewayAccountStatusText {
      display: inline-block !important;
      width: auto !important;
      max-width: 98px !important;
      margin-left: 1px !important;
      padding-left: 7px !important;
      border-left: 1px solid rgba(100, 116, 139, 0.26) !important;
      opacity: 1 !important;
      color: #64748b !important;
      pointer-events: auto !important;
    }
    .gatewayAccountStatusText[hidden] {
      display: none !important;
    }
    .gatewayAccountMenuButton {
      width: 20px !important;
      min-width: 20px !important;
      height: 20px !important;
      margin: 0 !important;
      border-width: 1px !important;
      border-color: transparent !important;
      opacity: 0.82 !important;
      pointer-events: auto !important;
      display: inline-grid !important;
      color: #64748b !important;
      background: transparent !important;
    }
    .gatewayAccountArrow {
      border-left-width: 3px !important;
      border-right-width: 3px !important;
      border-top-width: 4px !important;
    }
    .gatewayAccountBar:hover,
    .gatewayAccountBar:focus-within,
    .gatewayAccountBar.menuOpen {
      width: auto !important;
      max-width: min(320px, calc(100vw - 28px)) !important;
      height: auto !important;
      min-height: 28px !important;
      gap: 6px !important;
      padding: 3px 6px 3px 8px !important;
      border: 1px solid rgba(119, 142, 166, 0.42) !important;
      background: rgba(248, 251, 255, 0.98) !important;
      box-shadow: 0 10px 24px rgba(28, 46, 72, 0.16) !important;
      -webkit-backdrop-filter: blur(10px) !important;
      backdrop-filter: blur(10px) !important;
    }
    .gatewayAccountBar:hover .gatewayAccountText,
    .gatewayAccountBar:focus-within .gatewayAccountText,
    .gatewayAccountBar.menuOpen .gatewayAccountText {
      display: inline-block !important;
      width: auto !important;
      max-width: 205px !important;
      margin: 0 !important;
      opacity: 1 !important;
      pointer-events: auto !important;
    }
    body[data-theme='glass_dark'] .gatewayAccountBar:hover .gatewayAccountText,
    body[data-theme='glass_dark'] .gatewayAccountBar:focus-within .gatewayAccountText,
    body[data-theme='glass_dark'] .gatewayAccountBar.menuOpen .gatewayAccountText {
      color: #cbd5e1 !important;
    }
    .gatewayAccountBar:hover .gatewayAccountMenuButton,
    .gatewayAccountBar:focus-within .gatewayAccountMenuButton,
    .gatewayAccountBar.menuOpen .gatewayAccountMenuButton {
      width: 20px !important;
      min-width: 20px !important;
      border-width: 1px !important;
      opacity: 0.95 !important;
      pointer-events: auto !important;
      background: transparent !important;
    }
    .gatewayAccountBar:hover .gatewayAccountMenuButton:hover,
    .gatewayAccountBar:focus-within .gatewayAccountMenuButton:hover {
      opacity: 1 !important;
      background: transparent !important;
    }
    .gatewayAccountMenu {
      left: 0 !important;
      top: calc(100% + 7px) !important;
      width: min(260px, calc(100vw - 28px)) !important;
    }
    .gatewayAccountBar:hover .gatewayAccountMenu[hidden],
    .gatewayAccountBar:focus-within .gatewayAccountMenu[hidden] {
      display: none !important;
    }
";
        }
    }
}

#pragma warning restore 1591
