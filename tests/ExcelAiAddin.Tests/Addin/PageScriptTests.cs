/*
 * Collects the HTML and executed scripts of the pane, the settings page and the history page from
 * a running harness, then adds extra pane states and UI checks. AssertPageRuns injects Shim at the
 * top of head, and the recorded scripts plus Check before the closing body tag. It then runs
 * Chromium with --dump-dom and parses the JSON that Check writes between markers. Shim must run
 * before the page's scripts so their errors are caught; Check runs last, so the page's functions
 * exist when the scripts are replayed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// Loads the pages the pane builds (its own, the settings page and the history page) in
    /// headless Chromium with a window.chrome.webview stand-in, replays every script the pane ran
    /// on each, then a state with one log entry of each kind and a click on every button, and
    /// fails on any script error or on a called function that nothing defines.
    /// </summary>
    public sealed class PageScriptTests : IClassFixture<GatewayStubFixture>
    {
        /// <summary>
        /// Runs before any page script. It records errors and unhandled rejections and swaps in a
        /// messaging object that only collects posts. It also makes alert, confirm and prompt
        /// return at once, with confirm declining, so button clicks never block headless Chromium.
        /// </summary>
        private const string Shim = @"
window.__pageErrors = [];
window.addEventListener('error', e => window.__pageErrors.push(String(e.message) + ' (line ' + e.lineno + ')'));
window.addEventListener('unhandledrejection', e => window.__pageErrors.push('unhandled rejection: ' + String(e.reason && (e.reason.stack || e.reason))));
window.chrome = window.chrome || {};
window.chrome.webview = { posted: [], postMessage: message => window.chrome.webview.posted.push(message) };
window.alert = () => {}; window.confirm = () => false; window.prompt = () => null;";

        // Calls are found in the script text once strings, comments and regex literals are taken
        // out; a called name that no declaration, parameter or global provides is reported.
        private const string Check = @"
(function () {
  function codeOnly(src) {
    let out = '', i = 0, last = '';
    const stack = [];
    while (i < src.length) {
      const c = src[i], n = src[i + 1];
      if (stack.length && stack[stack.length - 1] === '`') {
        if (c === '\\') { i += 2; continue; }
        if (c === '`') { stack.pop(); out += ' '; last = ')'; i++; continue; }
        if (c === '$' && n === '{') { stack.push('{'); out += ' '; i += 2; last = '('; continue; }
        i++; continue;
      }
      if (c === '/' && n === '/') { while (i < src.length && src[i] !== '\n') i++; continue; }
      if (c === '/' && n === '*') { i = src.indexOf('*/', i + 2) + 2; if (i < 2) break; continue; }
      if (c === ""'"" || c === '""') { i++; while (i < src.length && src[i] !== c) { if (src[i] === '\\') i++; i++; } i++; out += ' 0 '; last = '0'; continue; }
      if (c === '`') { stack.push('`'); i++; continue; }
      if (c === '/' && (last === '' || '(,=:[!&|?{};+-*%<>~^'.indexOf(last) >= 0 || /(return|typeof|case)$/.test(out.trimEnd()))) {
        i++; let cls = false;
        while (i < src.length && (src[i] !== '/' || cls)) { if (src[i] === '\\') i++; else if (src[i] === '[') cls = true; else if (src[i] === ']') cls = false; i++; }
        i++; while (/[a-z]/.test(src[i] || '')) i++;
        out += ' 0 '; last = '0'; continue;
      }
      if (c === '{' && stack.length) stack.push('{');
      if (c === '}' && stack.length && stack[stack.length - 1] === '{') { stack.pop(); if (stack.length && stack[stack.length - 1] === '`') { i++; continue; } }
      out += c;
      if (!/\s/.test(c)) last = c;
      i++;
    }
    return out;
  }
  const code = Array.from(document.scripts).filter(s => !s.hasAttribute('data-page-check')).map(s => codeOnly(s.textContent)).join('\n');
  const declared = new Set();
  const addNames = text => String(text || '').split(/[^A-Za-z0-9_$]+/).forEach(name => name && declared.add(name));
  const declRe = /function\s*\*?\s*([A-Za-z_$][\w$]*)?\s*\(([^)]*)\)|(?:const|let|var|class)\s+([A-Za-z_$][\w$]*)|(?:const|let|var)\s*[{\[]([^}\]]*)[}\]]|\(([^()]*)\)\s*=>|([A-Za-z_$][\w$]*)\s*=>|catch\s*\(\s*([A-Za-z_$][\w$]*)/g;
  let m;
  while ((m = declRe.exec(code))) { for (let k = 1; k <= 7; k++) addNames(m[k]); }
  const keywords = ['if', 'for', 'while', 'switch', 'catch', 'function', 'return', 'typeof', 'new', 'await', 'async', 'super', 'do', 'else', 'in', 'of', 'void', 'delete', 'throw', 'case', 'yield'];
  const called = new Set();
  const callRe = /(?<![.\w$])([A-Za-z_$][\w$]*)\s*\(/g;
  while ((m = callRe.exec(code))) called.add(m[1]);
  const undefinedCalls = Array.from(called).filter(name => keywords.indexOf(name) < 0 && !declared.has(name) && (0, eval)('typeof ' + name) === 'undefined');
  const thrown = [];
  window.__pageCheckScripts.forEach(script => { try { (0, eval)(script); } catch (e) { thrown.push(String(e && (e.stack || e)).slice(0, 400)); } });
  document.querySelectorAll('button').forEach(button => { try { button.click(); } catch (e) { thrown.push(button.id + ': ' + e); } });
  setTimeout(() => {
    const pre = document.createElement('pre');
    pre.textContent = '@@PAGE' + 'CHECK@@' + JSON.stringify({ errors: window.__pageErrors.concat(thrown), undefinedCalls: undefinedCalls }) + '@@END@@';
    document.body.appendChild(pre);
  }, 1500);
})();";

        private readonly GatewayStubFixture _gateway;
        private readonly ITestOutputHelper _output;

        public PageScriptTests(GatewayStubFixture gateway, ITestOutputHelper output)
        {
            _gateway = gateway;
            _output = output;
        }

        [Fact]
        public void ThePagesDefineEveryFunctionTheyCallAndRunWithoutScriptErrors()
        {
            // Only these two Linux install paths are tried; when neither exists the test fails
            // with install advice instead of being skipped.
            string chromium = new[] { "/usr/bin/chromium", "/usr/bin/chromium-browser" }.FirstOrDefault(File.Exists);
            Assert.True(chromium != null, "Chromium is not installed (apt-get install -y chromium); the page check cannot run.");

            // providers.json in the config root points the gateway at the stub fixture's address.
            using (var h = AddinHarness.Start(configure: root => File.WriteAllText(Path.Combine(root, "providers.json"), JsonConvert.SerializeObject(new { GatewayBaseUrl = _gateway.BaseUrl }))))
            {
                // Both posts make the pane run scripts that are recorded and replayed later; the
                // check on the clean example group below depends on the second one.
                h.Post(new { type = "openPathInExplorer", path = "/nonexistent/file.xlsx" });
                h.Post(new { type = "openDataCleaningAssistant" });
                // Each dialog is sent pageReady so it has run its state script before its HTML and
                // scripts are captured.
                WebView2 settings = WebDialog.Open(h, new { type = "openPiaSettingsDialog" });
                WebDialog.Send(settings, new { type = "pageReady" }, "receivePiaSettingsState");
                WebView2 history = WebDialog.Open(h, new { type = "openPromptHistoryDialog", limit = 300 });
                WebDialog.Send(history, new { type = "pageReady" }, "receivePiaPromptHistoryDialogState");
                // The pane holds exactly one WebView2, and its scripts are copied on the UI thread
                // into a list that the test can extend.
                WebView2 pane = h.Invoke(() => h.Pane.Controls.OfType<WebView2>().Single());
                var paneScripts = h.Invoke(() => pane.ExecutedScripts.ToList());
                JObject state = h.State;
                // Replaces the logs with one entry for each message kind so every log renderer
                // runs; only the last entry has an actionPath, which brings up its open-path
                // button.
                state["logs"] = JArray.FromObject(new[]
                {
                    Log("提交的提示词。", "把 A1 写成 OK", null), Log("AI万能助手。", "你好", null), Log("执行结果。", "合计：3", null),
                    Log("本次运行总耗时。", "1.2 秒", null), Log("执行完成。", "耗时: 1 秒", null), Log("AI 返回流。", "[片段]\nabc", null),
                    Log("已备份工作簿。", "/tmp/book.xlsx", "/tmp/book.xlsx")
                });
                // The same state is replayed twice, the second time with developerChromeVisible
                // set, so both layouts are rendered.
                paneScripts.Add("window.receivePiaGeneratedClassInMemoryCompileTestState(" + state.ToString(Formatting.None) + ");");
                state["developerChromeVisible"] = true;
                paneScripts.Add("window.receivePiaGeneratedClassInMemoryCompileTestState(" + state.ToString(Formatting.None) + ");");
                // These scripts throw inside the replay, which Check records as errors. The clean
                // example group must be open, and clicking the thinking-mode select must open the
                // upward menu before Escape closes it.
                paneScripts.Add("if (piaPromptExamplesPanel.hidden || piaPromptExampleActiveGroup !== 'clean') { throw new Error('the data-cleaning examples are not open'); }");
                paneScripts.Add("document.querySelector('.piaUpSelectHost.thinkingMode .piaUpSelectButton').click(); if (!piaUpwardSelectOpen) { throw new Error('the thinking-mode menu did not open'); } window.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape' }));");
                AssertPageRuns(chromium, "pane", pane.DocumentHtml, paneScripts);
                AssertPageRuns(chromium, "settings", settings.DocumentHtml, settings.ExecutedScripts.ToList());
                AssertPageRuns(chromium, "history", history.DocumentHtml, history.ExecutedScripts.ToList());
            }
        }

        private static object Log(string message, string detail, string actionPath)
        {
            // The log entry shape the page renders, with empty attachment arrays.
            return new { timestamp = "12:00:00", level = "info", message, detail, actionPath, imageAttachments = new object[0], fileAttachments = new object[0] };
        }

        private void AssertPageRuns(string chromium, string name, string html, IList<string> scripts)
        {
            // EscapeHtml writes characters such as < and > as Unicode escapes, so a recorded
            // script containing a closing script tag cannot end the injected element early.
            string scriptsJson = JsonConvert.SerializeObject(scripts, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
            // Exactly one head tag is required, so the shim lands in one known place.
            Assert.Equal(1, Regex.Matches(html, "<head>").Count);
            html = html.Replace("<head>", "<head><script data-page-check>" + Shim + "</script>");
            // LastIndexOf picks the real closing tag even if earlier text contains the same
            // characters.
            int end = html.LastIndexOf("</body>", StringComparison.Ordinal);
            Assert.True(end > 0, name + ": the page has no </body>.");
            // Placed at the end of body so it runs after the page's own scripts; the
            // data-page-check attribute keeps both injected scripts out of the undefined-call
            // scan.
            html = html.Insert(end, "<script data-page-check>window.__pageCheckScripts = " + scriptsJson + ";" + Check + "</script>");
            // A separate folder for each page holds the HTML and the Chromium profile, and finally
            // deletes it even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "page-check-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, name + ".html");
            File.WriteAllText(file, html);
            try
            {
                // --virtual-time-budget lets Check's 1.5-second timer fire in virtual time before
                // --dump-dom prints the DOM.
                var start = new ProcessStartInfo(chromium,
                    "--headless --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --disable-sync --no-first-run " +
                    "--user-data-dir=\"" + Path.Combine(folder, "profile") + "\" --virtual-time-budget=5000 --dump-dom \"file://" + file + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                string dom;
                using (Process process = Process.Start(start))
                {
                    // Stderr is drained and discarded so a full error pipe cannot stall Chromium
                    // while stdout is being read.
                    process.ErrorDataReceived += (sender, e) => { };
                    process.BeginErrorReadLine();
                    // Stdout is read asynchronously before waiting, because waiting first could
                    // deadlock on a full pipe; after a kill the read still ends with whatever was
                    // printed.
                    var read = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(60000))
                    {
                        process.Kill();
                    }

                    dom = read.Result;
                }

                // Check builds its marker from two pieces, so the script's own source text in the
                // dump does not match; only the emitted pre element does.
                Match result = Regex.Match(dom, "@@PAGECHECK@@(.*?)@@END@@");
                Assert.True(result.Success, name + ": Chromium gave no page check result.");
                // The dumped DOM HTML-escapes the pre element's text, so entities are decoded
                // before the JSON is parsed.
                JObject check = JObject.Parse(System.Net.WebUtility.HtmlDecode(result.Groups[1].Value));
                // Written to the test output before asserting, so a failure still shows the full
                // error and call lists.
                _output.WriteLine(name + ": " + check.ToString(Formatting.None));
                Assert.Empty(check["errors"]);
                Assert.Empty(check["undefinedCalls"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
