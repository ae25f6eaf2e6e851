/*
 * Returns one self-contained HTML page, as a string, for a dialog that browses past prompts and
 * manages an archive folder tree. The page talks to its host only through WebView2's
 * window.chrome.webview.postMessage. It announces itself with a pageReady message. The host
 * answers by calling window.receivePiaPromptHistoryDialogState with the history items, the archive
 * tree, the root path, the selected path, the language and an optional toast, and each such call
 * re-renders everything. Every user action, including insert, send, archive, delete, move,
 * reorder, rename, new folder, refresh and close, goes back to the host as a typed message rather
 * than changing data locally.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Models;
using ExcelAiAddin.Vsto.Services;
using Microsoft.Office.Tools.Ribbon;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using ExcelAiAddIn.Vsto;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        /// <summary>
        /// Picks the language with UiLanguage.IsEnglish, so any value it does not treat as English
        /// gets the Chinese page. The method keeps no state. The English page is built fresh on
        /// each call by string replacement over the Chinese template, so both languages share one
        /// copy of the markup, styles and script. Any edit to the template's static labels must
        /// keep the exact substrings the English replacements search for. Otherwise that label
        /// silently stays Chinese until the script's applyHistoryUiLanguage relabels it after the
        /// first state push.
        /// </summary>
        private static string BuildPiaPromptHistoryDialogHtml(string uiLanguage)
        {
            // The verbatim literal holds no double-quote character: HTML attributes use single
            // quotes, and escapeHtml writes the double quote as \x22 and String.fromCharCode(34).
            // Adding a plain double quote would end the C# string unless it is doubled. The script
            // expects tree nodes shaped as { path, name, isDirectory, parentPath, children,
            // prompt, modifiedText }. It keeps selection by index into historyItems and by node
            // path. Drag works both through pointer events and through HTML5 drag events. A
            // pointer drag becomes active only after the pointer moves 6 px (|dx|+|dy|), and
            // suppressNextArchiveClick swallows the click that follows for 120 ms.
            const string zhHtml = @"
<!doctype html>
<html lang='zh-CN'>
<head>
  <meta charset='utf-8'>
  <meta http-equiv='X-UA-Compatible' content='IE=edge'>
  <meta name='viewport' content='width=device-width, initial-scale=1'>
  <title>对话记录</title>
  <style>
    :root {
      --bg: #eef4fb;
      --panel: #ffffff;
      --panel-soft: rgba(255,255,255,0.72);
      --line: rgba(100,116,139,0.22);
      --line-strong: rgba(71,85,105,0.34);
      --text: #172033;
      --muted: #64748b;
      --accent: #2563eb;
      --accent-soft: rgba(37,99,235,0.10);
      --accent-line: rgba(37,99,235,0.30);
      --teal: #0f766e;
      --teal-soft: rgba(15,118,110,0.11);
      --amber: #a16207;
      --amber-soft: rgba(217,119,6,0.12);
      --danger: #b91c1c;
      --shadow: 0 18px 42px rgba(31,41,55,0.14);
    }
    * { box-sizing: border-box; }
    html, body { height: 100%; margin: 0; }
    body {
      font-family: 'Segoe UI', 'Microsoft YaHei UI', 'PingFang SC', sans-serif;
      color: var(--text);
      background: linear-gradient(180deg, #f8fbff 0%, var(--bg) 100%);
      overflow: hidden;
      letter-spacing: 0;
      font-size: 12px;
    }
    button, input {
      font: inherit;
      letter-spacing: 0;
    }
    button {
      border: 1px solid var(--line-strong);
      border-radius: 6px;
      background: #fff;
      color: var(--text);
      height: 32px;
      padding: 0 12px;
      cursor: pointer;
      white-space: nowrap;
    }
    button:hover:enabled {
      border-color: var(--accent-line);
      background: var(--accent-soft);
    }
    button:disabled {
      opacity: 0.45;
      cursor: default;
    }
    .primary {
      background: var(--accent);
      border-color: var(--accent);
      color: #fff;
    }
    .primary:hover:enabled {
      background: #1d4ed8;
      color: #fff;
    }
    .dangerButton {
      color: var(--danger);
      border-color: rgba(185, 28, 28, 0.32);
      background: #fff;
    }
    .dangerButton:hover:enabled {
      color: #991b1b;
      border-color: rgba(185, 28, 28, 0.48);
      background: rgba(220, 38, 38, 0.10);
    }
    .shell {
      height: 100%;
      display: grid;
      grid-template-rows: minmax(0, 1fr) auto;
      gap: 8px;
      padding: 12px;
    }
    .topbar {
      display: flex;
      align-items: center;
      justify-content: flex-start;
      gap: 12px;
      min-height: 34px;
    }
    .title {
      margin: 0;
      font-size: 20px;
      font-weight: 700;
      line-height: 1.2;
    }
    .subtitle {
      display: none;
    }
    .stats {
      display: flex;
      align-items: center;
      gap: 8px;
      flex-wrap: wrap;
      justify-content: flex-end;
    }
    .chip {
      height: 28px;
      display: inline-flex;
      align-items: center;
      gap: 6px;
      padding: 0 10px;
      border-radius: 999px;
      border: 1px solid var(--line);
      background: rgba(255,255,255,0.72);
      color: var(--muted);
      font-size: 12px;
    }
    .layout {
      min-height: 0;
      display: grid;
      grid-template-rows: auto minmax(0, 1fr);
      gap: 8px;
    }
    .nav {
      display: flex;
      align-items: center;
      gap: 6px;
      border: 0;
      background: transparent;
      border-radius: 8px;
      padding: 0;
      box-shadow: none;
      font-size: 12px;
    }
    .tabButton {
      width: auto;
      min-width: 96px;
      height: 34px;
      text-align: center;
      margin-bottom: 0;
      background: transparent;
      border-color: transparent;
      color: var(--muted);
      font-weight: 600;
      font-size: 12px;
    }
    .tabButton.active {
      color: var(--accent);
      background: var(--accent-soft);
      border-color: var(--accent-line);
    }
    .main {
      min-width: 0;
      min-height: 0;
      border: 1px solid var(--line);
      background: var(--panel);
      border-radius: 8px;
      box-shadow: var(--shadow);
      overflow: hidden;
      font-size: 12px;
    }
    .view {
      height: 100%;
      min-height: 0;
      display: none;
      grid-template-rows: auto minmax(0, 1fr);
    }
    .view.active {
      display: grid;
    }
    .toolbar {
      display: flex;
      align-items: center;
      gap: 8px;
      padding: 8px;
      border-bottom: 1px solid var(--line);
      background: #fbfdff;
    }
    .toolbar input {
      height: 30px;
      border: 1px solid var(--line-strong);
      border-radius: 6px;
      padding: 0 10px;
      outline: none;
      background: #fff;
      color: var(--text);
    }
    .toolbar input:focus {
      border-color: var(--accent);
      box-shadow: 0 0 0 3px var(--accent-soft);
    }
    .search {
      min-width: 240px;
      flex: 1 1 260px;
    }
    .folderName {
      width: 180px;
    }
    .split {
      min-height: 0;
      display: grid;
      grid-template-columns: minmax(300px, 38%) minmax(0, 1fr);
      gap: 0;
    }
    .listPane, .treePane {
      min-height: 0;
      border-right: 1px solid var(--line);
      overflow: auto;
      background: #f8fbff;
    }
    .previewPane {
      min-width: 0;
      min-height: 0;
      display: flex;
      flex-direction: column;
      background: #fff;
    }
    .previewMeta {
      min-height: 38px;
      padding: 8px 10px;
      border-bottom: 1px solid var(--line);
      color: var(--muted);
      font-size: 11px;
      line-height: 1.45;
    }
    .backupPathPanel {
      padding: 8px 10px;
      border-bottom: 1px solid var(--line);
      background: #f8fbff;
    }
    .backupPathPanel[hidden] {
      display: none;
    }
    .backupPathLabel {
      color: var(--muted);
      font-size: 11px;
      margin-bottom: 5px;
    }
    .backupPathButton {
      width: 100%;
      height: auto;
      min-height: 32px;
      display: grid;
      grid-template-columns: minmax(0, 1fr) auto;
      align-items: center;
      gap: 8px;
      text-align: left;
      border-color: rgba(15,118,110,0.24);
      background: var(--teal-soft);
      color: #0f4f49;
    }
    .backupPathButton:hover:enabled {
      border-color: rgba(15,118,110,0.42);
      background: rgba(15,118,110,0.15);
    }
    .backupPathName,
    .backupPathFull {
      min-width: 0;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .backupPathName {
      font-weight: 700;
    }
    .backupPathFull {
      grid-column: 1 / -1;
      color: var(--muted);
      font-size: 11px;
      font-family: Consolas, 'Cascadia Code', monospace;
    }
    .backupPathLocate {
      color: var(--teal);
      font-weight: 700;
      font-size: 11px;
    }
    .previewText {
      flex: 1 1 auto;
      min-height: 0;
      margin: 0;
      padding: 12px;
      overflow: auto;
      white-space: pre-wrap;
      word-break: break-word;
      font-family: 'Microsoft YaHei UI', 'Segoe UI', sans-serif;
      font-size: 12px;
      line-height: 1.55;
      color: #111827;
      background: #fff;
    }
    .actions {
      display: flex;
      align-items: center;
      justify-content: flex-end;
      gap: 8px;
      min-height: 46px;
      padding: 8px;
      border-top: 1px solid var(--line);
      background: #fbfdff;
    }
    .historyItem {
      width: 100%;
      height: auto;
      display: block;
      text-align: left;
      padding: 9px 10px;
      border: 0;
      border-bottom: 1px solid var(--line);
      border-radius: 0;
      background: transparent;
      color: var(--text);
    }
    .historyItem[draggable='true'] {
      cursor: grab;
    }
    .historyItem[data-history-draggable='true'] {
      cursor: grab;
      touch-action: none;
    }
    .historyItem.dragging {
      opacity: 0.52;
      background: var(--accent-soft);
    }
    .historyItem[draggable='true']:active {
      cursor: grabbing;
    }
    .historyItem:hover {
      background: #eef6ff;
    }
    .historyItem.selected {
      background: var(--accent-soft);
      box-shadow: inset 3px 0 0 var(--accent);
    }
    .historyHead {
      display: flex;
      align-items: center;
      justify-content: flex-end;
      gap: 8px;
      margin-bottom: 4px;
      color: var(--muted);
      font-size: 11px;
    }
    .historyModel {
      max-width: 100%;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      color: var(--teal);
      font-weight: 600;
    }
    .historyPrompt {
      display: -webkit-box;
      -webkit-line-clamp: 2;
      -webkit-box-orient: vertical;
      overflow: hidden;
      font-size: 12px;
      line-height: 1.4;
    }
    .dateGroup {
      border-bottom: 1px solid var(--line);
    }
    .dateGroupTitle {
      position: sticky;
      top: 0;
      z-index: 1;
      min-height: 30px;
      display: flex;
      align-items: center;
      padding: 0 10px;
      background: #eef4fb;
      color: #334155;
      border-bottom: 1px solid rgba(100,116,139,0.16);
      font-weight: 700;
      font-size: 12px;
    }
    .historyBackup {
      display: inline-flex;
      margin-top: 6px;
      padding: 2px 7px;
      border-radius: 999px;
      background: var(--amber-soft);
      color: var(--amber);
      font-size: 11px;
    }
    .empty {
      color: var(--muted);
      padding: 20px;
      text-align: center;
      font-size: 12px;
    }
    .archiveTree {
      padding: 8px;
    }
    .archiveDragHint {
      margin-left: auto;
      color: rgba(100,116,139,0.76);
      background: rgba(15,118,110,0.06);
      border: 1px solid rgba(15,118,110,0.14);
      border-radius: 999px;
      padding: 4px 10px;
      font-size: 11px;
      line-height: 1.4;
    }
    .archiveRow {
      width: 100%;
      min-height: 28px;
      height: auto;
      display: grid;
      grid-template-columns: 18px 20px minmax(0, 1fr) auto;
      align-items: center;
      gap: 8px;
      text-align: left;
      border-color: transparent;
      background: transparent;
      color: var(--text);
      padding: 4px 7px;
      margin: 1px 0;
    }
    .archiveRow.file {
      cursor: default;
      grid-template-columns: 20px minmax(0, 1fr) auto;
    }
    .archiveRow[draggable='true'] {
      cursor: grab;
    }
    .archiveRow[data-archive-draggable='true'] {
      touch-action: none;
    }
    .archiveRow[draggable='true']:active {
      cursor: grabbing;
    }
    .archiveRow.file .disclosure {
      display: none;
    }
    .archiveRow.dragging {
      opacity: 0.70;
      background: rgba(37,99,235,0.08);
      border-color: rgba(37,99,235,0.26);
      box-shadow: inset 3px 0 0 rgba(37,99,235,0.55);
    }
    body.archivePointerDragging {
      cursor: grabbing;
      user-select: none;
    }
    .archiveRow.dropBefore {
      box-shadow: inset 0 2px 0 var(--accent);
    }
    .archiveRow.dropAfter {
      box-shadow: inset 0 -2px 0 var(--accent);
    }
    .archiveRow.dropInto {
      background: var(--teal-soft);
      border-color: rgba(15,118,110,0.34);
      box-shadow: inset 0 0 0 2px rgba(15,118,110,0.18);
    }
    .archiveRow:hover {
      background: #eef6ff;
      border-color: var(--line);
    }
    .archiveRow.selected {
      background: var(--teal-soft);
      border-color: rgba(15,118,110,0.26);
      color: #0f4f49;
    }
    .disclosure {
      color: var(--muted);
      text-align: center;
      font-weight: 700;
    }
    .nodeIcon {
      width: 16px;
      height: 14px;
      display: inline-block;
      position: relative;
      flex: 0 0 auto;
      cursor: grab;
    }
    .nodeIcon:active {
      cursor: grabbing;
    }
    .nodeIcon.folder {
      border: 1px solid rgba(15,118,110,0.46);
      border-radius: 3px;
      background: rgba(15,118,110,0.12);
    }
    .nodeIcon.folder::before {
      content: '';
      position: absolute;
      left: 1px;
      top: -4px;
      width: 8px;
      height: 4px;
      border: 1px solid rgba(15,118,110,0.46);
      border-bottom: 0;
      border-radius: 3px 3px 0 0;
      background: rgba(15,118,110,0.12);
    }
    .nodeIcon.record {
      border: 1px solid rgba(37,99,235,0.42);
      border-radius: 3px;
      background: rgba(37,99,235,0.10);
    }
    .nodeIcon.record::before,
    .nodeIcon.record::after {
      content: '';
      position: absolute;
      left: 3px;
      right: 3px;
      height: 1px;
      background: rgba(37,99,235,0.46);
    }
    .nodeIcon.record::before { top: 4px; }
    .nodeIcon.record::after { top: 8px; }
    .nodeName {
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .nodeCount {
      color: rgba(100,116,139,0.78);
      font-size: 11px;
      white-space: nowrap;
    }
    .archiveChildren {
      margin-left: 18px;
      border-left: 1px dashed rgba(100,116,139,0.24);
      padding-left: 5px;
    }
    .archivePreviewText {
      display: flex;
      flex-direction: column;
      gap: 10px;
      white-space: normal;
    }
    .archivePromptBody {
      white-space: pre-wrap;
      word-break: break-word;
    }
    .archivePromptTime {
      color: rgba(100,116,139,0.62);
      font-size: 11px;
      line-height: 1.4;
    }
    .dragGhost {
      position: fixed;
      left: 0;
      top: 0;
      z-index: 9999;
      max-width: 260px;
      padding: 6px 10px;
      border-radius: 999px;
      border: 1px solid rgba(37,99,235,0.22);
      background: rgba(239,246,255,0.92);
      color: rgba(30,64,175,0.82);
      box-shadow: 0 10px 28px rgba(30,64,175,0.12);
      font-size: 11px;
      line-height: 1.3;
      pointer-events: none;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
      transform: translate(-9999px, -9999px);
    }
    .dragGhost.visible {
      transform: translate(var(--drag-x), var(--drag-y));
    }
    .footer {
      display: flex;
      align-items: center;
      justify-content: flex-end;
      gap: 12px;
      min-height: 38px;
      color: var(--muted);
      font-size: 11px;
    }
    .footer #footerStatus {
      display: none;
    }
    .modalBackdrop {
      position: fixed;
      inset: 0;
      display: grid;
      place-items: center;
      padding: 18px;
      background: rgba(15,23,42,0.28);
      z-index: 18;
    }
    .modalBackdrop[hidden] {
      display: none;
    }
    .folderPicker {
      width: min(420px, calc(100vw - 36px));
      max-height: min(560px, calc(100vh - 42px));
      display: grid;
      grid-template-rows: auto minmax(0, 1fr);
      overflow: hidden;
      border: 1px solid var(--line);
      border-radius: 8px;
      background: var(--panel);
      box-shadow: var(--shadow);
    }
    .folderPickerHead {
      display: flex;
      align-items: flex-start;
      justify-content: space-between;
      gap: 12px;
      padding: 12px;
      border-bottom: 1px solid var(--line);
      background: #f8fafc;
    }
    .folderPickerTitle {
      color: var(--text);
      font-size: 14px;
      font-weight: 700;
    }
    .folderPickerHint {
      margin-top: 3px;
      color: var(--muted);
      font-size: 12px;
    }
    .folderPickerTree {
      min-height: 160px;
      max-height: 420px;
      overflow: auto;
      padding: 8px;
      background: var(--panel);
    }
    .folderChoice {
      width: 100%;
      min-height: 30px;
      display: grid;
      grid-template-columns: 18px minmax(0, 1fr) auto;
      align-items: center;
      gap: 8px;
      margin: 1px 0;
      padding: 5px 8px;
      text-align: left;
      border-color: transparent;
      background: transparent;
      color: var(--text);
    }
    .folderChoice:hover:enabled {
      background: var(--teal-soft);
      border-color: rgba(15,118,110,0.28);
      color: #0f4f49;
    }
    .folderChoice:disabled {
      opacity: 0.54;
      cursor: default;
    }
    .folderChoiceName {
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .folderChoiceBadge {
      color: var(--muted);
      font-size: 11px;
    }
    .toast {
      position: fixed;
      left: 50%;
      bottom: 18px;
      transform: translateX(-50%) translateY(12px);
      opacity: 0;
      pointer-events: none;
      background: #111827;
      color: #fff;
      border-radius: 999px;
      padding: 8px 14px;
      box-shadow: var(--shadow);
      transition: opacity 140ms ease, transform 140ms ease;
      font-size: 12px;
      z-index: 20;
    }
    .toast.visible {
      opacity: 1;
      transform: translateX(-50%) translateY(0);
    }
    @media (max-width: 860px) {
      .layout { grid-template-columns: 1fr; }
      .nav { display: flex; gap: 6px; box-shadow: none; }
      .tabButton { margin: 0; text-align: center; }
      .split { grid-template-columns: 1fr; grid-template-rows: minmax(180px, 40%) minmax(0, 1fr); }
      .listPane, .treePane { border-right: 0; border-bottom: 1px solid var(--line); }
      .topbar { align-items: flex-start; flex-direction: column; }
      .stats { justify-content: flex-start; }
    }
  </style>
</head>
<body>
  <div class='shell'>
    <div class='layout'>
      <nav class='nav'>
        <button id='tabHistory' class='tabButton active' type='button' data-tab='history'>对话记录</button>
        <button id='tabArchive' class='tabButton' type='button' data-tab='archive'>存档</button>
      </nav>
      <main class='main'>
        <section id='historyView' class='view active'>
          <div class='toolbar'>
            <input id='historySearch' class='search' type='search' placeholder='搜索提示词、模型或日期'>
            <button id='historyRefresh' type='button'>刷新</button>
          </div>
          <div class='split'>
            <div id='historyList' class='listPane'></div>
            <div class='previewPane'>
              <div id='historyMeta' class='previewMeta'>请选择一条历史记录</div>
              <div id='historyBackupPath' class='backupPathPanel' hidden></div>
              <pre id='historyPreview' class='previewText'></pre>
              <div class='actions'>
                <button id='historyCopy' type='button'>复制</button>
                <button id='historyFill' type='button'>插入</button>
                <button id='historyArchive' type='button'>存档</button>
                <button id='historyDelete' class='dangerButton' type='button'>删除</button>
                <button id='historySend' class='primary' type='button'>发送</button>
              </div>
            </div>
          </div>
        </section>
        <section id='archiveView' class='view'>
          <div class='toolbar'>
            <input id='folderName' class='folderName' type='text' placeholder='新目录名称'>
            <button id='archiveNewFolder' type='button'>新建</button>
            <button id='archiveRefresh' type='button'>刷新</button>
            <button id='archiveExpandAll' type='button'>全部展开</button>
            <button id='archiveCollapseAll' type='button'>全部折叠</button>
            <span id='archiveDragHint' class='archiveDragHint'>拖拽图标可移动</span>
          </div>
          <div class='split'>
            <div id='archiveTree' class='treePane archiveTree'></div>
            <div class='previewPane'>
              <div id='archivePreview' class='previewText archivePreviewText'></div>
              <div class='actions'>
                <button id='archiveCopy' type='button'>复制</button>
                <button id='archiveFill' type='button'>插入</button>
                <button id='archiveMove' type='button'>移动</button>
                <button id='archiveRename' type='button'>重命名</button>
                <button id='archiveUp' type='button'>上移</button>
                <button id='archiveDown' type='button'>下移</button>
                <button id='archiveDelete' class='dangerButton' type='button'>删除</button>
                <button id='archiveSend' class='primary' type='button'>发送</button>
              </div>
            </div>
          </div>
        </section>
      </main>
    </div>
    <footer class='footer'>
      <span id='footerStatus'>等待历史记录...</span>
      <button id='closeButton' type='button'>关闭</button>
    </footer>
  </div>
  <div id='archiveMoveDialog' class='modalBackdrop' hidden>
    <div class='folderPicker' role='dialog' aria-modal='true' aria-labelledby='archiveMoveTitle'>
      <div class='folderPickerHead'>
        <div>
          <div id='archiveMoveTitle' class='folderPickerTitle'>选择目标目录</div>
          <div id='archiveMoveHint' class='folderPickerHint'>点击目录即可移动到该目录</div>
        </div>
        <button id='archiveMoveClose' type='button'>取消</button>
      </div>
      <div id='archiveMoveTree' class='folderPickerTree'></div>
    </div>
  </div>
  <div id='dragGhost' class='dragGhost'></div>
  <div id='toast' class='toast'></div>
  <script>
    const $ = id => document.getElementById(id);
    let state = { uiLanguage: 'zh-CN', historyItems: [], archiveTree: null, archiveRoot: '', selectedArchivePath: '' };
    let activeTab = 'history';
    let historyFilter = '';
    let selectedHistoryIndex = -1;
    let selectedArchivePath = '';
    let moveArchivePath = '';
    let historyDragIndex = -1;
    let historyPointerDrag = null;
    let archiveDragPath = '';
    let archiveDropPosition = 'before';
    let archivePointerDrag = null;
    let suppressNextArchiveClick = false;
    const collapsedArchivePaths = new Set();

    function post(message) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(message);
      }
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
    function stripHistoryAttachmentExtractedContent(text) {
      const value = String(text || '').trim();
      const markerIndex = value.indexOf('附件文件（');
      if (markerIndex < 0) {
        return value;
      }

      const before = value.substring(0, markerIndex).trimEnd();
      const blockLines = value.substring(markerIndex).split(/\r?\n/);
      const output = [];
      let skippingExtractedContent = false;
      blockLines.forEach(line => {
        const trimmed = String(line || '').trim();
        if (/^提取内容[:：]/.test(trimmed)) {
          output.push('提取内容：已隐藏。');
          skippingExtractedContent = true;
          return;
        }

        if (skippingExtractedContent) {
          if (/^\d+\.\s+/.test(trimmed)) {
            skippingExtractedContent = false;
            output.push(line);
          }
          return;
        }

        output.push(line);
      });

      const cleanedBlock = output.join('\n').trim();
      return [before, cleanedBlock].filter(Boolean).join('\n\n').trim();
    }
    function cleanText(text) {
      return stripHistoryAttachmentExtractedContent(text);
    }
    function compactText(text) {
      return cleanText(text).replace(/\s+/g, ' ');
    }
    function fileNameFromPath(path) {
      const value = String(path || '').trim();
      if (!value) return '';
      const parts = value.split(/[\\\/]+/);
      return parts.length ? parts[parts.length - 1] : value;
    }
    function backupDisplayNameFromPath(path) {
      const fileName = fileNameFromPath(path);
      return fileName ? fileName.replace(/^pia_/i, '') : '';
    }
    function formatHistoryTimestampToSecond(timestamp) {
      const value = String(timestamp || '').trim();
      const match = value.match(/^(\d{4}[-\/.]\d{1,2}[-\/.]\d{1,2})[ T](\d{1,2}:\d{2}:\d{2})/);
      if (match) return `${match[1]} ${match[2]}`;
      const parsed = Date.parse(value.indexOf('T') >= 0 ? value : value.replace(' ', 'T'));
      if (!Number.isNaN(parsed)) {
        const date = new Date(parsed);
        const year = date.getFullYear();
        const month = String(date.getMonth() + 1).padStart(2, '0');
        const day = String(date.getDate()).padStart(2, '0');
        const hour = String(date.getHours()).padStart(2, '0');
        const minute = String(date.getMinutes()).padStart(2, '0');
        const second = String(date.getSeconds()).padStart(2, '0');
        return `${year}-${month}-${day} ${hour}:${minute}:${second}`;
      }
      return value.replace(/\.\d{1,7}\b/, '');
    }
    function isEnglish() {
      return String((state && state.uiLanguage) || '').toLowerCase() === 'en-us';
    }
    function i18n(zh, en) {
      return isEnglish() ? en : zh;
    }
    function localizeHistoryToast(text) {
      const value = String(text || '');
      if (!isEnglish() || !value) return value;
      const exact = {
        '历史记录已刷新。': 'Conversation history refreshed.',
        '已存入存档目录。': 'Saved to archive.',
        '目录名称不能为空。': 'Folder name cannot be empty.',
        '目录已创建。': 'Folder created.',
        '存档顺序已更新。': 'Archive order updated.',
        '存档已删除。': 'Archive deleted.',
        '未找到要删除的存档。': 'Archive not found.',
        '存档已移动。': 'Archive moved.',
        '存档移动失败。': 'Archive move failed.',
        '目录已重命名。': 'Folder renamed.',
        '目录重命名失败。': 'Folder rename failed.',
        '请选择要重命名的目录。': 'Select a folder to rename.',
        '当前项不能继续移动。': 'This item cannot move further.',
        '对话记录已删除。': 'Conversation deleted.',
        '未找到要删除的对话记录。': 'Conversation not found.',
        '已复制': 'Copied',
        '请输入目录名称': 'Enter a folder name.'
      };
      if (Object.prototype.hasOwnProperty.call(exact, value)) return exact[value];
      return value.replace(/^操作失败[:：]\s*/, 'Operation failed: ');
    }
    function localizeArchiveName(name, isRoot) {
      const value = String(name || '');
      if (!isEnglish()) return isRoot && value === '存档目录' ? '存档' : value;
      if (isRoot || value === '存档目录' || value === '存档') return 'Archive';
      if (value === '我的存档') return 'My Archive';
      return value;
    }
    function applyHistoryUiLanguage() {
      document.documentElement.lang = isEnglish() ? 'en-US' : 'zh-CN';
      document.title = i18n('对话记录', 'Conversation History');
      const text = (id, zh, en) => { const el = $(id); if (el) el.textContent = i18n(zh, en); };
      const title = (id, zh, en) => { const el = $(id); if (el) el.title = i18n(zh, en); };
      text('historyDialogTitle', '对话记录', 'Conversation History');
      text('tabHistory', '对话记录', 'Conversation');
      text('tabArchive', '存档', 'Archive');
      text('historyCopy', '复制', 'Copy');
      text('historyFill', '插入', 'Insert');
      text('historySend', '发送', 'Send');
      text('historyArchive', '存档', 'Archive');
      text('historyDelete', '删除', 'Delete');
      text('historyRefresh', '刷新', 'Refresh');
      text('archiveCopy', '复制', 'Copy');
      text('archiveFill', '插入', 'Insert');
      text('archiveSend', '发送', 'Send');
      text('archiveMove', '移动', 'Move');
      text('archiveRename', '重命名', 'Rename');
      text('archiveMoveTitle', '选择目标目录', 'Choose Destination Folder');
      text('archiveMoveHint', '点击目录即可移动到该目录', 'Click a folder to move there');
      text('archiveMoveClose', '取消', 'Cancel');
      text('archiveUp', '上移', 'Up');
      text('archiveDown', '下移', 'Down');
      text('archiveDelete', '删除', 'Delete');
      text('archiveNewFolder', '新建', 'New');
      text('archiveRefresh', '刷新', 'Refresh');
      text('archiveExpandAll', '全部展开', 'Expand All');
      text('archiveCollapseAll', '全部折叠', 'Collapse All');
      text('archiveDragHint', '拖拽图标可移动', 'Drag icons to move');
      text('closeButton', '关闭', 'Close');
      const search = $('historySearch'); if (search) search.placeholder = i18n('搜索对话记录', 'Search conversations');
      const folder = $('folderName'); if (folder) folder.placeholder = i18n('新目录名称', 'New folder name');
      title('historyRefresh', '刷新对话记录', 'Refresh conversations');
      title('archiveRefresh', '刷新存档', 'Refresh archive');
      title('archiveExpandAll', '展开全部存档目录', 'Expand all archive folders');
      title('archiveCollapseAll', '折叠全部存档目录', 'Collapse all archive folders');
    }
    function showToast(text) {
      if (!text) return;
      const toast = $('toast');
      toast.textContent = localizeHistoryToast(text);
      toast.classList.add('visible');
      setTimeout(() => toast.classList.remove('visible'), 1700);
    }
    function copyText(text) {
      const value = cleanText(text);
      if (!value) return;
      if (navigator.clipboard && navigator.clipboard.writeText) {
        navigator.clipboard.writeText(value).then(() => showToast(i18n('已复制', 'Copied')));
        return;
      }
      const box = document.createElement('textarea');
      box.value = value;
      box.style.position = 'fixed';
      box.style.opacity = '0';
      document.body.appendChild(box);
      box.select();
      try { document.execCommand('copy'); showToast(i18n('已复制', 'Copied')); } catch (_) {}
      document.body.removeChild(box);
    }
    function switchTab(tab) {
      activeTab = tab === 'archive' ? 'archive' : 'history';
      document.querySelectorAll('[data-tab]').forEach(button => button.classList.toggle('active', button.dataset.tab === activeTab));
      $('historyView').classList.toggle('active', activeTab === 'history');
      $('archiveView').classList.toggle('active', activeTab === 'archive');
    }
    function filteredHistoryEntries() {
      const keyword = historyFilter.trim().toLowerCase();
      const source = Array.isArray(state.historyItems) ? state.historyItems : [];
      return source
        .map((item, index) => ({ item, index }))
        .filter(entry => {
          if (!keyword) return true;
          const item = entry.item || {};
          return [item.prompt, item.modelDisplayName, item.timestamp, item.backupStatus, item.backupPath]
            .some(value => String(value || '').toLowerCase().includes(keyword));
        });
    }
    function selectedHistoryItem() {
      const items = Array.isArray(state.historyItems) ? state.historyItems : [];
      return selectedHistoryIndex >= 0 && selectedHistoryIndex < items.length ? items[selectedHistoryIndex] : null;
    }
    function selectedHistoryPrompt() {
      const item = selectedHistoryItem();
      return cleanText(item ? item.prompt : '');
    }
    function historyDateKey(timestamp) {
      const value = String(timestamp || '').trim();
      const match = value.match(/(\d{4})[-\/年.](\d{1,2})[-\/月.](\d{1,2})/);
      if (match) {
        const year = match[1];
        const month = String(match[2]).padStart(2, '0');
        const day = String(match[3]).padStart(2, '0');
        return `${year}-${month}-${day}`;
      }
      return i18n('未记录日期', 'No date');
    }
    function historyDateLabel(key) {
      if (!key || key === i18n('未记录日期', 'No date')) {
        return i18n('未记录日期', 'No date');
      }
      const match = key.match(/^(\d{4})-(\d{2})-(\d{2})$/);
      if (!match) return key;
      return isEnglish()
        ? `${match[1]}-${match[2]}-${match[3]}`
        : `${match[1]}年${Number(match[2])}月${Number(match[3])}日`;
    }
    function renderHistoryItem(entry) {
      const item = entry.item || {};
      const prompt = cleanText(item.prompt);
      const shortPrompt = compactText(prompt);
      const selected = entry.index === selectedHistoryIndex ? ' selected' : '';
      return `<button class='historyItem${selected}' type='button' data-history-draggable='true' data-history-index='${entry.index}' title='${escapeAttr(shortPrompt)}'>
        <div class='historyHead'>
          <span class='historyModel'>${escapeHtml(item.modelDisplayName || '')}</span>
        </div>
        <div class='historyPrompt'>${escapeHtml(shortPrompt || prompt)}</div>
      </button>`;
    }
    function renderHistoryGroup(key, entries) {
      return `<section class='dateGroup'>
        <div class='dateGroupTitle'>${escapeHtml(historyDateLabel(key))}</div>
        <div class='dateGroupItems'>${entries.map(renderHistoryItem).join('')}</div>
      </section>`;
    }
    function renderHistory() {
      const entries = filteredHistoryEntries();
      if (entries.length > 0 && !entries.some(entry => entry.index === selectedHistoryIndex)) {
        selectedHistoryIndex = entries[0].index;
      }
      if (entries.length === 0) {
        selectedHistoryIndex = -1;
        $('historyList').innerHTML = `<div class='empty'>${i18n('没有匹配的历史记录', 'No matching history')}</div>`;
      } else {
        const groups = [];
        entries.forEach(entry => {
          const key = historyDateKey((entry.item || {}).timestamp);
          let group = groups.length > 0 ? groups[groups.length - 1] : null;
          if (!group || group.key !== key) {
            group = { key, entries: [] };
            groups.push(group);
          }
          group.entries.push(entry);
        });
        $('historyList').innerHTML = groups.map(group => renderHistoryGroup(group.key, group.entries)).join('');
      }
      renderHistoryPreview();
    }
    function setHistoryActionDisabled(disabled) {
      ['historyCopy','historyFill','historyArchive','historyDelete','historySend'].forEach(id => {
        const button = $(id);
        if (button) button.disabled = disabled;
      });
    }
    function renderHistoryPreview() {
      const item = selectedHistoryItem();
      const prompt = selectedHistoryPrompt();
      setHistoryActionDisabled(!prompt);
      $('historyPreview').textContent = prompt;
      const backupBox = $('historyBackupPath');
      if (!item) {
        $('historyMeta').textContent = i18n('请选择一条历史记录', 'Select a history item');
        if (backupBox) {
          backupBox.hidden = true;
          backupBox.innerHTML = '';
        }
        return;
      }
      const backupPath = cleanText(item.backupPath || '');
      const backupName = backupDisplayNameFromPath(backupPath);
      const meta = [formatHistoryTimestampToSecond(item.timestamp), item.modelDisplayName]
        .filter(Boolean)
        .join(' · ');
      $('historyMeta').textContent = meta || i18n('对话记录', 'Conversation');
      if (backupBox) {
        if (backupPath) {
          backupBox.hidden = false;
          backupBox.innerHTML = `<div class='backupPathLabel'>${escapeHtml(i18n('备份文件', 'Backup file'))}</div>
            <button class='backupPathButton' type='button' data-open-backup-path='${escapeAttr(backupPath)}' title='${escapeAttr(backupPath)}'>
              <span class='backupPathName'>${escapeHtml(backupName || backupPath)}</span>
              <span class='backupPathLocate'>${escapeHtml(i18n('定位', 'Locate'))}</span>
              <span class='backupPathFull'>${escapeHtml(backupPath)}</span>
            </button>`;
        } else {
          backupBox.hidden = true;
          backupBox.innerHTML = '';
        }
      }
    }
    function applyPrompt(prompt, mode) {
      const value = cleanText(prompt);
      if (!value) return;
      post({ type: 'applyPromptFromHistoryDialog', prompt: value, mode: mode || 'fill' });
    }
    function archiveSelectedHistory() {
      archiveHistoryItemToFolder(selectedHistoryIndex, selectedArchiveDirectoryPath());
    }
    function archiveHistoryItemToFolder(index, directoryPath) {
      const item = Array.isArray(state.historyItems) ? state.historyItems[index] : null;
      const prompt = cleanText(item ? item.prompt : '');
      if (!item || !prompt) return;
      selectedHistoryIndex = index;
      post({
        type: 'archiveHistoryPrompt',
        directoryPath: directoryPath || state.archiveRoot || '',
        timestamp: item.timestamp || '',
        taskId: item.taskId || '',
        modelDisplayName: item.modelDisplayName || '',
        backupPath: item.backupPath || '',
        backupStatus: item.backupStatus || '',
        prompt: prompt
      });
      switchTab('archive');
    }
    function deleteSelectedHistory() {
      const item = selectedHistoryItem();
      const prompt = selectedHistoryPrompt();
      if (!item || !prompt) return;
      if (!window.confirm(i18n('确定删除这条对话记录吗？此操作不可恢复。', 'Delete this conversation? This cannot be undone.'))) {
        return;
      }
      post({
        type: 'deletePromptHistoryItem',
        historyKey: item.historyKey || ''
      });
    }
    function findArchiveNodeByPath(path, node) {
      if (!node || !path) return null;
      if (String(node.path || '') === path) return node;
      const children = Array.isArray(node.children) ? node.children : [];
      for (const child of children) {
        const found = findArchiveNodeByPath(path, child);
        if (found) return found;
      }
      return null;
    }
    function selectedArchiveNode() {
      return findArchiveNodeByPath(selectedArchivePath, state.archiveTree) || state.archiveTree || null;
    }
    function selectedArchiveDirectoryPath() {
      const node = selectedArchiveNode();
      if (!node) return state.archiveRoot || '';
      return node.isDirectory ? (node.path || state.archiveRoot || '') : (node.parentPath || state.archiveRoot || '');
    }
    function archiveNodeLabel(node) {
      if (!node) return '';
      if (node.isDirectory) {
        return localizeArchiveName(node.name || i18n('未命名', 'Untitled'), node.path === state.archiveRoot);
      }
      const prompt = compactText(node.prompt || '');
      if (prompt) {
        return prompt.length <= 56 ? prompt : prompt.substring(0, 56) + '...';
      }
      return String(node.name || '').replace(/\.txt$/i, '');
    }
    function archiveNodeTitle(node) {
      if (!node) return '';
      if (node.isDirectory) {
        return archiveNodeLabel(node);
      }
      return compactText(node.prompt || archiveNodeLabel(node));
    }
    function countArchiveFiles(node) {
      if (!node) return 0;
      const children = Array.isArray(node.children) ? node.children : [];
      const self = node.isDirectory ? 0 : 1;
      return children.reduce((sum, child) => sum + countArchiveFiles(child), self);
    }
    function archiveFileCountText(count) {
      const value = Math.max(0, Number(count) || 0);
      if (isEnglish()) return value === 1 ? '1 archived prompt' : `${value} archived prompts`;
      return `${value} 条存档`;
    }
    function archiveFileSiblings(parentPath) {
      const parent = findArchiveNodeByPath(parentPath, state.archiveTree);
      return parent && Array.isArray(parent.children)
        ? parent.children.filter(child => child && !child.isDirectory && child.path).map(child => child.path)
        : [];
    }
    function archiveFoldersForMove(node, depth, result) {
      if (!node || !node.isDirectory) return result;
      result.push({
        path: node.path || state.archiveRoot || 'root',
        label: `${'  '.repeat(Math.max(0, depth))}${localizeArchiveName(node.name || i18n('存档', 'Archive'), node.path === state.archiveRoot)}`
      });
      const children = Array.isArray(node.children) ? node.children : [];
      children.filter(child => child && child.isDirectory).forEach(child => archiveFoldersForMove(child, depth + 1, result));
      return result;
    }
    function archiveNodeContainsPath(node, path) {
      if (!node || !path) return false;
      if (String(node.path || '') === path) return true;
      const children = Array.isArray(node.children) ? node.children : [];
      return children.some(child => archiveNodeContainsPath(child, path));
    }
    function collectArchiveDirectoryPaths(node, result) {
      if (!node || !node.isDirectory) return result;
      const path = String(node.path || '');
      if (path && path !== state.archiveRoot) {
        result.push(path);
      }
      const children = Array.isArray(node.children) ? node.children : [];
      children.forEach(child => collectArchiveDirectoryPaths(child, result));
      return result;
    }
    function expandAllArchiveFolders() {
      collapsedArchivePaths.clear();
      renderArchive();
    }
    function collapseAllArchiveFolders() {
      collapsedArchivePaths.clear();
      collectArchiveDirectoryPaths(state.archiveTree, []).forEach(path => collapsedArchivePaths.add(path));
      renderArchive();
    }
    function canMoveArchiveNodeToFolder(node, folder) {
      if (!node || !folder || !folder.isDirectory || !node.path) return false;
      const targetPath = folder.path || state.archiveRoot || 'root';
      const currentParentPath = node.parentPath || state.archiveRoot || 'root';
      if (currentParentPath === targetPath) return false;
      if (node.isDirectory && archiveNodeContainsPath(node, targetPath)) return false;
      return true;
    }
    function renderArchiveMoveFolderNode(folder, depth, sourceNode) {
      if (!folder || !folder.isDirectory) return '';
      const path = folder.path || state.archiveRoot || 'root';
      const disabled = !canMoveArchiveNodeToFolder(sourceNode, folder);
      const badge = disabled
        ? `<span class='folderChoiceBadge'>${escapeHtml(i18n('当前', 'Current'))}</span>`
        : '';
      const children = Array.isArray(folder.children) ? folder.children.filter(child => child && child.isDirectory) : [];
      const childHtml = children.map(child => renderArchiveMoveFolderNode(child, depth + 1, sourceNode)).join('');
      return `<button class='folderChoice' type='button' data-move-target='${escapeAttr(path)}' style='padding-left:${Math.min(8 + depth * 18, 72)}px' ${disabled ? 'disabled' : ''}>
          <span class='nodeIcon folder'></span>
          <span class='folderChoiceName'>${escapeHtml(localizeArchiveName(folder.name || i18n('目录', 'Folder'), path === state.archiveRoot))}</span>
          ${badge}
        </button>${childHtml}`;
    }
    function renderArchiveNode(node, depth) {
      if (!node) return '';
      const isDir = !!node.isDirectory;
      const path = String(node.path || '');
      const selected = path === selectedArchivePath ? ' selected' : '';
      const collapsed = isDir && collapsedArchivePaths.has(path);
      const children = Array.isArray(node.children) ? node.children : [];
      const disclosure = isDir ? (collapsed ? '+' : '-') : '';
      const childHtml = isDir && !collapsed ? `<div class='archiveChildren'>${children.map(child => renderArchiveNode(child, depth + 1)).join('')}</div>` : '';
      const rowClass = `archiveRow ${isDir ? 'folder' : 'file'}${selected}`;
      const isRoot = isDir && path === state.archiveRoot;
      const draggable = isRoot ? '' : ` data-archive-draggable='true' data-archive-parent='${escapeAttr(node.parentPath || '')}' aria-grabbed='false'`;
      const rowTitle = archiveNodeTitle(node);
      const fileCount = isDir && collapsed ? countArchiveFiles(node) : 0;
      const countHtml = isDir && collapsed && fileCount > 0 ? `<span class='nodeCount'>${escapeHtml(archiveFileCountText(fileCount))}</span>` : '';
      return `<div class='archiveNode'>
        <button class='${rowClass}' type='button' data-archive-path='${escapeAttr(path)}'${draggable} style='padding-left:${Math.min(8 + depth * 8, 48)}px' title='${escapeAttr(rowTitle)}'>
          <span class='disclosure'>${escapeHtml(disclosure)}</span>
          <span class='nodeIcon ${isDir ? 'folder' : 'record'}' aria-hidden='true'></span>
          <span class='nodeName'>${escapeHtml(archiveNodeLabel(node))}</span>
          ${countHtml}
        </button>
        ${childHtml}
      </div>`;
    }
    function renderArchive() {
      const root = state.archiveTree;
      if (!root) {
        $('archiveTree').innerHTML = `<div class='empty'>${i18n('暂无存档目录', 'No archive folders')}</div>`;
        selectedArchivePath = '';
      } else {
        if (!selectedArchivePath || !findArchiveNodeByPath(selectedArchivePath, root)) {
          selectedArchivePath = state.selectedArchivePath && findArchiveNodeByPath(state.selectedArchivePath, root)
            ? state.selectedArchivePath
            : (root.path || '');
        }
        $('archiveTree').innerHTML = renderArchiveNode(root, 0);
      }
      renderArchivePreview();
      renderArchiveMoveTree();
    }
    function renderArchivePreview() {
      const node = selectedArchiveNode();
      const isFile = !!node && !node.isDirectory;
      ['archiveCopy','archiveFill','archiveSend'].forEach(id => {
        const button = $(id);
        if (button) button.disabled = !isFile || !cleanText(node.prompt);
      });
      const isRoot = !!node && node.isDirectory && node.path === state.archiveRoot;
      ['archiveMove','archiveUp','archiveDown','archiveDelete'].forEach(id => {
        const button = $(id);
        if (button) button.disabled = !node || isRoot;
      });
      const renameButton = $('archiveRename');
      if (renameButton) renameButton.disabled = !node || !node.isDirectory || isRoot;
      const preview = $('archivePreview');
      if (!node || node.isDirectory) {
        preview.innerHTML = '';
        return;
      }
      const prompt = cleanText(node.prompt);
      const modifiedText = cleanText(node.modifiedText);
      preview.innerHTML =
        `<div class='archivePromptBody'>${escapeHtml(prompt)}</div>` +
        (modifiedText ? `<div class='archivePromptTime'>${escapeHtml(modifiedText)}</div>` : '');
    }
    function archivePrompt() {
      const node = selectedArchiveNode();
      return cleanText(node && !node.isDirectory ? node.prompt : '');
    }
    function createArchiveDirectory() {
      const name = cleanText($('folderName').value);
      if (!name) {
        showToast(i18n('请输入目录名称', 'Enter a folder name.'));
        $('folderName').focus();
        return;
      }
      post({ type: 'createArchiveDirectory', parentPath: selectedArchiveDirectoryPath(), name });
      $('folderName').value = '';
    }
    function renameSelectedArchiveDirectory() {
      const node = selectedArchiveNode();
      if (!node || !node.isDirectory || node.path === state.archiveRoot) {
        showToast(i18n('请选择要重命名的目录。', 'Select a folder to rename.'));
        return;
      }
      const currentName = String(node.name || '').trim();
      const input = window.prompt(i18n('请输入新的目录名称', 'Enter a new folder name.'), currentName);
      if (input === null) return;
      const name = cleanText(input);
      if (!name) {
        showToast(i18n('目录名称不能为空。', 'Folder name cannot be empty.'));
        return;
      }
      if (name === currentName) return;
      post({ type: 'renameArchiveDirectory', archivePath: node.path || '', name });
    }
    function deleteSelectedArchive() {
      const node = selectedArchiveNode();
      if (!node || (node.isDirectory && node.path === state.archiveRoot)) return;
      const message = node.isDirectory
        ? i18n('确定删除该目录及其中所有存档吗？此操作不可恢复。', 'Delete this folder and all archived prompts inside it? This cannot be undone.')
        : i18n('确定删除这条存档吗？此操作不可恢复。', 'Delete this archived prompt? This cannot be undone.');
      if (!window.confirm(message)) return;
      post({
        type: 'deleteArchiveNode',
        archivePath: node.path || '',
        parentPath: node.parentPath || state.archiveRoot || 'root'
      });
    }
    function isArchiveMoveDialogOpen() {
      const dialog = $('archiveMoveDialog');
      return !!dialog && !dialog.hidden;
    }
    function renderArchiveMoveTree() {
      const box = $('archiveMoveTree');
      if (!box || !isArchiveMoveDialogOpen()) return;
      const node = findArchiveNodeByPath(moveArchivePath, state.archiveTree);
      if (!node) {
        box.innerHTML = `<div class='empty'>${i18n('请选择要移动的存档', 'Select an archive item to move')}</div>`;
        return;
      }
      const html = renderArchiveMoveFolderNode(state.archiveTree, 0, node);
      box.innerHTML = html || `<div class='empty'>${i18n('暂无可用目录', 'No available folders')}</div>`;
    }
    function closeArchiveMoveDialog() {
      const dialog = $('archiveMoveDialog');
      if (dialog) dialog.hidden = true;
      moveArchivePath = '';
    }
    function moveSelectedArchive() {
      const node = selectedArchiveNode();
      if (!node || (node.isDirectory && node.path === state.archiveRoot)) return;
      moveArchivePath = node.path || '';
      const dialog = $('archiveMoveDialog');
      if (dialog) dialog.hidden = false;
      renderArchiveMoveTree();
    }
    function moveArchiveSelectionToFolder(targetPath) {
      const node = findArchiveNodeByPath(moveArchivePath, state.archiveTree);
      const folder = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (!canMoveArchiveNodeToFolder(node, folder)) {
        showToast(i18n('目标目录无效', 'Invalid target folder.'));
        return;
      }
      closeArchiveMoveDialog();
      post({
        type: 'moveArchiveNode',
        archivePath: node.path || '',
        targetPath: targetPath || state.archiveRoot || 'root'
      });
    }
    function moveSelectedArchiveWithinFolder(direction) {
      const node = selectedArchiveNode();
      if (!node || (node.isDirectory && node.path === state.archiveRoot)) return;
      post({
        type: 'moveArchiveNodeWithinFolder',
        archivePath: node.path || '',
        direction: direction === 'up' ? 'up' : 'down'
      });
    }
    function clearArchiveDropMarkers() {
      document.querySelectorAll('.archiveRow.dropBefore, .archiveRow.dropAfter, .archiveRow.dropInto').forEach(row => {
        row.classList.remove('dropBefore');
        row.classList.remove('dropAfter');
        row.classList.remove('dropInto');
      });
    }
    function clearHistoryDragState() {
      document.querySelectorAll('.historyItem.dragging').forEach(row => row.classList.remove('dragging'));
    }
    function clearArchiveDragState() {
      clearArchiveDropMarkers();
      document.querySelectorAll('.archiveRow.dragging').forEach(row => {
        row.classList.remove('dragging');
        row.setAttribute('aria-grabbed', 'false');
      });
    }
    function reorderArchiveRows(targetPath, position) {
      if (!archiveDragPath || !targetPath || archiveDragPath === targetPath) {
        return;
      }
      const dragNode = findArchiveNodeByPath(archiveDragPath, state.archiveTree);
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (!dragNode || !targetNode || dragNode.isDirectory || targetNode.isDirectory) {
        return;
      }
      const parentPath = dragNode.parentPath || '';
      if (!parentPath || parentPath !== (targetNode.parentPath || '')) {
        return;
      }
      const ordered = archiveFileSiblings(parentPath);
      const from = ordered.indexOf(archiveDragPath);
      let to = ordered.indexOf(targetPath);
      if (from < 0 || to < 0 || from === to) {
        return;
      }
      const moved = ordered.splice(from, 1)[0];
      to = ordered.indexOf(targetPath);
      if (String(position || '').toLowerCase() === 'after') {
        to += 1;
      }
      ordered.splice(to, 0, moved);
      selectedArchivePath = moved;
      post({
        type: 'reorderArchiveFiles',
        parentPath,
        selectedPath: moved,
        orderedPaths: ordered
      });
    }
    function moveArchivePathToFolder(sourcePath, targetPath) {
      if (!sourcePath || !targetPath) {
        return;
      }
      const dragNode = findArchiveNodeByPath(sourcePath, state.archiveTree);
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (!canMoveArchiveNodeToFolder(dragNode, targetNode)) {
        return;
      }
      const normalizedTargetPath = targetPath || state.archiveRoot || 'root';
      const currentParentPath = dragNode.parentPath || state.archiveRoot || 'root';
      if (currentParentPath === normalizedTargetPath) {
        return;
      }
      selectedArchivePath = sourcePath;
      post({
        type: 'moveArchiveNode',
        archivePath: sourcePath,
        targetPath: normalizedTargetPath
      });
    }
    function moveArchiveRowToFolder(targetPath) {
      moveArchivePathToFolder(archiveDragPath, targetPath);
    }
    function archiveDropTargetRowFromPoint(x, y) {
      const element = document.elementFromPoint(x, y);
      return element && element.closest ? element.closest('.archiveRow[data-archive-path]') : null;
    }
    function showDragGhost(text, event) {
      const ghost = $('dragGhost');
      if (!ghost) return;
      ghost.textContent = compactText(text || '');
      ghost.classList.add('visible');
      updateDragGhost(event);
    }
    function updateDragGhost(event) {
      const ghost = $('dragGhost');
      if (!ghost || !ghost.classList.contains('visible') || !event) return;
      ghost.style.setProperty('--drag-x', `${event.clientX + 14}px`);
      ghost.style.setProperty('--drag-y', `${event.clientY + 14}px`);
    }
    function hideDragGhost() {
      const ghost = $('dragGhost');
      if (!ghost) return;
      ghost.classList.remove('visible');
      ghost.textContent = '';
      ghost.style.removeProperty('--drag-x');
      ghost.style.removeProperty('--drag-y');
    }
    function beginHistoryPointerDrag(event) {
      if (event.button !== 0) return;
      const item = event.target.closest('.historyItem[data-history-index]');
      if (!item) return;
      const index = parseInt(item.getAttribute('data-history-index') || '-1', 10);
      const historyItem = Array.isArray(state.historyItems) ? state.historyItems[index] : null;
      const prompt = cleanText(historyItem ? historyItem.prompt : '');
      if (Number.isNaN(index) || !prompt) return;
      historyPointerDrag = {
        index,
        startX: event.clientX,
        startY: event.clientY,
        pointerId: event.pointerId,
        active: false,
        row: item
      };
      try {
        item.setPointerCapture(event.pointerId);
      } catch (_) {
      }
    }
    function updateHistoryPointerDrag(event) {
      if (!historyPointerDrag) return;
      const dx = Math.abs(event.clientX - historyPointerDrag.startX);
      const dy = Math.abs(event.clientY - historyPointerDrag.startY);
      if (!historyPointerDrag.active && dx + dy < 6) return;
      if (!historyPointerDrag.active) {
        historyPointerDrag.active = true;
        historyDragIndex = historyPointerDrag.index;
        selectedHistoryIndex = historyPointerDrag.index;
        if (historyPointerDrag.row) {
          historyPointerDrag.row.classList.add('dragging');
        }
        document.body.classList.add('archivePointerDragging');
        showDragGhost(i18n('移动到存档目录', 'Move to archive folder'), event);
      }

      event.preventDefault();
      updateDragGhost(event);
      const element = document.elementFromPoint(event.clientX, event.clientY);
      if (element && element.closest && element.closest('#tabArchive') && activeTab !== 'archive') {
        switchTab('archive');
      }

      clearArchiveDropMarkers();
      const row = archiveDropTargetRowFromPoint(event.clientX, event.clientY);
      if (!row) return;
      const targetPath = row.getAttribute('data-archive-path') || '';
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (targetNode && targetNode.isDirectory) {
        row.classList.add('dropInto');
      }
    }
    function finishHistoryPointerDrag(event) {
      if (!historyPointerDrag) return;
      const drag = historyPointerDrag;
      historyPointerDrag = null;
      if (drag.active) {
        event.preventDefault();
        const row = archiveDropTargetRowFromPoint(event.clientX, event.clientY);
        if (row) {
          const targetPath = row.getAttribute('data-archive-path') || '';
          const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
          if (targetNode && targetNode.isDirectory) {
            archiveHistoryItemToFolder(drag.index, targetPath);
          }
        } else if (activeTab === 'archive') {
          archiveHistoryItemToFolder(drag.index, selectedArchiveDirectoryPath());
        }
      }
      if (drag.row) {
        try {
          if (drag.row.hasPointerCapture && drag.row.hasPointerCapture(drag.pointerId)) {
            drag.row.releasePointerCapture(drag.pointerId);
          }
        } catch (_) {
        }
      }
      historyDragIndex = -1;
      document.body.classList.remove('archivePointerDragging');
      hideDragGhost();
      clearHistoryDragState();
      clearArchiveDropMarkers();
    }
    function beginArchivePointerDrag(event) {
      if (event.button !== 0) return;
      const handle = event.target.closest('.nodeIcon');
      if (!handle) return;
      const row = handle.closest('.archiveRow[data-archive-path]');
      if (!row) return;
      const path = row.getAttribute('data-archive-path') || '';
      const node = findArchiveNodeByPath(path, state.archiveTree);
      if (!node || (node.isDirectory && node.path === state.archiveRoot)) return;
      archivePointerDrag = {
        path,
        startX: event.clientX,
        startY: event.clientY,
        pointerId: event.pointerId,
        active: false,
        row
      };
      try {
        row.setPointerCapture(event.pointerId);
      } catch (_) {
      }
    }
    function updateArchivePointerDrag(event) {
      if (!archivePointerDrag) return;
      const dx = Math.abs(event.clientX - archivePointerDrag.startX);
      const dy = Math.abs(event.clientY - archivePointerDrag.startY);
      if (!archivePointerDrag.active && dx + dy < 6) return;
      if (!archivePointerDrag.active) {
        archivePointerDrag.active = true;
        archiveDragPath = archivePointerDrag.path;
        suppressNextArchiveClick = true;
        if (archivePointerDrag.row) {
          archivePointerDrag.row.classList.add('dragging');
          archivePointerDrag.row.setAttribute('aria-grabbed', 'true');
        }
        document.body.classList.add('archivePointerDragging');
        const node = findArchiveNodeByPath(archivePointerDrag.path, state.archiveTree);
        showDragGhost(archiveNodeTitle(node), event);
      }

      event.preventDefault();
      updateDragGhost(event);
      clearArchiveDropMarkers();
      const row = archiveDropTargetRowFromPoint(event.clientX, event.clientY);
      if (!row) return;
      const targetPath = row.getAttribute('data-archive-path') || '';
      const dragNode = findArchiveNodeByPath(archivePointerDrag.path, state.archiveTree);
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (targetNode && targetNode.isDirectory && canMoveArchiveNodeToFolder(dragNode, targetNode)) {
        archiveDropPosition = 'inside';
        row.classList.add('dropInto');
        return;
      }
      if (dragNode && targetNode && !dragNode.isDirectory && !targetNode.isDirectory && dragNode.parentPath === targetNode.parentPath && archivePointerDrag.path !== targetPath) {
        const rect = row.getBoundingClientRect();
        archiveDropPosition = event.clientY > rect.top + rect.height / 2 ? 'after' : 'before';
        row.classList.add(archiveDropPosition === 'after' ? 'dropAfter' : 'dropBefore');
      }
    }
    function finishArchivePointerDrag(event) {
      if (!archivePointerDrag) return;
      const drag = archivePointerDrag;
      archivePointerDrag = null;
      if (drag.active) {
        event.preventDefault();
        const row = archiveDropTargetRowFromPoint(event.clientX, event.clientY);
        if (row) {
          const targetPath = row.getAttribute('data-archive-path') || '';
          const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
          if (targetNode && targetNode.isDirectory) {
            moveArchivePathToFolder(drag.path, targetPath);
          } else {
            reorderArchiveRows(targetPath, archiveDropPosition);
          }
        }
        window.setTimeout(() => { suppressNextArchiveClick = false; }, 120);
      }
      if (drag.row) {
        try {
          if (drag.row.hasPointerCapture && drag.row.hasPointerCapture(drag.pointerId)) {
            drag.row.releasePointerCapture(drag.pointerId);
          }
        } catch (_) {
        }
      }
      archiveDragPath = '';
      archiveDropPosition = 'before';
      document.body.classList.remove('archivePointerDragging');
      hideDragGhost();
      clearArchiveDragState();
    }
    function renderAll() {
      applyHistoryUiLanguage();
      const footerStatus = $('footerStatus');
      if (footerStatus) footerStatus.textContent = '';
      renderHistory();
      renderArchive();
    }
    window.receivePiaPromptHistoryDialogState = next => {
      state = next || {};
      state.uiLanguage = state.uiLanguage === 'en-US' ? 'en-US' : 'zh-CN';
      if (!Array.isArray(state.historyItems)) {
        state.historyItems = [];
      }
      selectedArchivePath = state.selectedArchivePath || selectedArchivePath || state.archiveRoot || '';
      renderAll();
      showToast(state.toastMessage || '');
    };
    document.querySelectorAll('[data-tab]').forEach(button => button.addEventListener('click', () => switchTab(button.dataset.tab)));
    $('historySearch').addEventListener('input', event => {
      historyFilter = String(event.target.value || '');
      renderHistory();
    });
    $('historyRefresh').addEventListener('click', () => post({ type: 'refreshHistoryDialog' }));
    $('archiveRefresh').addEventListener('click', () => post({ type: 'refreshHistoryDialog' }));
    $('closeButton').addEventListener('click', () => post({ type: 'closeHistoryDialog' }));
    $('historyList').addEventListener('click', event => {
      const item = event.target.closest('[data-history-index]');
      if (!item) return;
      const index = parseInt(item.getAttribute('data-history-index') || '-1', 10);
      if (!Number.isNaN(index)) {
        selectedHistoryIndex = index;
        renderHistory();
      }
    });
    $('historyList').addEventListener('dblclick', () => applyPrompt(selectedHistoryPrompt(), 'fill'));
    $('historyList').addEventListener('pointerdown', beginHistoryPointerDrag);
    window.addEventListener('pointermove', updateHistoryPointerDrag);
    window.addEventListener('pointerup', finishHistoryPointerDrag);
    window.addEventListener('pointercancel', finishHistoryPointerDrag);
    $('historyList').addEventListener('dragstart', event => {
      const item = event.target.closest('[data-history-index]');
      if (!item) return;
      const index = parseInt(item.getAttribute('data-history-index') || '-1', 10);
      const historyItem = Array.isArray(state.historyItems) ? state.historyItems[index] : null;
      const prompt = cleanText(historyItem ? historyItem.prompt : '');
      if (Number.isNaN(index) || !prompt) {
        event.preventDefault();
        return;
      }
      historyDragIndex = index;
      selectedHistoryIndex = index;
      item.classList.add('dragging');
      if (event.dataTransfer) {
        event.dataTransfer.effectAllowed = 'copyMove';
        event.dataTransfer.setData('application/x-pia-history-index', String(index));
        event.dataTransfer.setData('text/plain', prompt);
      }
    });
    $('historyList').addEventListener('dragend', () => {
      historyDragIndex = -1;
      clearHistoryDragState();
      clearArchiveDropMarkers();
    });
    $('tabArchive').addEventListener('dragover', event => {
      if (historyDragIndex < 0) return;
      event.preventDefault();
      if (event.dataTransfer) event.dataTransfer.dropEffect = 'copy';
      if (activeTab !== 'archive') {
        switchTab('archive');
      }
    });
    $('tabArchive').addEventListener('drop', event => {
      if (historyDragIndex < 0) return;
      event.preventDefault();
      archiveHistoryItemToFolder(historyDragIndex, selectedArchiveDirectoryPath());
      historyDragIndex = -1;
      clearHistoryDragState();
      clearArchiveDropMarkers();
    });
    $('historyBackupPath').addEventListener('click', event => {
      const button = event.target.closest('[data-open-backup-path]');
      if (!button) return;
      post({ type: 'openPathInExplorer', path: button.getAttribute('data-open-backup-path') || '' });
    });
    $('historyCopy').addEventListener('click', () => copyText(selectedHistoryPrompt()));
    $('historyFill').addEventListener('click', () => applyPrompt(selectedHistoryPrompt(), 'fill'));
    $('historySend').addEventListener('click', () => applyPrompt(selectedHistoryPrompt(), 'send'));
    $('historyArchive').addEventListener('click', archiveSelectedHistory);
    $('historyDelete').addEventListener('click', deleteSelectedHistory);
    $('archiveTree').addEventListener('click', event => {
      if (suppressNextArchiveClick) {
        event.preventDefault();
        event.stopPropagation();
        return;
      }
      const row = event.target.closest('[data-archive-path]');
      if (!row) return;
      const path = row.getAttribute('data-archive-path') || '';
      const node = findArchiveNodeByPath(path, state.archiveTree);
      if (!node) return;
      selectedArchivePath = path;
      if (event.target.closest('.disclosure') && node.isDirectory) {
        if (collapsedArchivePaths.has(path)) {
          collapsedArchivePaths.delete(path);
        } else {
          collapsedArchivePaths.add(path);
        }
      }
      renderArchive();
    });
    $('archiveTree').addEventListener('dblclick', event => {
      const row = event.target.closest('[data-archive-path]');
      if (!row) return;
      const node = findArchiveNodeByPath(row.getAttribute('data-archive-path') || '', state.archiveTree);
      if (!node) return;
      if (node.isDirectory) {
        const path = node.path || '';
        if (collapsedArchivePaths.has(path)) collapsedArchivePaths.delete(path); else collapsedArchivePaths.add(path);
        renderArchive();
      } else {
        applyPrompt(archivePrompt(), 'fill');
      }
    });
    $('archiveTree').addEventListener('pointerdown', beginArchivePointerDrag);
    window.addEventListener('pointermove', updateArchivePointerDrag);
    window.addEventListener('pointerup', finishArchivePointerDrag);
    window.addEventListener('pointercancel', finishArchivePointerDrag);
    $('archiveTree').addEventListener('dragstart', event => {
      const row = event.target.closest('.archiveRow[data-archive-path]');
      if (!row) return;
      archiveDragPath = row.getAttribute('data-archive-path') || '';
      const node = findArchiveNodeByPath(archiveDragPath, state.archiveTree);
      if (!node || (node.isDirectory && node.path === state.archiveRoot)) {
        archiveDragPath = '';
        event.preventDefault();
        return;
      }
      row.classList.add('dragging');
      row.setAttribute('aria-grabbed', 'true');
      if (event.dataTransfer) {
        event.dataTransfer.effectAllowed = 'move';
        event.dataTransfer.setData('text/plain', archiveDragPath);
        if (event.dataTransfer.setDragImage) event.dataTransfer.setDragImage(row, 12, 14);
      }
    });
    $('archiveTree').addEventListener('dragover', event => {
      const row = event.target.closest('.archiveRow[data-archive-path]');
      clearArchiveDropMarkers();
      if (historyDragIndex >= 0) {
        if (!row) return;
        const targetPath = row.getAttribute('data-archive-path') || '';
        const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
        if (!targetNode || !targetNode.isDirectory) return;
        event.preventDefault();
        row.classList.add('dropInto');
        if (event.dataTransfer) event.dataTransfer.dropEffect = 'copy';
        return;
      }
      if (!row || !archiveDragPath) return;
      const targetPath = row.getAttribute('data-archive-path') || '';
      const dragNode = findArchiveNodeByPath(archiveDragPath, state.archiveTree);
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (!dragNode || !targetNode || archiveDragPath === targetPath) return;
      if (targetNode.isDirectory) {
        if (!canMoveArchiveNodeToFolder(dragNode, targetNode)) return;
        event.preventDefault();
        archiveDropPosition = 'inside';
        row.classList.add('dropInto');
        if (event.dataTransfer) event.dataTransfer.dropEffect = 'move';
        return;
      }
      if (dragNode.isDirectory) return;
      if (dragNode.parentPath !== targetNode.parentPath) return;
      event.preventDefault();
      const rect = row.getBoundingClientRect();
      archiveDropPosition = event.clientY > rect.top + rect.height / 2 ? 'after' : 'before';
      row.classList.add(archiveDropPosition === 'after' ? 'dropAfter' : 'dropBefore');
      if (event.dataTransfer) event.dataTransfer.dropEffect = 'move';
    });
    $('archiveTree').addEventListener('drop', event => {
      const row = event.target.closest('.archiveRow[data-archive-path]');
      clearArchiveDropMarkers();
      if (historyDragIndex >= 0) {
        if (!row) return;
        event.preventDefault();
        const targetPath = row.getAttribute('data-archive-path') || '';
        const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
        if (targetNode && targetNode.isDirectory) {
          archiveHistoryItemToFolder(historyDragIndex, targetPath);
        }
        historyDragIndex = -1;
        clearHistoryDragState();
        return;
      }
      if (!row || !archiveDragPath) return;
      event.preventDefault();
      const targetPath = row.getAttribute('data-archive-path') || '';
      const targetNode = findArchiveNodeByPath(targetPath, state.archiveTree);
      if (targetNode && targetNode.isDirectory) {
        moveArchiveRowToFolder(targetPath);
      } else {
        reorderArchiveRows(targetPath, archiveDropPosition);
      }
      archiveDragPath = '';
      archiveDropPosition = 'before';
    });
    $('archiveTree').addEventListener('dragend', () => {
      archiveDragPath = '';
      archiveDropPosition = 'before';
      clearArchiveDragState();
    });
    $('archiveCopy').addEventListener('click', () => copyText(archivePrompt()));
    $('archiveFill').addEventListener('click', () => applyPrompt(archivePrompt(), 'fill'));
    $('archiveSend').addEventListener('click', () => applyPrompt(archivePrompt(), 'send'));
    $('archiveMove').addEventListener('click', moveSelectedArchive);
    $('archiveRename').addEventListener('click', renameSelectedArchiveDirectory);
    $('archiveMoveClose').addEventListener('click', closeArchiveMoveDialog);
    $('archiveMoveDialog').addEventListener('click', event => {
      if (event.target === $('archiveMoveDialog')) {
        closeArchiveMoveDialog();
        return;
      }
      const item = event.target.closest('[data-move-target]');
      if (!item || item.disabled) return;
      moveArchiveSelectionToFolder(item.getAttribute('data-move-target') || '');
    });
    $('archiveUp').addEventListener('click', () => moveSelectedArchiveWithinFolder('up'));
    $('archiveDown').addEventListener('click', () => moveSelectedArchiveWithinFolder('down'));
    $('archiveDelete').addEventListener('click', deleteSelectedArchive);
    $('archiveNewFolder').addEventListener('click', createArchiveDirectory);
    $('archiveExpandAll').addEventListener('click', expandAllArchiveFolders);
    $('archiveCollapseAll').addEventListener('click', collapseAllArchiveFolders);
    $('folderName').addEventListener('keydown', event => {
      if (event.key === 'Enter') {
        event.preventDefault();
        createArchiveDirectory();
      }
    });
    window.addEventListener('keydown', event => {
      if (event.key === 'Escape') {
        event.preventDefault();
        if (isArchiveMoveDialogOpen()) {
          closeArchiveMoveDialog();
          return;
        }
        post({ type: 'closeHistoryDialog' });
      }
      if ((event.ctrlKey || event.metaKey) && event.key.toLowerCase() === 'f') {
        event.preventDefault();
        switchTab('history');
        $('historySearch').focus();
      }
    });
    post({ type: 'pageReady' });
  </script>
