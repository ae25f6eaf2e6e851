/*
 * Rewrites the task pane's HTML text to add history-panel features: extra CSS, a moved history
 * panel, an archive button, replacement history script and panel dragging. Every edit is a literal
 * string match, so each anchor must match the base page exactly, including its indentation and \n
 * line endings. An anchor that is not found leaves that part unchanged without any error.
 */
namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        private static string InjectPiaHistoryOverlayAssets(string html)
        {
            // Calling Replace on a null string would throw, so null and empty input come back
            // unchanged.
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            string injectedHtml = html.Replace(
                "  </style>",
                BuildPiaHistoryOverlayCss() + System.Environment.NewLine + "  </style>");

            // The panel markup runs from its opening div up to the prompt resize handle. It is cut
            // out and put back before the script tag, and it stays in place if either anchor is
            // missing.
            int historyMarkupStart = injectedHtml.IndexOf(
                "      <div id='historyPanel' class='historyPanel'>",
                System.StringComparison.Ordinal);
            // Starting this search at the panel start keeps an earlier resize handle from being
            // matched.
            int historyMarkupEnd = historyMarkupStart >= 0
                ? injectedHtml.IndexOf(
                    "      <div id='promptResizeHandle'",
                    historyMarkupStart,
                    System.StringComparison.Ordinal)
                : -1;
            if (historyMarkupStart >= 0 && historyMarkupEnd > historyMarkupStart)
            {
                string historyMarkup = injectedHtml.Substring(
                    historyMarkupStart,
                    historyMarkupEnd - historyMarkupStart);
                injectedHtml = injectedHtml.Remove(historyMarkupStart, historyMarkupEnd - historyMarkupStart);
                injectedHtml = injectedHtml.Replace("  <script>", historyMarkup + "  <script>");
            }

            injectedHtml = injectedHtml.Replace(
                "        <div class='historyActions'>\n          <button id='historyUse' class='tiny' type='button' title='将选中历史追加到输入框'>填入</button>\n        </div>",
                "        <div class='historyActions'>\n          <button id='historyArchive' class='tiny' type='button' title='将选中历史存入 SQLite 存档'>存档</button>\n          <button id='historyUse' class='tiny' type='button' title='将选中历史填入输入框'>填入</button>\n        </div>");

            // The span from getFilteredPromptHistory up to setHistoryOpen is replaced by the
            // clean, grouped and archive scripts. Any function in that span that later code still
            // calls must be defined again by them.
            int promptFilterStart = injectedHtml.IndexOf(
                "    function getFilteredPromptHistory() {\n",
                System.StringComparison.Ordinal);
            int promptFilterEnd = injectedHtml.IndexOf(
                "    function setHistoryOpen(nextOpen) {\n",
                System.StringComparison.Ordinal);
            if (promptFilterStart >= 0 && promptFilterEnd > promptFilterStart)
            {
                injectedHtml = injectedHtml.Substring(0, promptFilterStart)
                    + BuildPiaHistoryPromptCleanScript()
                    + BuildPiaHistoryGroupedScript()
                    + BuildPiaHistoryArchiveScript()
                    + injectedHtml.Substring(promptFilterEnd);
            }

            // The archive button falls back to a stub whose addEventListener does nothing, so the
            // later archive click wiring still runs if the button markup was never added.
            injectedHtml = injectedHtml.Replace(
                "    const historyUseButton = document.getElementById('historyUse');",
                "    const historyUseButton = document.getElementById('historyUse');\n    const historyArchiveButton = document.getElementById('historyArchive') || { disabled: false, addEventListener: function(){} };\n    const historyDragHandle = historyPanel ? historyPanel.querySelector('.historyHead') : null;");
            injectedHtml = injectedHtml.Replace(
                "    let selectedHistoryIndex = -1;",
                "    let selectedHistoryIndex = -1;\n    let historyDragActive = false;\n    let historyDragOffsetX = 0;\n    let historyDragOffsetY = 0;");
            injectedHtml = injectedHtml.Replace(
                "      return String((promptHistory[selectedHistoryIndex] || {}).prompt || '').trim();",
                "      return cleanHistoryPromptText((promptHistory[selectedHistoryIndex] || {}).prompt || '');");
            // Selecting history now replaces the prompt text instead of appending to it.
            injectedHtml = injectedHtml.Replace(
                "    function useSelectedHistory() {\n      const selectedPrompt = getSelectedHistoryPrompt();\n      if (!selectedPrompt || busy) {\n        return;\n      }\n\n      appendToPrompt(selectedPrompt);\n    }",
                "    function useSelectedHistory() {\n      const selectedPrompt = getSelectedHistoryPrompt();\n      if (!selectedPrompt || busy) {\n        return;\n      }\n\n      replacePrompt(selectedPrompt);\n    }");
            // This edit must come after the splice above. Otherwise the drag script would sit
            // inside the span ending at setHistoryOpen and be cut out.
            injectedHtml = injectedHtml.Replace(
                "    function setHistoryOpen(nextOpen) {",
                BuildPiaHistoryDragScript() + System.Environment.NewLine + "    function setHistoryOpen(nextOpen) {");
            // Opening the panel first resets its position when needed, then asks the host for up
            // to 300 entries.
            injectedHtml = injectedHtml.Replace(
                "      if (historyOpen) {\n        post({ type: 'requestPromptHistory', limit: 300 });",
                "      if (historyOpen) {\n        resetHistoryPanelPositionIfNeeded();\n        post({ type: 'requestPromptHistory', limit: 300 });");
            injectedHtml = injectedHtml.Replace(
                "    historyCloseButton.addEventListener('click', () => {\n      setHistoryOpen(false);\n      historyToggleButton.focus();\n    });",
                "    historyCloseButton.addEventListener('click', () => {\n      setHistoryOpen(false);\n      historyToggleButton.focus();\n    });\n    if (historyDragHandle) {\n      historyDragHandle.addEventListener('mousedown', beginHistoryPanelDrag);\n    }");
            injectedHtml = injectedHtml.Replace(
                "    historyUseButton.addEventListener('click', () => {\n      useSelectedHistory();\n    });",
                "    historyUseButton.addEventListener('click', () => {\n      useSelectedHistory();\n    });\n    historyArchiveButton.addEventListener('click', archiveSelectedHistoryPrompt);");
            // While a history drag is active, mouse moves only move the panel and skip the
            // workspace and prompt resize updates.
            injectedHtml = injectedHtml.Replace(
                "    window.addEventListener('mousemove', event => {\n      updateDrag(event.clientY);\n      updatePromptResize(event.clientY);\n    });",
                "    window.addEventListener('mousemove', event => {\n      if (historyDragActive) {\n        updateHistoryPanelDrag(event);\n        return;\n      }\n      updateDrag(event.clientY);\n      updatePromptResize(event.clientY);\n    });");
            injectedHtml = injectedHtml.Replace(
                "    window.addEventListener('mouseup', () => {\n      endDrag();\n      endPromptResize();\n    });",
                "    window.addEventListener('mouseup', () => {\n      endDrag();\n      endPromptResize();\n      endHistoryPanelDrag();\n    });");
            injectedHtml = injectedHtml.Replace(
                "    window.addEventListener('resize', () => {\n      applyPromptHeight(promptHeight);\n      applyWorkspaceRatio();\n    });",
                "    window.addEventListener('resize', () => {\n      applyPromptHeight(promptHeight);\n      applyWorkspaceRatio();\n      keepHistoryPanelInViewport();\n    });");
            return injectedHtml;
        }
    }
}
