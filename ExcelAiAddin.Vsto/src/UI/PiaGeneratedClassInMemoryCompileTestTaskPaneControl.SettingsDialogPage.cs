/*
 * Supplies the full markup, styling and script of a settings page for a WebView2 host as one
 * constant string. The page's script talks to the host only through chrome.webview.postMessage,
 * sending objects keyed by a type field, such as pageReady once loaded, savePiaSettingsDialog,
 * testPiaGateway or closeSettings. Data comes back when the host calls the global functions
 * receivePiaSettingsState and receivePiaGatewayTestResult, which fill the inputs from a state
 * object and paint the gateway test status. Loading a state clears the unsaved-changes flag, and
 * user input in the content area sets it; when the flag is set, closing asks whether to save
 * first.
 */
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.UI;

public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
{
    /// <summary>
    /// Returns the same literal on every call and keeps no state, so each new page load can use it.
    /// In the script, receivePiaSettingsState raises settingsHydrating while it writes the fields,
    /// so any markSettingsDirty call made during that time is ignored. It then renders the theme
    /// and thinking buttons and applies the language. collectMessage reads every field back with
    /// fallbacks: an empty or non-numeric run timeout becomes 600, the API timeout 900 and the
    /// temperature 0.1. The temperature is rounded to two decimals, so 0.456 becomes 0.46. Unknown
    /// theme or thinking values fall back to simple and speed.
    /// </summary>
    private static string BuildPiaSettingsDialogHtml()
    {
        // This is a raw string literal, so the double quotes, backslashes and braces in the markup
        // and script pass through unchanged, and the HTML keeps its attribute values in single
        // quotes. The closing delimiter sits at column zero, so no indentation is stripped, and
        // the blank first content line makes the result start with a line break. In the script,
        // escapeHtml turns &, <, >, double quotes and single quotes into entities, and escapeAttr
        // also turns backticks into &#96;. A provider named a'b therefore becomes a&#39;b before
        // it is placed in the option markup.
        return """

<!doctype html>
<html lang='zh-CN'>
<head>
  <meta charset='utf-8'>
  <meta http-equiv='X-UA-Compatible' content='IE=edge'>
  <meta name='viewport' content='width=device-width, initial-scale=1'>
  <title>设置</title>
  <style>
    :root {
      --bg: #eef4fb;
      --panel: rgba(255,255,255,0.88);
      --panel-strong: #ffffff;
      --line: rgba(100,116,139,0.20);
      --line-strong: rgba(71,85,105,0.30);
      --text: #172033;
      --muted: #64748b;
      --muted-strong: #334155;
      --accent: #217346;
      --accent-strong: #185c37;
      --accent-soft: rgba(33,115,70,0.10);
      --blue: #2563eb;
      --shadow: 0 24px 60px rgba(15,23,42,0.16);
      --focus: 0 0 0 3px rgba(33,115,70,0.18);
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
    }
    * { box-sizing: border-box; }
    html, body { height: 100%; margin: 0; }
    body {
      color: var(--text);
      background:
        linear-gradient(180deg, #fbfdff 0%, var(--bg) 100%);
      overflow: hidden;
      font-size: 12px;
      line-height: 1.45;
    }
    button, input, select { font: inherit; }
    .page {
      height: 100%;
      min-height: 0;
      display: grid;
      grid-template-columns: 236px minmax(0, 1fr);
      gap: 0;
      border: 1px solid rgba(148,163,184,0.28);
      background: rgba(255,255,255,0.58);
    }
    .side {
      min-height: 0;
      display: grid;
      grid-template-rows: auto minmax(0, 1fr) auto;
      padding: 20px 14px 14px;
      border-right: 1px solid var(--line);
      background: linear-gradient(180deg, rgba(255,255,255,0.95), rgba(243,248,245,0.92));
    }
    .brand {
      padding: 0 6px 16px;
      border-bottom: 1px solid var(--line);
    }
    .brandMark {
      display: none;
    }
    .brandTitle {
      font-size: 15px;
      font-weight: 700;
      letter-spacing: 0;
    }
    .brandSub {
      margin-top: 5px;
      color: var(--muted);
      font-size: 12px;
      line-height: 1.45;
    }
    .tabs {
      display: grid;
      gap: 7px;
      padding-top: 16px;
      align-content: start;
    }
    .tab {
      width: 100%;
      height: 38px;
      border: 1px solid transparent;
      border-radius: 7px;
      background: transparent;
      color: var(--muted-strong);
      display: grid;
      grid-template-columns: 22px minmax(0, 1fr);
      gap: 8px;
      align-items: center;
      text-align: left;
      padding: 0 10px;
      cursor: pointer;
      font-size: 12px;
    }
    .tab:hover {
      border-color: var(--line);
      background: rgba(255,255,255,0.66);
    }
    .tab.active {
      border-color: rgba(33,115,70,0.28);
      background: var(--accent-soft);
      color: var(--accent-strong);
      font-weight: 650;
    }
    .tabIcon {
      width: 22px;
      height: 22px;
      border-radius: 6px;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      color: inherit;
    }
    .sideFoot {
      display: none;
      padding: 12px 6px 0;
      border-top: 1px solid var(--line);
      color: var(--muted);
      font-size: 12px;
      line-height: 1.5;
    }
    .main {
      min-width: 0;
      min-height: 0;
      display: grid;
      grid-template-rows: auto minmax(0, 1fr) auto;
      background:
        linear-gradient(90deg, rgba(33,115,70,0.035) 1px, transparent 1px) 0 0 / 28px 28px,
        linear-gradient(180deg, rgba(33,115,70,0.030) 1px, transparent 1px) 0 0 / 28px 28px,
        rgba(248,250,252,0.94);
    }
    .topbar {
      min-height: 74px;
      padding: 18px 22px 14px;
      display: flex;
      justify-content: space-between;
      gap: 14px;
      border-bottom: 1px solid var(--line);
      background: rgba(255,255,255,0.76);
    }
    .title {
      font-size: 16px;
      font-weight: 700;
      margin: 0;
    }
    .subtitle {
      display: none;
      margin-top: 6px;
      color: var(--muted);
      font-size: 12px;
      line-height: 1.45;
      max-width: 620px;
    }
    .modelBadge {
      align-self: start;
      max-width: 330px;
      padding: 8px 10px;
      border: 1px solid var(--line);
      border-radius: 8px;
      background: rgba(255,255,255,0.84);
      color: var(--muted-strong);
      font-size: 12px;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .content {
      min-height: 0;
      height: 100%;
      max-height: 100%;
      overflow-x: hidden;
      overflow-y: scroll;
      scrollbar-gutter: stable;
      overscroll-behavior: contain;
      padding: 20px 22px 22px;
    }
    .content::-webkit-scrollbar {
      width: 13px;
    }
    .content::-webkit-scrollbar-track {
      background: rgba(226,232,240,0.72);
      border-left: 1px solid rgba(100,116,139,0.18);
    }
    .content::-webkit-scrollbar-thumb {
      background: rgba(100,116,139,0.62);
      border: 3px solid rgba(226,232,240,0.72);
      border-radius: 999px;
    }
    .content::-webkit-scrollbar-thumb:hover {
      background: rgba(71,85,105,0.78);
    }
    .section {
      display: none;
      max-width: 860px;
    }
    .section.active {
      display: block;
    }
    .sectionHead {
      margin-bottom: 14px;
    }
    .sectionTitle {
      font-size: 13px;
      font-weight: 700;
      color: var(--muted-strong);
    }
    .sectionDesc {
      display: none;
      margin-top: 5px;
      color: var(--muted);
      font-size: 12px;
      line-height: 1.5;
    }
    .grid {
      display: grid;
      grid-template-columns: repeat(2, minmax(0, 1fr));
      gap: 12px;
    }
    .field {
      min-width: 0;
      padding: 13px;
      border: 1px solid var(--line);
      border-radius: 8px;
      background: var(--panel);
      box-shadow: 0 1px 0 rgba(255,255,255,0.86);
    }
    .field.wide {
      grid-column: 1 / -1;
    }
    .label {
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 10px;
      color: var(--muted-strong);
      font-size: 12px;
      font-weight: 650;
      margin-bottom: 8px;
    }
    .hint {
      margin-top: 7px;
      color: var(--muted);
      font-size: 12px;
      line-height: 1.45;
    }
    .gatewayTestStatus {
      margin-top: 8px;
      color: var(--muted-strong);
      font-size: 12px;
      line-height: 1.5;
      white-space: pre-wrap;
    }
    .gatewayTestStatus.ok { color: #166534; }
    .gatewayTestStatus.error { color: #b4232f; }
    .pathHint {
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .backupActions {
      display: flex;
      flex-wrap: wrap;
      gap: 8px;
      margin-top: 10px;
    }
    .backupActions .btn {
      height: 30px;
      min-width: 92px;
      padding: 0 10px;
      font-size: 12px;
    }
    input[type='number'],
    input[type='text'],
    input[type='password'],
    select {
      width: 100%;
      height: 34px;
      border: 1px solid var(--line-strong);
      border-radius: 7px;
      background: rgba(255,255,255,0.94);
      color: var(--text);
      outline: none;
      padding: 0 10px;
    }
    input:focus,
    select:focus {
      border-color: rgba(33,115,70,0.52);
      box-shadow: var(--focus);
    }
    input[readonly] {
      background: rgba(241,245,249,0.82);
      color: var(--muted-strong);
      cursor: default;
    }
    .toggle {
      min-height: 34px;
      display: flex;
      align-items: center;
      gap: 9px;
      color: var(--muted-strong);
      font-size: 12px;
      cursor: pointer;
      user-select: none;
    }
    .toggle input {
      width: 16px;
      height: 16px;
      accent-color: var(--accent);
    }
    .segmented {
      display: grid;
      grid-template-columns: repeat(3, minmax(0, 1fr));
      gap: 6px;
    }
    .segment {
      height: auto;
      min-height: 42px;
      padding: 7px 8px;
      border: 1px solid var(--line);
      border-radius: 7px;
      background: rgba(255,255,255,0.80);
      color: var(--muted-strong);
      cursor: pointer;
      text-align: left;
    }
    .segment strong {
      display: block;
      font-size: 12px;
      margin-bottom: 2px;
    }
    .segment span {
      display: block;
      font-size: 12px;
      color: var(--muted);
      line-height: 1.35;
    }
    .segment.active {
      border-color: rgba(33,115,70,0.34);
      background: var(--accent-soft);
      color: var(--accent-strong);
    }
    .themeGrid {
      display: grid;
      grid-template-columns: repeat(5, minmax(0, 1fr));
      gap: 8px;
    }
    .theme {
      height: 58px;
      border: 1px solid var(--line);
      border-radius: 8px;
      background: #fff;
      cursor: pointer;
      padding: 7px;
      display: grid;
      grid-template-rows: 20px auto;
      gap: 5px;
      color: var(--muted-strong);
      font-size: 12px;
    }
    .theme.active {
      border-color: rgba(33,115,70,0.48);
      box-shadow: var(--focus);
    }
    .swatch {
      border-radius: 5px;
      border: 1px solid rgba(255,255,255,0.70);
    }
    .theme[data-theme='simple'] .swatch { background: linear-gradient(135deg, #fff, #dbeafe, #2563eb); }
    .theme[data-theme='excel_light_green'] .swatch { background: linear-gradient(135deg, #fff, #dff4e8, #69b98b); }
    .theme[data-theme='excel_green'] .swatch { background: linear-gradient(135deg, #fff, #bfe2cd, #217346); }
    .theme[data-theme='glass_clear'] .swatch { background: linear-gradient(135deg, rgba(255,255,255,0.96), rgba(191,226,255,0.72), #2f7bbd); }
    .theme[data-theme='glass_silver'] .swatch { background: linear-gradient(135deg, #fff, #e2e8f0, #64748b); }
    .theme[data-theme='glass_dark'] .swatch { background: linear-gradient(135deg, #dbeafe, #334155, #0b1118); }
    .theme[data-theme='deep_red'] .swatch { background: linear-gradient(135deg, #fff1f2, #fb7185, #b4232f); }
    .theme[data-theme='deep_orange'] .swatch { background: linear-gradient(135deg, #fff7ed, #fb923c, #c05621); }
    .theme[data-theme='deep_yellow'] .swatch { background: linear-gradient(135deg, #fefce8, #facc15, #b8860b); }
    .theme[data-theme='deep_blue'] .swatch { background: linear-gradient(135deg, #eff6ff, #60a5fa, #1f5f9f); }
    .notice {
      padding: 10px 12px;
      border: 1px solid rgba(37,99,235,0.22);
      border-radius: 8px;
      background: rgba(219,234,254,0.62);
      color: #1e40af;
      font-size: 12px;
      line-height: 1.5;
      margin-bottom: 12px;
    }
    .providerPanel {
      display: grid;
      gap: 12px;
    }
    .footer {
      min-height: 58px;
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 12px;
      padding: 12px 22px;
      border-top: 1px solid var(--line);
      background: rgba(255,255,255,0.86);
    }
    .footerStatus {
      display: none;
      min-width: 0;
      color: var(--muted);
      font-size: 12px;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .actions {
      display: flex;
      align-items: center;
      gap: 8px;
      flex: 0 0 auto;
    }
    .btn {
      height: 34px;
      border: 1px solid var(--line-strong);
      border-radius: 7px;
      background: #fff;
      color: var(--muted-strong);
      padding: 0 13px;
      cursor: pointer;
      font-size: 12px;
    }
    .btn:hover {
      border-color: rgba(33,115,70,0.38);
      color: var(--accent-strong);
    }
    .btn.primary {
      border-color: rgba(33,115,70,0.40);
      background: linear-gradient(180deg, #2e8b57, #217346);
      color: #fff;
      box-shadow: 0 10px 18px rgba(33,115,70,0.20);
    }
    .toast {
      position: fixed;
      left: 50%;
      bottom: 18px;
      transform: translateX(-50%) translateY(12px);
      padding: 8px 12px;
      border: 1px solid rgba(33,115,70,0.24);
      border-radius: 8px;
      background: rgba(255,255,255,0.96);
      color: var(--accent-strong);
      box-shadow: var(--shadow);
      opacity: 0;
      pointer-events: none;
      transition: opacity 140ms ease, transform 140ms ease;
      font-size: 12px;
      z-index: 10;
    }
    .toast.visible {
      opacity: 1;
      transform: translateX(-50%) translateY(0);
    }
    @media (max-width: 780px) {
      .page { grid-template-columns: 1fr; }
      .side { display: none; }
      .topbar { flex-direction: column; }
      .grid { grid-template-columns: 1fr; }
      .themeGrid { grid-template-columns: repeat(2, minmax(0, 1fr)); }
    }
  </style>
</head>
<body>
  <div class='page'>
    <aside class='side'>
      <div class='brand'>
        <div class='brandTitle'>Excel AI 设置</div>
      </div>
      <div class='tabs'>
        <button class='tab active' type='button' data-tab='runtime'><span class='tabIcon'>⚙</span><span>运行参数</span></button>
        <button class='tab' type='button' data-tab='model'><span class='tabIcon'>◎</span><span>模型访问</span></button>
        <button class='tab' type='button' data-tab='speech'><span class='tabIcon'>◉</span><span>语音输入</span></button>
        <button class='tab' type='button' data-tab='appearance'><span class='tabIcon'>◐</span><span>界面风格</span></button>
      </div>
      <div class='sideFoot'></div>
    </aside>
    <main class='main'>
      <header class='topbar'>
        <div>
          <h1 class='title'>设置</h1>
          <div class='subtitle'></div>
        </div>
        <div id='modelBadge' class='modelBadge'>当前模型: -</div>
      </header>
      <div class='content'>
        <section id='runtime' class='section active'>
          <div class='sectionHead'>
            <div class='sectionTitle'>运行参数</div>
            <div class='sectionDesc'></div>
          </div>
          <div class='grid'>
            <div class='field'>
              <div class='label'><span>运行超时</span><span>秒</span></div>
              <input id='runTimeoutSeconds' type='number' min='5' max='3600' step='1'>
              <div class='hint'>用于内存编译和 Run 方法执行，范围 5-3600 秒。</div>
            </div>
            <div class='field'>
              <div class='label'><span>AI API 超时</span><span>秒</span></div>
              <input id='aiApiTimeoutSeconds' type='number' min='30' max='3600' step='1'>
              <div class='hint'>用于模型请求等待，范围 30-3600 秒。</div>
            </div>
            <div class='field'>
              <div class='label'><span>温度</span><span>0.00-1.00</span></div>
              <input id='temperature' type='number' min='0' max='1' step='0.01'>
              <div class='hint'>值越低越稳定，默认偏低以减少代码波动。</div>
            </div>
            <div class='field'>
              <label class='toggle'><input id='autoBackup' type='checkbox'><span>执行前自动备份工作簿</span></label>
              <div class='hint'>建议保持开启，便于批量写入后回滚。</div>
            </div>
            <div class='field'>
              <label class='toggle'><input id='showPaneOnStartup' type='checkbox'><span>打开 Excel 时显示右边栏</span></label>
              <div class='hint'>作为常规启动参数保存，关闭后仍可从功能区手动打开。</div>
            </div>
            <div class='field wide'>
              <div class='label'><span>备份目录</span><span id='backupEffectiveLabel'>默认目录</span></div>
              <input id='piaBackupDirectory' type='text' placeholder='留空使用默认备份目录'>
              <div class='backupActions'>
                <button id='openBackupDirectoryButton' class='btn' type='button'>打开备份文件夹</button>
                <button id='chooseBackupDirectoryButton' class='btn' type='button'>选择备份目录</button>
                <button id='resetBackupDirectoryButton' class='btn' type='button'>恢复默认</button>
              </div>
              <div id='effectiveBackupDirectory' class='hint pathHint'>实际目录: -</div>
              <div id='latestBackupPath' class='hint pathHint'>最近备份: -</div>
            </div>
            <div class='field wide'>
              <div class='label'><span>思考/推理策略</span></div>
              <div class='segmented' id='thinkingSegments'>
                <button class='segment' type='button' data-thinking='speed'><strong>速度</strong><span>关闭推理，响应更快</span></button>
                <button class='segment' type='button' data-thinking='hybrid'><strong>综合</strong><span>失败后自动加强</span></button>
                <button class='segment' type='button' data-thinking='reasoning'><strong>推理</strong><span>复杂任务优先</span></button>
              </div>
            </div>
          </div>
        </section>
        <section id='speech' class='section'>
          <div class='sectionHead'>
            <div class='sectionTitle'>语音输入</div>
            <div class='sectionDesc'></div>
          </div>
          <div class='grid'>
            <div class='field wide'>
              <label class='toggle'><input id='speechEnabled' type='checkbox'><span>启用语音输入</span></label>
            </div>
            <div class='field'>
              <div class='label'><span>阿里云 AppKey</span></div>
              <input id='aliyunAppKey' type='text'>
            </div>
            <div class='field'>
              <div class='label'><span>Token</span></div>
              <input id='aliyunToken' type='password'>
            </div>
            <div class='field wide'>
              <div class='label'><span>TokenEndpoint</span></div>
              <input id='aliyunTokenEndpoint' type='text'>
              <div class='hint'>可选。GET 返回 token 时优先使用动态 token。</div>
            </div>
            <div class='field wide'>
              <div class='label'><span>WebSocket URL</span></div>
              <input id='aliyunWebSocketUrl' type='text'>
            </div>
          </div>
        </section>
        <section id='model' class='section'>
          <div class='sectionHead'>
            <div class='sectionTitle'>模型访问</div>
            <div class='sectionDesc'></div>
          </div>
          <input id='developerModeEnabled' type='checkbox' hidden>
          <select id='modelAccessMode' hidden>
            <option value='Direct'>本地模式</option>
            <option value='Gateway'>网关模式</option>
          </select>
          <div id='gatewayPanel' class='providerPanel' style='margin-top:12px'>
            <div class='grid'>
              <div class='field wide'>
                <div class='label'><span>中心网关地址</span><span></span></div>
                <input id='gatewayBaseUrl' type='text' placeholder='http://127.0.0.1:5100/v1'>
                <div class='hint'>邮箱登录始终使用这里；模型访问模式为网关时，模型路由、后台审计和额度控制也使用这里。</div>
                <div class='backupActions'>
                  <button id='gatewayTestButton' class='btn' type='button'>验证网关</button>
                </div>
                <div id='gatewayTestStatus' class='gatewayTestStatus'>尚未验证网关。</div>
              </div>
              <input id='gatewayApiKey' type='hidden'>
              <input id='gatewayModel' type='hidden'>
            </div>
          </div>
          <div id='providerPanel' class='providerPanel' style='margin-top:12px'>
            <div class='grid'>
              <div class='field wide'>
                <div class='label'><span>直连 Provider</span></div>
                <select id='providerName'></select>
                <div class='hint'>只在本地模式下生效，不影响中心网关地址。</div>
              </div>
              <div class='field'>
                <div class='label'><span>ProviderType</span></div>
                <input id='providerType' type='text'>
              </div>
              <div class='field'>
                <div class='label'><span>Model</span></div>
                <input id='providerModel' type='text'>
              </div>
              <div class='field wide'>
                <div class='label'><span>BaseUrl</span></div>
                <input id='providerBaseUrl' type='text'>
              </div>
              <div class='field wide'>
                <div class='label'><span>ApiKey</span></div>
                <input id='providerApiKey' type='password'>
              </div>
              <div class='field'>
                <label class='toggle'><input id='providerEnabled' type='checkbox'><span>Enabled</span></label>
              </div>
              <div class='field'>
                <label class='toggle'><input id='providerSelectable' type='checkbox'><span>Selectable</span></label>
              </div>
            </div>
          </div>
        </section>
        <section id='appearance' class='section'>
          <div class='sectionHead'>
            <div class='sectionTitle'>界面风格</div>
            <div class='sectionDesc'></div>
          </div>
          <div class='grid'>
            <div class='field wide'>
              <div class='label'><span>界面语言</span></div>
              <select id='uiLanguage'>
                <option value='zh-CN'>中文</option>
                <option value='en-US'>英文</option>
              </select>
            </div>
            <div class='field wide'>
              <div class='themeGrid' id='themeGrid'></div>
            </div>
          </div>
        </section>
      </div>
      <footer class='footer'>
        <div id='footerStatus' class='footerStatus'></div>
        <div class='actions'>
          <button id='closeButton' class='btn' type='button'>关闭</button>
          <button id='saveButton' class='btn primary' type='button'>保存</button>
        </div>
      </footer>
    </main>
  </div>
  <div id='toast' class='toast'></div>
  <script>
    const post = message => {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(message);
      }
    };
    const themes = [
      ['simple', '简洁', 'Simple'],
      ['excel_light_green', '淡绿', 'Light Green'],
      ['excel_green', 'Excel 绿', 'Excel Green'],
      ['glass_clear', '透明玻璃', 'Clear Glass'],
      ['glass_silver', '银白玻璃', 'Silver Glass'],
      ['glass_dark', '深色玻璃', 'Dark Glass'],
      ['deep_red', '深红', 'Deep Red'],
      ['deep_orange', '深橙', 'Deep Orange'],
      ['deep_yellow', '深黄', 'Deep Yellow'],
      ['deep_blue', '深蓝', 'Deep Blue']
    ];
    let state = {};
    let selectedThinkingMode = 'speed';
    let selectedTheme = 'simple';
    let providers = [];
    let settingsDirty = false;
    let settingsHydrating = false;

    function $(id) { return document.getElementById(id); }
    function isEnglish() { return String((state && state.uiLanguage) || '').toLowerCase() === 'en-us'; }
    function i18n(zh, en) { return isEnglish() ? en : zh; }
    function localizeHistoryToast(text) {
      const value = String(text || '');
      if (!isEnglish() || !value) return value;
      const exact = {
        '历史记录已刷新。': 'History refreshed.',
        '已存入存档目录。': 'Saved to archive.',
        '目录名称不能为空。': 'Folder name cannot be empty.',
        '目录已创建。': 'Folder created.',
        '已复制': 'Copied',
        '请输入目录名称': 'Enter a folder name.'
      };
      if (Object.prototype.hasOwnProperty.call(exact, value)) return exact[value];
      return value.replace(/^操作失败[:：]\s*/, 'Operation failed: ');
    }
    function localizeArchiveName(name, isRoot) {
      const value = String(name || '');
      if (!isEnglish()) return value;
      if (isRoot || value === '存档目录') return 'Archive';
      if (value === '我的存档') return 'My Archive';
      return value;
    }
    function applyHistoryUiLanguage() {
      document.documentElement.lang = isEnglish() ? 'en-US' : 'zh-CN';
      document.title = i18n('历史记录与存档目录', 'History and Archive');
      const text = (id, zh, en) => { const el = $(id); if (el) el.textContent = i18n(zh, en); };
      const title = (id, zh, en) => { const el = $(id); if (el) el.title = i18n(zh, en); };
      text('tabHistory', '历史记录', 'History');
      text('tabArchive', '存档目录', 'Archive');
      text('historyCopy', '复制', 'Copy');
      text('historyFill', '填入', 'Fill');
      text('historyAppend', '追加', 'Append');
      text('historySend', '发送', 'Send');
      text('historyArchive', '存档', 'Archive');
      text('historyRefresh', '刷新', 'Refresh');
      text('archiveCopy', '复制', 'Copy');
      text('archiveFill', '填入', 'Fill');
      text('archiveAppend', '追加', 'Append');
      text('archiveSend', '发送', 'Send');
      text('archiveNewFolder', '新建目录', 'New Folder');
      text('archiveRefresh', '刷新', 'Refresh');
      text('closeButton', '关闭', 'Close');
      const search = $('historySearch'); if (search) search.placeholder = i18n('搜索对话记录', 'Search conversations');
      const folder = $('folderName'); if (folder) folder.placeholder = i18n('目录名称', 'Folder name');
      title('historyRefresh', '刷新历史记录', 'Refresh history');
      title('archiveRefresh', '刷新存档目录', 'Refresh archive');
    }
    function asBool(value, fallback) { return typeof value === 'boolean' ? value : fallback; }
    function setValue(id, value) {
      const el = $(id);
      if (el) el.value = value == null ? '' : String(value);
    }
    function setChecked(id, value) {
      const el = $(id);
      if (el) el.checked = !!value;
    }
    function numberValue(id, fallback) {
      const value = Number($(id).value);
      return Number.isFinite(value) ? value : fallback;
    }
    function normalizeTheme(theme) {
      return themes.some(item => item[0] === theme) ? theme : 'simple';
    }
    function currentLanguage() {
      const selector = $('uiLanguage');
      return selector && selector.value === 'en-US' ? 'en-US' : 'zh-CN';
    }
    function isEnglish() {
      return currentLanguage() === 'en-US';
    }
    function i18n(zh, en) {
      return isEnglish() ? en : zh;
    }
    function themeLabel(item) {
      return isEnglish() ? item[2] : item[1];
    }
    function setText(selector, text) {
      const el = document.querySelector(selector);
      if (el) el.textContent = text;
    }
    function setButtonText(id, zh, en) {
      const el = $(id);
      if (el) el.textContent = i18n(zh, en);
    }
    function setHintForInput(id, zh, en) {
      const el = $(id);
      if (el) el.placeholder = i18n(zh, en);
    }
    function setLabelInField(id, zh, en, metaZh, metaEn) {
      const input = $(id);
      const field = input ? input.closest('.field') : null;
      const label = field ? field.querySelector('.label') : null;
      if (!label) return;
      const spans = label.querySelectorAll('span');
      if (spans[0]) spans[0].textContent = i18n(zh, en);
      if (spans[1]) spans[1].textContent = i18n(metaZh || '', metaEn || '');
    }
    function applySettingsUiLanguage() {
      const lang = currentLanguage();
      document.documentElement.lang = lang;
      document.title = i18n('设置', 'Settings');
      setText('.brandTitle', i18n('Excel AI 设置', 'ExcelAI Settings'));
      const tabTexts = {
        runtime: i18n('运行参数', 'Runtime'),
        speech: i18n('语音输入', 'Speech Input'),
        model: i18n('模型访问', 'Model Access'),
        appearance: i18n('界面风格', 'Appearance')
      };
      document.querySelectorAll('.tab').forEach(tab => {
        const label = tab.querySelector('span:last-child');
        if (label) label.textContent = tabTexts[tab.dataset.tab] || label.textContent;
      });
      setText('.sideFoot', '');
      setText('.title', i18n('设置', 'Settings'));
      setText('.subtitle', '');
      setText('#runtime .sectionTitle', i18n('运行参数', 'Runtime'));
      setText('#runtime .sectionDesc', '');
      setText('#speech .sectionTitle', i18n('语音输入', 'Speech Input'));
      setText('#speech .sectionDesc', '');
      setText('#model .sectionTitle', i18n('模型访问', 'Model Access'));
      setText('#model .sectionDesc', '');
      setText('#appearance .sectionTitle', i18n('界面风格', 'Appearance'));
      setText('#appearance .sectionDesc', '');
      setText('#developerNotice', '');
      setLabelInField('runTimeoutSeconds', '运行超时', 'Run Timeout', '秒', 'Seconds');
      setLabelInField('aiApiTimeoutSeconds', 'AI API 超时', 'AI API Timeout', '秒', 'Seconds');
      setLabelInField('temperature', '温度', 'Temperature', '0.00-1.00', '0.00-1.00');
      setLabelInField('piaBackupDirectory', '备份目录', 'Backup Folder', $('piaBackupDirectory').value ? '自定义' : '默认目录', $('piaBackupDirectory').value ? 'Custom' : 'Default');
      setLabelInField('uiLanguage', '界面语言', 'Interface Language', '', '');
      setLabelInField('gatewayBaseUrl', '中心网关地址', 'Gateway Base URL', '', '');
      setLabelInField('gatewayModel', '中心网关模型清单', 'Gateway Model List', 'Models', 'Models');
      setLabelInField('providerName', '直连 Provider', 'Direct Provider', '', '');
      setHintForInput('piaBackupDirectory', '留空使用默认备份目录', 'Leave blank to use the default backup folder');
      const autoBackupText = document.querySelector('#autoBackup')?.closest('label')?.querySelector('span');
      if (autoBackupText) autoBackupText.textContent = i18n('执行前自动备份工作簿', 'Auto backup workbook before execution');
      const speechText = document.querySelector('#speechEnabled')?.closest('label')?.querySelector('span');
      if (speechText) speechText.textContent = i18n('启用语音输入', 'Enable speech input');
      const showPaneText = document.querySelector('#showPaneOnStartup')?.closest('label')?.querySelector('span');
      if (showPaneText) showPaneText.textContent = i18n('打开 Excel 时显示右边栏', 'Show task pane when Excel starts');
      const developerText = document.querySelector('#developerModeEnabled')?.closest('label')?.querySelector('span');
      if (developerText) developerText.textContent = '';
      const thinkingTexts = [
        ['speed', '⚡ 速度', '⚡ Speed', '关闭推理，响应更快', 'No reasoning, faster response'],
        ['hybrid', '⇄ 综合', '⇄ Hybrid', '失败后自动加强', 'Auto strengthen after failures'],
        ['reasoning', '🧠 推理', '🧠 Reasoning', '优先处理复杂任务', 'Prioritize complex tasks']
      ];
      thinkingTexts.forEach(item => {
        const button = document.querySelector(`[data-thinking='${item[0]}']`);
        if (!button) return;
        const strong = button.querySelector('strong');
        const span = button.querySelector('span');
        if (strong) strong.textContent = i18n(item[1], item[2]);
        if (span) span.textContent = i18n(item[3], item[4]);
      });
      setButtonText('openBackupDirectoryButton', '打开备份文件夹', 'Open Backup Folder');
      setButtonText('chooseBackupDirectoryButton', '选择备份目录', 'Choose Backup Folder');
      setButtonText('resetBackupDirectoryButton', '恢复默认', 'Reset Default');
      setButtonText('gatewayTestButton', '验证网关', 'Test Gateway');
      setButtonText('closeButton', '关闭', 'Close');
      setButtonText('saveButton', '保存', 'Save');
      renderThinking();
      renderThemes();
    }
    function showToast(text) {
      if (!text) return;
      const toast = $('toast');
      toast.textContent = text;
      toast.classList.add('visible');
      setTimeout(() => toast.classList.remove('visible'), 1800);
    }
    function switchTab(tabId) {
      document.querySelectorAll('.tab').forEach(tab => tab.classList.toggle('active', tab.dataset.tab === tabId));
      document.querySelectorAll('.section').forEach(section => section.classList.toggle('active', section.id === tabId));
    }
    function renderThinking() {
      document.querySelectorAll('[data-thinking]').forEach(button => {
        button.classList.toggle('active', button.dataset.thinking === selectedThinkingMode);
      });
    }
    function renderThemes() {
      const grid = $('themeGrid');
      grid.innerHTML = themes.map(item => {
        const active = item[0] === selectedTheme ? ' active' : '';
        return `<button class='theme${active}' type='button' data-theme='${item[0]}'><span class='swatch'></span><span>${themeLabel(item)}</span></button>`;
      }).join('');
    }
    function isGatewayProvider(provider) {
      const name = String((provider && provider.providerName) || '').trim().toLowerCase();
      const type = String((provider && provider.providerType) || '').trim().toLowerCase();
      return name === 'excelaigateway' || type === 'excelai_gateway';
    }
    function directProviders() {
      return providers.filter(provider => provider && !isGatewayProvider(provider));
    }
    function selectedProvider() {
      const name = $('providerName').value || '';
      const items = directProviders();
      return items.find(provider => provider.providerName === name) || items[0] || null;
    }
    function fillProvider(provider) {
      provider = provider || {};
      setValue('providerType', provider.providerType || 'openai_compatible');
      setValue('providerModel', provider.model || '');
      setValue('providerBaseUrl', provider.baseUrl || '');
      setValue('providerApiKey', provider.apiKey || '');
      setChecked('providerEnabled', asBool(provider.enabled, true));
      setChecked('providerSelectable', asBool(provider.selectable, true));
    }
    function renderProviders(selectedName) {
      providers = Array.isArray(state.providers) ? state.providers : [];
      const items = directProviders();
      const select = $('providerName');
      select.innerHTML = items.length
        ? items.map(provider => `<option value='${escapeAttr(provider.providerName || '')}'>${escapeHtml(provider.providerName || '')}</option>`).join('')
        : `<option value=''>${i18n('无直连 Provider', 'No direct provider')}</option>`;
      select.disabled = items.length === 0;
      if (selectedName && items.some(provider => provider.providerName === selectedName)) {
        select.value = selectedName;
      } else if (items.length) {
        select.value = items[0].providerName || '';
      }
      fillProvider(selectedProvider());
    }
    function escapeHtml(text) {
      return String(text || '').replace(/[&<>\x22\x27]/g, ch => {
        if (ch === '&') return '&amp;';
        if (ch === '<') return '&lt;';
        if (ch === '>') return '&gt;';
        if (ch === String.fromCharCode(34)) return '&quot;';
        return '&#39;';
      });
    }
    function escapeAttr(text) {
      return escapeHtml(text).replace(/`/g, '&#96;');
    }
    function updateModelSectionVisibility() {
      const enabled = !!state.developerChromeVisible;
      const mode = 'Gateway';
      const notice = $('developerNotice');
      if (notice) notice.style.display = 'none';
      $('developerModeEnabled').disabled = true;
      $('modelAccessMode').disabled = true;
      $('gatewayPanel').style.display = '';
      $('providerPanel').style.display = enabled && mode === 'Direct' ? '' : 'none';
    }
    function collectMessage(type) {
      const providerVisible = $('providerPanel').style.display !== 'none';
      return {
        type,
        runTimeoutSeconds: Math.round(numberValue('runTimeoutSeconds', 600)),
        aiApiTimeoutSeconds: Math.round(numberValue('aiApiTimeoutSeconds', 900)),
        temperature: Math.round(numberValue('temperature', 0.1) * 100) / 100,
        thinkingMode: selectedThinkingMode,
        autoBackupEnabled: $('autoBackup').checked,
        piaBackupDirectory: $('piaBackupDirectory').value || '',
        showPaneOnStartup: $('showPaneOnStartup').checked,
        pageTheme: selectedTheme,
        uiLanguage: $('uiLanguage').value === 'en-US' ? 'en-US' : 'zh-CN',
        speechEnabled: $('speechEnabled').checked,
        aliyunAppKey: $('aliyunAppKey').value || '',
        aliyunToken: $('aliyunToken').value || '',
        aliyunTokenEndpoint: $('aliyunTokenEndpoint').value || '',
        aliyunWebSocketUrl: $('aliyunWebSocketUrl').value || '',
        developerModeEnabled: $('developerModeEnabled').checked,
        modelAccessMode: 'Gateway',
        gatewayBaseUrl: $('gatewayBaseUrl').value || '',
        gatewayApiKey: $('gatewayApiKey').value || '',
        gatewayModel: $('gatewayModel').value || '',
        saveProvider: providerVisible && !!($('providerName').value || '').trim(),
        providerName: $('providerName').value || '',
        providerType: $('providerType').value || '',
        providerModel: $('providerModel').value || '',
        providerBaseUrl: $('providerBaseUrl').value || '',
        providerApiKey: $('providerApiKey').value || '',
        providerEnabled: $('providerEnabled').checked,
        providerSelectable: $('providerSelectable').checked
      };
    }
    function markSettingsDirty() {
      if (!settingsHydrating) {
        settingsDirty = true;
      }
    }
    function postSaveSettings(type) {
      post(collectMessage(type || 'savePiaSettingsDialog'));
      settingsDirty = false;
    }
    function requestCloseSettings() {
      if (!settingsDirty) {
        post({ type: 'closeSettings' });
        return;
      }
      const saveFirst = confirm(i18n('设置有未保存修改。点击“确定”保存并关闭，点击“取消”直接关闭。', 'Settings have unsaved changes. Click OK to save and close, or Cancel to close without saving.'));
      if (saveFirst) {
        postSaveSettings('saveAndClosePiaSettingsDialog');
      } else {
        post({ type: 'closeSettings' });
      }
    }
    window.receivePiaGatewayTestResult = result => {
      const status = $('gatewayTestStatus');
      const button = $('gatewayTestButton');
      const running = !!(result && result.running);
      if (button) button.disabled = running;
      if (!status) return;
      const message = result && result.message ? String(result.message) : '';
      const details = [];
      if (result && result.endpoint) details.push('Endpoint: ' + result.endpoint);
      if (result && result.httpStatusCode) details.push('HTTP: ' + result.httpStatusCode);
      if (!running && result && typeof result.elapsedMilliseconds === 'number' && result.elapsedMilliseconds > 0) details.push(i18n('耗时: ', 'Elapsed: ') + result.elapsedMilliseconds + ' ms');
      status.textContent = [message || (running ? i18n('正在验证中心网关...', 'Testing gateway...') : i18n('网关验证完成。', 'Gateway test completed.')), details.join(' · ')].filter(Boolean).join('\n');
      status.classList.toggle('ok', !!(result && result.success));
      status.classList.toggle('error', !!(result && !result.success && !running));
    };
    window.receivePiaSettingsState = next => {
      settingsHydrating = true;
      state = next || {};
      $('modelBadge').textContent = i18n('当前模型: ', 'Current Model: ') + (state.selectedModelDisplayName || '-');
      $('footerStatus').textContent = '';
      setValue('runTimeoutSeconds', state.piaRunTimeoutSeconds || 600);
      setValue('aiApiTimeoutSeconds', state.piaAiApiTimeoutSeconds || 900);
      setValue('temperature', Number(state.piaTemperature || 0.1).toFixed(2));
      setChecked('autoBackup', state.piaAutoBackupEnabled !== false);
      setValue('piaBackupDirectory', state.piaBackupDirectory || '');
      const effectiveBackup = state.effectivePiaBackupDirectory || '';
      const latestBackup = state.latestWorkbookBackup && state.latestWorkbookBackup.snapshotPath ? state.latestWorkbookBackup.snapshotPath : '';
      $('backupEffectiveLabel').textContent = state.piaBackupDirectory ? i18n('自定义', 'Custom') : i18n('默认目录', 'Default');
      $('effectiveBackupDirectory').textContent = i18n('实际目录: ', 'Effective Folder: ') + (effectiveBackup || '-');
      $('effectiveBackupDirectory').title = effectiveBackup || '';
      $('latestBackupPath').textContent = i18n('最近备份: ', 'Latest Backup: ') + (latestBackup || '-');
      $('latestBackupPath').title = latestBackup || '';
      setChecked('showPaneOnStartup', state.piaShowPaneOnStartup !== false);
      setValue('uiLanguage', state.uiLanguage === 'en-US' ? 'en-US' : 'zh-CN');
      setChecked('speechEnabled', state.speechEnabled !== false);
      setValue('aliyunAppKey', state.aliyunAppKey || '');
      setValue('aliyunToken', state.aliyunToken || '');
      setValue('aliyunTokenEndpoint', state.aliyunTokenEndpoint || '');
      setValue('aliyunWebSocketUrl', state.aliyunWebSocketUrl || 'wss://nls-gateway.cn-shanghai.aliyuncs.com/ws/v1');
      selectedThinkingMode = ['speed', 'hybrid', 'reasoning'].includes(state.piaThinkingMode) ? state.piaThinkingMode : 'speed';
      selectedTheme = normalizeTheme(state.piaPageTheme);
      setChecked('developerModeEnabled', !!state.developerModeEnabled);
      $('modelAccessMode').value = state.modelAccessMode === 'Direct' ? 'Direct' : 'Gateway';
      setValue('gatewayBaseUrl', state.gatewayBaseUrl || '');
      setValue('gatewayApiKey', state.gatewayApiKey || '');
      setValue('gatewayModel', state.gatewayModel || '');
      renderThinking();
      renderThemes();
      renderProviders(state.selectedProviderName || '');
      updateModelSectionVisibility();
      applySettingsUiLanguage();
      showToast(state.toastMessage || '');
      settingsDirty = false;
      settingsHydrating = false;
    };
    document.querySelectorAll('.tab').forEach(tab => tab.addEventListener('click', () => switchTab(tab.dataset.tab)));
    document.querySelectorAll('[data-thinking]').forEach(button => button.addEventListener('click', () => {
      selectedThinkingMode = button.dataset.thinking || 'speed';
      renderThinking();
      markSettingsDirty();
    }));
    $('themeGrid').addEventListener('click', event => {
      const button = event.target.closest('[data-theme]');
      if (!button) return;
      selectedTheme = normalizeTheme(button.dataset.theme);
      renderThemes();
      markSettingsDirty();
    });
    $('providerName').addEventListener('change', () => fillProvider(selectedProvider()));
    $('uiLanguage').addEventListener('change', () => {
      applySettingsUiLanguage();
      markSettingsDirty();
    });
    $('developerModeEnabled').addEventListener('change', () => {
      updateModelSectionVisibility();
      markSettingsDirty();
    });
    $('modelAccessMode').addEventListener('change', () => {
      updateModelSectionVisibility();
      markSettingsDirty();
    });
    document.querySelector('.content').addEventListener('input', markSettingsDirty);
    document.querySelector('.content').addEventListener('change', markSettingsDirty);
    $('gatewayTestButton').addEventListener('click', () => {
      window.receivePiaGatewayTestResult({ running: true, message: i18n('正在验证中心网关...', 'Testing gateway...') });
      post(collectMessage('testPiaGateway'));
    });
    $('openBackupDirectoryButton').addEventListener('click', () => post({ type: 'openPiaBackupDirectory' }));
    $('chooseBackupDirectoryButton').addEventListener('click', () => post({ type: 'choosePiaBackupDirectory' }));
    $('resetBackupDirectoryButton').addEventListener('click', () => {
      setValue('piaBackupDirectory', '');
      markSettingsDirty();
      post({ type: 'resetPiaBackupDirectory' });
    });
    $('closeButton').addEventListener('click', requestCloseSettings);
    $('saveButton').addEventListener('click', () => postSaveSettings('savePiaSettingsDialog'));
    window.addEventListener('keydown', event => {
      if (event.key === 'Escape') {
        event.preventDefault();
        requestCloseSettings();
      }
      if ((event.ctrlKey || event.metaKey) && event.key.toLowerCase() === 's') {
        event.preventDefault();
        postSaveSettings('savePiaSettingsDialog');
      }
    });
    applySettingsUiLanguage();
    post({ type: 'pageReady' });
  </script>
</body>
</html>
""";
    }
}