</body>
</html>";
            // Non-English callers get the template exactly as written, with lang zh-CN and the
            // initial script state set to zh-CN. The page still switches to English at runtime if
            // the host later pushes a state whose uiLanguage is "en-US". The receive handler maps
            // any other value to zh-CN.
            if (!UiLanguage.IsEnglish(uiLanguage))
            {
                // The template is a const, so this branch returns the same interned string on
                // every call and allocates nothing.
                return zhHtml;
            }

            // Each Replace is ordinal and replaces every occurrence, so one pattern can relabel
            // several elements. For example, the pattern ending in a Chinese "archive" button
            // label renames both the Archive tab and the history Archive button, and the refresh
            // and copy patterns each hit two buttons. Patterns that match nothing leave the string
            // unchanged rather than failing. The final replacement seeds the script's initial
            // state with en-US, so i18n calls made before the host's first state push choose
            // English. Buttons not covered here, such as delete, move, up and down, get English
            // text only when applyHistoryUiLanguage runs inside renderAll.
            return zhHtml
                .Replace("<html lang='zh-CN'>", "<html lang='en-US'>")
                .Replace("<title>对话记录</title>", "<title>Conversation History</title>")
                .Replace(">对话记录</h1>", ">Conversation History</h1>")
                .Replace(">对话记录</button>", ">Conversation</button>")
                .Replace(">存档</button>", ">Archive</button>")
                .Replace("placeholder='搜索提示词、模型或日期'", "placeholder='Search conversations'")
                .Replace(">刷新</button>", ">Refresh</button>")
                .Replace(">请选择一条历史记录</div>", ">Select a conversation</div>")
                .Replace(">复制</button>", ">Copy</button>")
                .Replace(">插入</button>", ">Insert</button>")
                .Replace(">发送</button>", ">Send</button>")
                .Replace(">重命名</button>", ">Rename</button>")
                .Replace("placeholder='新目录名称'", "placeholder='New folder name'")
                .Replace(">新建</button>", ">New</button>")
                .Replace(">请选择存档文件</div>", ">Select an archived conversation</div>")
                .Replace(">选择目标目录</div>", ">Choose Destination Folder</div>")
                .Replace(">点击目录即可移动到该目录</div>", ">Click a folder to move there</div>")
                .Replace(">取消</button>", ">Cancel</button>")
                .Replace(">等待历史记录...</span>", ">Waiting for history...</span>")
                .Replace(">关闭</button>", ">Close</button>")
                .Replace("let state = { uiLanguage: 'zh-CN',", "let state = { uiLanguage: 'en-US',");
        }
    }
}
