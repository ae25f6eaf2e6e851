/*
 * Supplies the whole HTML, CSS and script of the task pane's browser page as one string, returned
 * by a static method of the partial user control. The page sends each user action to the host
 * through window.chrome.webview.postMessage as an object whose type field names the request, and
 * it sends nothing when that bridge is absent. The host drives the page back by calling
 * window.receivePiaGeneratedClassInMemoryCompileTestState with a full state object. That call
 * overwrites settings fields, source, logs, model lists and history, then recomputes which buttons
 * are enabled. The script's last step posts pageReady after that receiver exists, so the host can
 * wait for it before pushing state.
 */
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Office.Tools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Windows.Forms;
#pragma warning disable 1591

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Returns the same literal on every call and reads no state. The literal is a verbatim @
        /// string, so only a double quote ends it, which is why all markup, CSS and script use
        /// single quotes and backtick templates; any double quote added inside must be written
        /// twice. The robot's state class comes from the host's workState, and any unknown value
        /// maps to idle. Idle turns to sleeping after 15 seconds with no work. Victory, timeout or
        /// fainting fall back to idle after 4.2 seconds unless the page goes busy or the host
        /// changes state first.
        /// </summary>
        private static string BuildHtml()
        {
            // Settings are clamped before saving: run timeout to 5 to 3600 seconds, API timeout to
            // 30 to 3600, and temperature to 0 to 1, rounded to hundredths. So 1.234 saves as
            // 1.00, and blank fields fall back to 600, 600 and 0.10. The code/log split keeps 72
            // to 110 px for logs: a 508 px workspace gives a total of 500, a minBottom of max(72,
            // 90) = 90, and with the ratio 0.58, rows of 290 px over 210 px. Microphone audio is
            // averaged down to 16 kHz, converted to little-endian 16-bit PCM and posted as base64,
            // so a 2048-sample block at 48 kHz becomes 683 samples.
            return @"
<!doctype html>
<html lang='zh-CN'>
<head>
  <meta charset='utf-8'>
  <meta http-equiv='X-UA-Compatible' content='IE=edge'>
  <meta name='viewport' content='width=device-width, initial-scale=1'>
  <title>Excel AI 万能助手</title>
  <style>
    :root {
      color-scheme: light;
      --ui: 'Segoe UI', 'Microsoft YaHei UI', 'PingFang SC', sans-serif;
      --mono: 'Cascadia Code', Consolas, 'Courier New', monospace;
      --page-bg: #f4f8fc;
      --page-bg-top: #fbfdff;
      --glass: rgba(255, 255, 255, 0.74);
      --glass-strong: rgba(255, 255, 255, 0.92);
      --glass-soft: rgba(255, 255, 255, 0.58);
      --field: rgba(255, 255, 255, 0.84);
      --field-strong: #ffffff;
      --text: #172033;
      --muted: #64748b;
      --muted-strong: #334155;
      --border: rgba(119, 142, 166, 0.34);
      --border-strong: rgba(72, 103, 138, 0.46);
      --accent: #2563eb;
      --accent-hover: #1d4ed8;
      --accent-soft: rgba(37, 99, 235, 0.10);
      --accent-border: rgba(37, 99, 235, 0.32);
      --success: #15803d;
      --success-soft: rgba(22, 163, 74, 0.13);
      --warning: #a16207;
      --warning-soft: rgba(217, 119, 6, 0.13);
      --danger: #b91c1c;
      --danger-soft: rgba(220, 38, 38, 0.12);
      --code-bg: rgba(255, 255, 255, 0.88);
      --code-text: #102033;
      --shadow: 0 20px 50px rgba(28, 46, 72, 0.18);
      --shadow-soft: 0 10px 26px rgba(28, 46, 72, 0.10);
      --focus: 0 0 0 3px rgba(37, 99, 235, 0.18);
    }
    * { box-sizing: border-box; }
    html, body { height: 100%; margin: 0; }
    body {
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
      background: #11161c;
      color: #e8edf3;
      overflow: hidden;
    }
    .shell {
      height: 100%;
      display: grid;
      grid-template-rows: minmax(0, 1fr) auto;
      gap: 8px;
      padding: 12px;
    }
    .workspace {
      min-height: 0;
      height: 100%;
      display: grid;
      grid-template-rows: minmax(180px, 58%) 8px minmax(120px, 42%);
      gap: 0;
    }
    .workspace.logsOnly {
      grid-template-rows: minmax(0, 1fr) !important;
    }
    .workspace.logsOnly .sourceWrap,
    .workspace.logsOnly .splitter {
      display: none !important;
    }
    .workspace.logsOnly .logs {
      min-height: 0;
      height: 100%;
    }
    textarea {
      width: 100%;
      border: 1px solid #334252;
      border-radius: 6px;
      background: #0c1117;
      color: #e8edf3;
      outline: none;
      resize: none;
      font-family: Consolas, 'Courier New', monospace;
      font-size: 12px;
      line-height: 1.45;
    }
    select {
      height: 30px;
      min-width: 180px;
      border: 1px solid rgba(255,255,255,0.09);
      border-radius: 999px;
      background:
        linear-gradient(180deg, rgba(255,255,255,0.05), rgba(255,255,255,0.02)),
        rgba(12,16,22,0.92);
      color: #eef2f8;
      -webkit-text-fill-color: #eef2f8;
      outline: none;
      font-size: 12px;
      font-weight: 500;
      line-height: 1.2;
      white-space: nowrap;
      text-overflow: ellipsis;
      appearance: none;
      -webkit-appearance: none;
      background-image:
        linear-gradient(180deg, rgba(255,255,255,0.05), rgba(255,255,255,0.02)),
        linear-gradient(45deg, transparent 50%, rgba(238,242,248,0.85) 50%),
        linear-gradient(135deg, rgba(238,242,248,0.85) 50%, transparent 50%);
      background-repeat: no-repeat;
      background-position:
        center center,
        calc(100% - 15px) 12px,
        calc(100% - 10px) 12px;
      background-size:
        auto,
        5px 5px,
        5px 5px;
      padding: 0 28px 0 10px;
    }
    select option {
      background: #131923;
      color: #eef2f8;
    }
    select optgroup {
      background: #131923;
      color: #b2c0d3;
      font-style: normal;
    }
    select:disabled {
      color: #8b98a8;
      border-color: #303946;
      background: #202832;
    }
    button {
      height: 30px;
      min-width: 80px;
      border: 1px solid #435469;
      border-radius: 6px;
      background: #1d2733;
      color: #eef4fb;
      cursor: pointer;
      font-size: 12px;
      padding: 0 10px;
      transition: background 120ms ease, color 120ms ease, border-color 120ms ease, transform 120ms ease, opacity 120ms ease;
    }
    button.compact {
      height: 28px;
      min-width: 64px;
      padding: 0 8px;
      font-size: 12px;
    }
    button.iconPrimary {
      width: 30px;
      min-width: 30px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      background: #2563eb;
      border-color: #3775ff;
    }
    button.iconPrimary svg {
      width: 14px;
      height: 14px;
      stroke: currentColor;
      stroke-width: 2;
      stroke-linecap: round;
      stroke-linejoin: round;
      fill: none;
    }
    button.iconGhost {
      width: 30px;
      min-width: 30px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      font-size: 15px;
      line-height: 1;
      background: #18222e;
      border-color: #3d4f63;
      color: #d7e1ed;
    }
    button.modelTestEntry {
      display: none !important;
      width: auto;
      min-width: 72px;
      padding: 0 9px;
      font-size: 12px;
      font-weight: 600;
      letter-spacing: 0;
      white-space: nowrap;
      background: #1e334a;
      border-color: #4b6f94;
      color: #e7f2ff;
    }
    button.tiny {
      height: 24px;
      min-width: 56px;
      padding: 0 8px;
      font-size: 11px;
      border-radius: 5px;
      color: #cdd7e3;
      border-color: #3f4e60;
      background: #16202b;
    }
    button:disabled {
      color: #7b8794;
      background: #202832;
      border-color: #303946;
      cursor: default;
    }
    button:hover:enabled {
      background: #29384a;
      border-color: #5f748d;
      color: #ffffff;
      transform: translateY(-1px);
    }
    button.iconPrimary:hover:enabled {
      background: #1f5bd5;
      border-color: #3f79ef;
      color: #ffffff;
    }
    button.iconGhost:hover:enabled {
      background: #233446;
      border-color: #6480a0;
      color: #ffffff;
    }
    button.tiny:hover:enabled {
      background: #223243;
      border-color: #536a82;
      color: #eef4fb;
    }
    .sourceWrap {
      min-height: 0;
      position: relative;
    }
    .sourceStatusDot {
      position: absolute;
      top: 8px;
      right: 8px;
      width: 9px;
      height: 9px;
      border-radius: 50%;
      background: rgba(96, 111, 126, 0.72);
      border: 1px solid rgba(180, 195, 209, 0.35);
      box-shadow: 0 0 0 1px rgba(13, 20, 29, 0.85);
      pointer-events: none;
      z-index: 2;
      transition: background 120ms ease, border-color 120ms ease, box-shadow 120ms ease;
    }
    .sourceStatusDot.active {
      background: #3ed56a;
      border-color: #8bf0a6;
      box-shadow: 0 0 8px rgba(62, 213, 106, 0.65), 0 0 0 1px rgba(12, 18, 26, 0.75);
    }
    .statusRow {
      display: flex;
      align-items: center;
      justify-content: flex-start;
      gap: 8px;
      min-height: 20px;
    }
    .status {
      flex: 1 1 100%;
      color: #9fb0c2;
      font-size: 12px;
      overflow: hidden;
      white-space: nowrap;
      text-overflow: ellipsis;
      text-align: left;
      min-height: 18px;
    }
    .speechStatus {
      color: #89b6ff;
      font-size: 11px;
      min-height: 16px;
      white-space: nowrap;
      overflow: hidden;
      text-overflow: ellipsis;
    }
    .botStage {
      position: relative;
      height: 136px;
      border: 1px solid #2b3b4d;
      border-radius: 10px;
      background:
        radial-gradient(120% 85% at 50% 12%, rgba(58, 94, 142, 0.28), rgba(13, 18, 24, 0)),
        linear-gradient(180deg, rgba(16, 24, 33, 0.96), rgba(11, 16, 22, 0.96));
      overflow: hidden;
      box-shadow: inset 0 0 0 1px rgba(255,255,255,0.04);
    }
    .botStage::before {
      content: '';
      position: absolute;
      inset: 0;
      background:
        linear-gradient(90deg, rgba(255,255,255,0.02) 1px, transparent 1px) 0 0 / 14px 14px,
        linear-gradient(180deg, rgba(255,255,255,0.015) 1px, transparent 1px) 0 0 / 14px 14px;
      opacity: 0.22;
      pointer-events: none;
    }
    .botStage::after {
      content: '';
      position: absolute;
      left: 0;
      right: 0;
      bottom: 0;
      height: 28px;
      background: linear-gradient(180deg, rgba(14, 21, 31, 0), rgba(10, 16, 24, 0.86));
      pointer-events: none;
    }
    .workBot {
      position: absolute;
      left: 50%;
      bottom: 8px;
      width: min(320px, calc(100% - 18px));
      height: 116px;
      opacity: 0.74;
      transform: translateX(-50%);
      transform-origin: center bottom;
      transition: opacity 160ms ease, transform 160ms ease, filter 160ms ease;
    }
    .workBot.busy {
      opacity: 1;
      transform: translateX(-50%) translateY(-1px);
      filter: drop-shadow(0 0 16px rgba(89, 190, 255, 0.34));
    }
    .workBot .desk {
      position: absolute;
      left: 8%;
      right: 8%;
      bottom: 4px;
      height: 8px;
      border-radius: 999px;
      background: linear-gradient(90deg, rgba(83, 103, 131, 0.16), rgba(133, 157, 189, 0.84), rgba(83, 103, 131, 0.16));
    }
    .workBot .monitor {
      position: absolute;
      left: 50%;
      top: 0;
      width: 92px;
      height: 56px;
      transform: translateX(-50%);
      border-radius: 8px;
      border: 1px solid #627895;
      background: #0c1119;
      box-shadow: inset 0 0 0 1px rgba(255,255,255,0.08), 0 8px 16px rgba(0,0,0,0.34);
      overflow: hidden;
    }
    .workBot .monitor::before {
      content: '';
      position: absolute;
      left: 5px;
      right: 5px;
      top: 4px;
      height: 2px;
      border-radius: 2px;
      background: rgba(255,255,255,0.16);
    }
    .workBot .monitorStand {
      position: absolute;
      left: 50%;
      top: 56px;
      width: 14px;
      height: 12px;
      transform: translateX(-50%);
      border-radius: 0 0 4px 4px;
      background: linear-gradient(180deg, #5f738f, #46596f);
    }
    .workBot .monitorStand::after {
      content: '';
      position: absolute;
      left: 50%;
      bottom: -4px;
      width: 30px;
      height: 4px;
      transform: translateX(-50%);
      border-radius: 3px;
      background: #5f738f;
    }
    .workBot .runLight {
      position: absolute;
      left: calc(50% + 52px);
      top: 61px;
      width: 7px;
      height: 7px;
      border-radius: 50%;
      background: #55ff6e;
      box-shadow: 0 0 7px rgba(85, 255, 110, 0.9);
      opacity: 0;
    }
    .workBot .screen {
      position: absolute;
      inset: 4px;
      border-radius: 5px;
      background: linear-gradient(180deg, rgba(43, 199, 245, 0.34), rgba(20, 96, 150, 0.34));
      box-shadow: inset 0 0 8px rgba(82, 196, 255, 0.22);
    }
    .workBot .scan {
      position: absolute;
      left: 4px;
      right: 4px;
      top: 4px;
      height: 6px;
      border-radius: 4px;
      background: rgba(143, 230, 255, 0.85);
      opacity: 0;
    }
    .workBot .robotHead {
      position: absolute;
      left: calc(50% - 19px);
      top: 47px;
      width: 38px;
      height: 20px;
      border-radius: 9px 9px 7px 7px;
      border: 1px solid #cf8f37;
      background: linear-gradient(180deg, #ffcd7a, #f6a248);
      box-shadow: inset 0 -2px 0 rgba(0,0,0,0.14);
      transform-origin: center bottom;
    }
    .workBot .robotHead::before {
      content: '';
      position: absolute;
      left: 50%;
      top: 4px;
      bottom: 4px;
      width: 2px;
      transform: translateX(-50%);
      border-radius: 2px;
      background: rgba(148, 89, 24, 0.6);
    }
    .workBot .robotHead::after {
      content: '';
      position: absolute;
      left: 7px;
      right: 7px;
      top: 2px;
      height: 3px;
      border-radius: 3px;
      background: rgba(255,255,255,0.22);
    }
    .workBot .robotEar {
      position: absolute;
      top: 54px;
      width: 5px;
      height: 8px;
      border-radius: 3px;
      background: #e8a74f;
    }
    .workBot .robotEar.left {
      left: calc(50% - 22px);
    }
    .workBot .robotEar.right {
      left: calc(50% + 17px);
    }
    .workBot .robotBody {
      position: absolute;
      left: calc(50% - 26px);
      top: 63px;
      width: 52px;
      height: 30px;
      border-radius: 12px 12px 8px 8px;
      border: 1px solid #d08f34;
      background: linear-gradient(180deg, #ffc670, #f3a140);
      box-shadow: inset 0 -3px 0 rgba(0,0,0,0.12);
      transform-origin: center top;
    }
    .workBot .robotBody::before {
      content: '';
      position: absolute;
      left: 50%;
      top: 3px;
      bottom: 4px;
      width: 2px;
      transform: translateX(-50%);
      border-radius: 2px;
      background: rgba(152, 94, 27, 0.56);
    }
    .workBot .robotArm {
      position: absolute;
      top: 71px;
      width: 36px;
      height: 8px;
      border-radius: 6px;
      border: 1px solid rgba(182, 119, 31, 0.65);
      background: linear-gradient(180deg, #ffca76, #f2a142);
      transition: transform 160ms ease;
    }
    .workBot .robotArm.left {
      left: calc(50% - 59px);
      transform-origin: 31px 4px;
      transform: rotate(20deg);
    }
    .workBot .robotArm.right {
      left: calc(50% + 23px);
      transform-origin: 5px 4px;
      transform: rotate(-20deg);
    }
    .workBot .keyboard {
      position: absolute;
      left: calc(50% - 52px);
      top: 88px;
      width: 104px;
      height: 14px;
      border-radius: 5px;
      border: 1px solid #4f657e;
      background: linear-gradient(180deg, #1d2a3b, #121a26);
      overflow: hidden;
    }
    .workBot .key {
      position: absolute;
      top: 3px;
      width: 24px;
      height: 4px;
      border-radius: 2px;
      background: rgba(220, 234, 247, 0.8);
      opacity: 0.36;
    }
    .workBot .key.left { left: 14px; }
    .workBot .key.right { right: 14px; }
    .workBot .keyboard::after {
      content: '';
      position: absolute;
      left: 0;
      right: 0;
      bottom: 0;
      height: 2px;
      background: rgba(115, 145, 178, 0.55);
    }
    .workBot .hintBubble,
    .workBot .sleepZ,
    .workBot .alertIcon,
    .workBot .successBadge,
    .workBot .dizzyStars {
      position: absolute;
      opacity: 0;
      pointer-events: none;
      transition: opacity 160ms ease;
    }
    .workBot .hintBubble {
      left: calc(50% + 56px);
      top: 28px;
      min-width: 34px;
      height: 18px;
      padding: 0 6px;
      border-radius: 10px;
      border: 1px solid rgba(180, 199, 223, 0.45);
      background: rgba(21, 30, 41, 0.94);
      color: #d3def0;
      font-size: 10px;
      line-height: 16px;
      text-align: center;
    }
    .workBot .sleepZ {
      left: calc(50% + 54px);
      top: 34px;
      color: #96a9c3;
      font-size: 12px;
      font-weight: 600;
      letter-spacing: 0.5px;
    }
    .workBot .alertIcon {
      left: calc(50% + 64px);
      top: 20px;
      color: #ff7f7f;
      font-size: 14px;
      text-shadow: 0 0 8px rgba(255, 86, 86, 0.6);
    }
    .workBot .successBadge {
      left: calc(50% + 64px);
      top: 20px;
      color: #63e17f;
      font-size: 14px;
      text-shadow: 0 0 8px rgba(89, 230, 124, 0.6);
    }
    .workBot .dizzyStars {
      left: calc(50% - 62px);
      top: 44px;
      color: #f2d873;
      font-size: 12px;
      letter-spacing: 1px;
      text-shadow: 0 0 8px rgba(242, 216, 115, 0.5);
    }
    .workBot.state-idle .robotBody {
      animation: robotIdleBreath 2200ms ease-in-out infinite;
    }
    .workBot.state-thinking .robotHead {
      animation: robotThinkPause 1600ms ease-in-out infinite;
    }
    .workBot.state-thinking .hintBubble {
      opacity: 0.92;
      animation: bubblePulse 1400ms ease-in-out infinite;
    }
    .workBot.state-scratching .robotHead {
      animation: scratchHead 980ms ease-in-out infinite;
    }
    .workBot.state-scratching .robotArm.right {
      animation: scratchArmRight 980ms ease-in-out infinite;
    }
    .workBot.state-scratching .hintBubble {
      opacity: 0.92;
      animation: bubblePulse 1300ms ease-in-out infinite;
    }
    .workBot.state-hairpulling .robotHead {
      animation: hairPullHead 580ms linear infinite;
    }
    .workBot.state-hairpulling .robotArm.left {
      animation: hairPullLeft 640ms ease-in-out infinite;
    }
    .workBot.state-hairpulling .robotArm.right {
      animation: hairPullRight 640ms ease-in-out infinite;
    }
    .workBot.state-hairpulling .hintBubble {
      opacity: 0.95;
      animation: bubblePulse 420ms ease-in-out infinite;
    }
    .workBot.state-typing .robotArm.left {
      animation: armTypeLeft 360ms ease-in-out infinite;
    }
    .workBot.state-typing .robotArm.right {
      animation: armTypeRight 360ms ease-in-out infinite 180ms;
    }
    .workBot.state-typing .key.left {
      animation: keyFlash 360ms ease-in-out infinite;
    }
    .workBot.state-typing .key.right {
      animation: keyFlash 360ms ease-in-out infinite 180ms;
    }
    .workBot.state-running .robotArm.left {
      animation: armTypeLeft 320ms ease-in-out infinite;
    }
    .workBot.state-running .robotArm.right {
      animation: armTypeRight 320ms ease-in-out infinite 160ms;
    }
    .workBot.state-running .key.left {
      animation: keyFlash 320ms ease-in-out infinite;
    }
    .workBot.state-running .key.right {
      animation: keyFlash 320ms ease-in-out infinite 160ms;
    }
    .workBot.state-running .screen {
      animation: monitorPulse 620ms ease-in-out infinite;
    }
    .workBot.state-running .scan {
      opacity: 0.86;
      animation: scanMove 740ms linear infinite;
    }
    .workBot.state-running .runLight {
      opacity: 1;
      animation: runLightBlink 520ms ease-in-out infinite;
    }
    .workBot.state-victory .robotBody {
      animation: victoryBounce 560ms ease-in-out infinite;
    }
    .workBot.state-victory .robotArm.left {
      transform: rotate(-62deg);
    }
    .workBot.state-victory .robotArm.right {
      transform: rotate(62deg);
    }
    .workBot.state-victory .successBadge {
      opacity: 1;
      animation: victoryBounce 560ms ease-in-out infinite;
    }
    .workBot.state-timeout {
      animation: timeoutShake 420ms linear infinite;
    }
    .workBot.state-timeout .monitor {
      border-color: #a05050;
      box-shadow: inset 0 0 0 1px rgba(255,120,120,0.24), 0 8px 16px rgba(0,0,0,0.34);
    }
    .workBot.state-timeout .screen {
      background: linear-gradient(180deg, rgba(225, 82, 82, 0.36), rgba(123, 28, 28, 0.34));
      animation: timeoutBlink 420ms ease-in-out infinite;
    }
    .workBot.state-timeout .alertIcon {
      opacity: 1;
      animation: bubblePulse 420ms ease-in-out infinite;
    }
    .workBot.state-timeout .runLight {
      opacity: 1;
      background: #ff6b6b;
      box-shadow: 0 0 9px rgba(255, 90, 90, 0.94);
      animation: runLightBlink 300ms ease-in-out infinite;
    }
    .workBot.state-fainting {
      filter: saturate(0.82);
    }
    .workBot.state-fainting .robotHead,
    .workBot.state-fainting .robotBody {
      transform: rotate(88deg) translate(10px, 4px);
    }
    .workBot.state-fainting .robotArm.left,
    .workBot.state-fainting .robotArm.right {
      transform: rotate(18deg) translate(12px, 6px);
    }
    .workBot.state-fainting .dizzyStars {
      opacity: 1;
      animation: dizzySpin 820ms linear infinite;
    }
    .workBot.state-fainting .screen {
      background: linear-gradient(180deg, rgba(120, 132, 146, 0.25), rgba(64, 73, 84, 0.2));
    }
    .workBot.state-sleeping .robotHead {
      transform: rotate(16deg) translateY(4px);
    }
    .workBot.state-sleeping .robotArm.left {
      transform: rotate(8deg);
    }
    .workBot.state-sleeping .robotArm.right {
      transform: rotate(-8deg);
    }
    .workBot.state-sleeping .robotBody {
      transform: translateY(2px);
    }
    .workBot.state-sleeping .screen {
      filter: brightness(0.62) saturate(0.78);
    }
    .workBot.state-sleeping .sleepZ {
      opacity: 0.95;
      animation: sleepFloat 1200ms ease-in-out infinite;
    }
    @keyframes robotIdleBreath {
      0% { transform: translateY(0); }
      50% { transform: translateY(-1px); }
      100% { transform: translateY(0); }
    }
    @keyframes robotThinkPause {
      0%, 100% { transform: rotate(0deg); }
      40% { transform: rotate(5deg); }
      70% { transform: rotate(-3deg); }
    }
    @keyframes armTypeLeft {
      0% { transform: rotate(20deg); }
      50% { transform: rotate(36deg); }
      100% { transform: rotate(20deg); }
    }
    @keyframes armTypeRight {
      0% { transform: rotate(-20deg); }
      50% { transform: rotate(-36deg); }
      100% { transform: rotate(-20deg); }
    }
    @keyframes scratchArmRight {
      0% { transform: rotate(-20deg); }
      30% { transform: rotate(-78deg) translate(-8px, -12px); }
      55% { transform: rotate(-64deg) translate(-8px, -10px); }
      80% { transform: rotate(-80deg) translate(-8px, -12px); }
      100% { transform: rotate(-20deg); }
    }
    @keyframes scratchHead {
      0% { transform: rotate(0deg); }
      30% { transform: rotate(5deg); }
      60% { transform: rotate(-4deg); }
      100% { transform: rotate(0deg); }
    }
    @keyframes hairPullLeft {
      0%, 100% { transform: rotate(20deg); }
      50% { transform: rotate(-70deg) translate(8px, -14px); }
    }
    @keyframes hairPullRight {
      0%, 100% { transform: rotate(-20deg); }
      50% { transform: rotate(70deg) translate(-8px, -14px); }
    }
    @keyframes hairPullHead {
      0% { transform: rotate(0deg); }
      33% { transform: rotate(4deg); }
      66% { transform: rotate(-4deg); }
      100% { transform: rotate(0deg); }
    }
    @keyframes keyFlash {
      0% { opacity: 0.18; }
      45% { opacity: 1; }
      100% { opacity: 0.18; }
    }
    @keyframes bubblePulse {
      0% { transform: translateY(0); }
      50% { transform: translateY(-2px); }
      100% { transform: translateY(0); }
    }
    @keyframes monitorPulse {
      0% { filter: brightness(0.9); }
      50% { filter: brightness(1.4); }
      100% { filter: brightness(0.9); }
    }
    @keyframes scanMove {
      0% { transform: translateY(0); }
      100% { transform: translateY(42px); }
    }
    @keyframes runLightBlink {
      0% { opacity: 0.22; }
      55% { opacity: 1; }
      100% { opacity: 0.22; }
    }
    @keyframes sleepFloat {
      0% { transform: translateY(0); }
      50% { transform: translateY(-2px); }
      100% { transform: translateY(0); }
    }
    @keyframes victoryBounce {
      0% { transform: translateY(0); }
      50% { transform: translateY(-3px); }
      100% { transform: translateY(0); }
    }
    @keyframes timeoutBlink {
      0% { filter: brightness(0.72); }
      50% { filter: brightness(1.28); }
      100% { filter: brightness(0.72); }
    }
    @keyframes timeoutShake {
      0% { transform: translateX(-50%) translateY(0); }
      25% { transform: translateX(calc(-50% - 2px)) translateY(0); }
      50% { transform: translateX(calc(-50% + 2px)) translateY(0); }
      75% { transform: translateX(calc(-50% - 1px)) translateY(0); }
      100% { transform: translateX(-50%) translateY(0); }
    }
    @keyframes dizzySpin {
      0% { transform: rotate(0deg); }
      100% { transform: rotate(360deg); }
    }
    #source {
      min-height: 0;
      height: 100%;
      padding: 10px;
    }
    .logs {
      min-height: 0;
      position: relative;
    }
    .hoverTools {
      position: absolute;
      left: 6px;
      bottom: 6px;
      display: inline-flex;
      gap: 3px;
      opacity: 0;
      pointer-events: none;
      transition: opacity 120ms ease;
      z-index: 3;
    }
    .hoverTools.logsTools {
      left: auto;
      right: 6px;
      bottom: 6px;
    }
    .sourceWrap:hover .hoverTools.sourceTools,
    .logs:hover .hoverTools.logsTools,
    .logItem:hover .logHoverActions {
      opacity: 1;
      pointer-events: auto;
    }
    .mini {
      height: 20px;
      min-width: 20px;
      width: 20px;
      padding: 0;
      border-radius: 4px;
      font-size: 11px;
      line-height: 1;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      color: #d6e0eb;
      border-color: #3f4e60;
      background: rgba(20, 29, 38, 0.95);
    }
    .mini:hover:enabled {
      background: #223243;
      border-color: #5a7390;
      color: #ffffff;
      transform: translateY(-1px);
    }
    .splitter {
      position: relative;
      height: 8px;
      cursor: row-resize;
      background: rgba(255,255,255,0.06);
      border-radius: 4px;
      margin: 2px 0;
      transition: background 120ms ease;
    }
    .splitter::before {
      content: '';
      position: absolute;
      left: 50%;
      top: 50%;
      width: 54px;
      height: 2px;
      border-radius: 999px;
      transform: translate(-50%, -50%);
      background: rgba(232,237,243,0.58);
    }
    .splitter:hover {
      background: rgba(78,161,255,0.35);
    }
    body.dragging,
    body.dragging *,
    body.promptResizing,
    body.promptResizing * {
      cursor: row-resize !important;
      user-select: none !important;
    }
    .logList {
      --log-min-width: 300px;
      height: 100%;
      overflow: auto;
      border: 1px solid #334252;
      border-radius: 6px;
      background: #0c1117;
      padding: 8px 8px 34px;
    }
    .logItem {
      width: 100%;
      min-width: var(--log-min-width);
      padding: 7px 68px 7px 8px;
      border-bottom: 1px solid #1d2733;
      font-size: 12px;
      line-height: 1.45;
      position: relative;
    }
    .logItem:last-child { border-bottom: 0; }
    .logHead {
      display: flex;
      gap: 8px;
      align-items: baseline;
      color: #a9b3bf;
    }
    .time { color: #677586; flex: 0 0 auto; }
    .level {
      flex: 0 0 auto;
      text-transform: uppercase;
      font-weight: 500;
      font-size: 11px;
    }
    .level.info { color: #7f95b3; }
    .level.success { color: #7f9f8b; }
    .level.warning { color: #aa9b75; }
    .level.error { color: #b28787; }
    .detail {
      width: 100%;
      min-width: 0;
      margin-top: 5px;
      color: #8d98a6;
      white-space: pre-wrap;
      word-break: break-word;
      font-family: Consolas, 'Courier New', monospace;
    }
    .detail.segmented {
      white-space: normal;
      display: grid;
      gap: 7px;
    }
    .detailIntro {
      width: 100%;
      min-width: 0;
      white-space: pre-wrap;
      word-break: break-word;
      color: #8d98a6;
      font-family: Consolas, 'Courier New', monospace;
    }
    .logSections {
      width: 100%;
      min-width: 0;
      display: grid;
      gap: 6px;
    }
    .logSection {
      width: 100%;
      min-width: 0;
      border: 1px solid #2b3948;
      border-radius: 6px;
      background: #101720;
      overflow: hidden;
    }
    .logSection[open] {
      border-color: #3d5369;
      background: #111a24;
    }
    .logSection summary {
      min-height: 28px;
      padding: 6px 8px;
      display: flex;
      align-items: center;
      gap: 7px;
      cursor: pointer;
      user-select: none;
      color: #c2cfdd;
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
      font-size: 12px;
      line-height: 1.3;
      list-style: none;
    }
    .logSection summary::-webkit-details-marker {
      display: none;
    }
    .logSection summary::before {
      content: '>';
      width: 10px;
      color: #7f95b3;
      font-family: Consolas, 'Courier New', monospace;
      font-size: 11px;
    }
    .logSection[open] summary::before {
      content: 'v';
    }
    .logSectionTitle {
      min-width: 0;
      overflow: hidden;
      text-overflow: ellipsis;
      white-space: nowrap;
    }
    .logSectionSize {
      margin-left: auto;
      flex: 0 0 auto;
      color: #718094;
      font-family: Consolas, 'Courier New', monospace;
      font-size: 11px;
    }
    .logSectionContent {
      width: 100%;
      min-width: 0;
      max-height: 280px;
      overflow: auto;
      padding: 8px;
      border-top: 1px solid #253344;
      background: #0a0f15;
      color: #9aa7b6;
      white-space: pre-wrap;
      word-break: break-word;
      font-family: Consolas, 'Courier New', monospace;
    }
    .logSection.stream .logSectionContent {
      max-height: 220px;
    }
    .logHoverActions {
      position: absolute;
      right: 8px;
      bottom: 6px;
      display: inline-flex;
      gap: 3px;
      opacity: 0;
      pointer-events: none;
      transition: opacity 120ms ease;
      z-index: 2;
    }
    .promptSection {
      display: grid;
      grid-template-rows: auto auto auto auto;
      gap: 6px;
      min-height: 0;
    }
    #prompt {
      min-height: 68px;
      height: 68px;
      max-height: 68px;
      padding: 9px;
      font-family: 'Segoe UI', 'Microsoft YaHei UI', sans-serif;
      font-size: 13px;
    }
    .promptResizeHandle {
      height: 8px;
      margin: -2px 0 -2px;
      cursor: row-resize;
      position: relative;
      border-radius: 999px;
      user-select: none;
      touch-action: none;
    }
    .promptResizeHandle::before {
      content: '';
      position: absolute;
      left: 50%;
      top: 50%;
      width: 58px;
      height: 2px;
      border-radius: 999px;
      transform: translate(-50%, -50%);
      background: rgba(143, 160, 181, 0.42);
    }
    .promptResizeHandle:hover::before {
      background: rgba(78,161,255,0.78);
    }
    .promptActionsRow {
      display: flex;
      justify-content: space-between;
      align-items: center;
      gap: 8px;
      min-height: 30px;
    }
    .leftActions {
      display: flex;
      align-items: center;
      gap: 8px;
      flex: 1 1 auto;
      min-width: 0;
      flex-wrap: wrap;
    }
    .modelStrategyRow {
      display: flex;
      align-items: center;
      gap: 6px;
      flex: 1 1 auto;
      min-width: 0;
      flex-wrap: nowrap;
    }
    #modelSelect {
      flex: 1 1 168px;
      width: clamp(132px, 28vw, 184px);
      min-width: 120px;
      max-width: 184px;
    }
    .thinkingModeControl {
      display: flex;
      flex: 0 0 auto;
      min-width: 0;
      max-width: none;
      flex-direction: row;
      align-items: center;
    }
    .thinkingModeControl #thinkingMode {
      width: 96px;
      min-width: 96px;
      height: 30px;
      padding-left: 9px;
      padding-right: 24px;
      background-position:
        center center,
        calc(100% - 13px) 12px,
        calc(100% - 8px) 12px;
    }
    .autoRunToggle {
      display: inline-flex;
      align-items: center;
      gap: 6px;
      color: #c9d5e2;
      font-size: 12px;
      white-space: nowrap;
      user-select: none;
    }
    .autoRunToggle input[type='checkbox'] {
      width: 14px;
      height: 14px;
      margin: 0;
      accent-color: #3f7eff;
      cursor: pointer;
    }
    .autoRunToggle input[type='checkbox']:disabled {
      cursor: default;
    }
    #autoRunToggleWrap {
      display: none;
    }
    .rightActions {
      display: flex;
      justify-content: flex-end;
      align-items: center;
      gap: 8px;
    }
    #speechHoldButton {
      width: 30px;
      min-width: 30px;
      height: 30px;
      border-radius: 50%;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      background: linear-gradient(160deg, #1a2f45 0%, #162435 100%);
      border-color: #3d5f84;
      color: #d7e8ff;
      transition: transform 90ms ease, box-shadow 140ms ease, background 140ms ease, border-color 140ms ease, color 140ms ease;
    }
    #speechHoldButton .micIcon {
      width: 14px;
      height: 14px;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      pointer-events: none;
    }
    #speechHoldButton .micIcon svg {
      width: 14px;
      height: 14px;
      stroke: currentColor;
      fill: none;
      stroke-width: 2;
      stroke-linecap: round;
      stroke-linejoin: round;
    }
    #speechHoldButton:hover:not(:disabled) {
      border-color: #6f95bf;
      box-shadow: 0 0 0 1px rgba(84, 140, 201, 0.26), 0 6px 14px rgba(7, 16, 24, 0.26);
    }
    #speechHoldButton.holding,
    #speechHoldButton:active {
      transform: translateY(1px) scale(0.96);
      box-shadow: 0 0 0 1px rgba(84, 140, 201, 0.26), 0 3px 8px rgba(7, 16, 24, 0.24);
    }
    #speechHoldButton.recording {
      background: linear-gradient(160deg, #9f1f1f 0%, #7f1d1d 100%);
      border-color: #ef4444;
      color: #fff2f2;
      box-shadow: 0 0 0 1px rgba(239, 68, 68, 0.42), 0 0 14px rgba(239, 68, 68, 0.46);
    }
    #speechHoldButton.recording .micIcon {
      animation: micPulse 0.9s ease-in-out infinite;
    }
    #speechHoldButton:disabled {
      opacity: 0.48;
      cursor: not-allowed;
      transform: none;
      box-shadow: none;
    }
    @keyframes micPulse {
      0%, 100% { transform: scale(1); }
      50% { transform: scale(1.14); }
    }
    #historyToggle {
      width: 30px;
      min-width: 30px;
      padding: 0;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      position: relative;
      background: #18222e;
      border-color: #3d4f63;
      color: #d7e1ed;
    }
    .historyClock {
      width: 14px;
      height: 14px;
      border: 2px solid currentColor;
      border-radius: 50%;
      display: inline-block;
      position: relative;
    }
    .historyClock::before {
      content: '';
      position: absolute;
      left: 6px;
      top: 2px;
      width: 2px;
      height: 5px;
      background: currentColor;
      border-radius: 1px;
    }
    .historyClock::after {
      content: '';
      position: absolute;
      left: 6px;
      top: 6px;
      width: 4px;
      height: 2px;
      background: currentColor;
      border-radius: 1px;
    }
    .historyPanel {
      display: none;
      min-height: 0;
      max-height: 240px;
      border: 1px solid #334252;
      border-radius: 6px;
      background: #0c1117;
      overflow: hidden;
    }
    .historyPanel.visible {
      display: grid;
      grid-template-rows: auto minmax(0, 1fr) auto;
    }
    .historyHead {
      display: grid;
      grid-template-columns: minmax(0, 1fr) auto;
      gap: 8px;
      align-items: center;
      padding: 8px;
      border-bottom: 1px solid #273443;
    }
    .historySearch {
      width: 100%;
      height: 28px;
      border: 1px solid #334252;
      border-radius: 5px;
      background: #111821;
      color: #e8edf3;
      outline: none;
      padding: 0 8px;
      font-size: 12px;
    }
    .historyList {
      min-height: 0;
      overflow: auto;
      padding: 6px;
    }
    .historyItem {
      width: 100%;
      display: block;
      min-width: 0;
      height: auto;
      min-height: 42px;
      padding: 6px 8px;
      margin: 0 0 5px 0;
      text-align: left;
      border-radius: 5px;
      border: 1px solid transparent;
      background: transparent;
      color: #dce6f2;
    }
    .historyItem:hover:enabled,
    .historyItem.selected {
      border-color: #3f7eff;
      background: #152235;
    }
    .historyTime {
      color: #90a4ba;
      font-size: 11px;
      line-height: 1.25;
      margin-bottom: 3px;
    }
    .historyPrompt {
      color: #e8edf3;
      font-size: 12px;
      line-height: 1.35;
      white-space: nowrap;
      overflow: hidden;
      text-overflow: ellipsis;
    }
    .historyEmpty {
      color: #90a4ba;
      font-size: 12px;
      padding: 12px 8px;
    }
    .historyActions {
      display: flex;
      justify-content: flex-end;
      gap: 6px;
      padding: 7px 8px;
      border-top: 1px solid #273443;
    }
    .settingsModalOverlay {
      position: fixed;
      inset: 0;
      display: none;
      align-items: center;
      justify-content: center;
      padding: 14px;
      background: rgba(6, 10, 14, 0.58);
      z-index: 20;
    }
    .settingsModalOverlay.visible {
      display: flex;
    }
    .settingsModal {
      width: min(560px, 100%);
      max-height: min(560px, calc(100vh - 28px));
      display: grid;
      grid-template-rows: auto minmax(110px, 1fr) auto auto;
      gap: 8px;
      border: 1px solid #324354;
      border-radius: 10px;
      background: rgba(16, 24, 33, 0.98);
      box-shadow: 0 18px 42px rgba(0, 0, 0, 0.42);
      padding: 10px;
    }
    .settingsModalHead {
      display: flex;
      justify-content: space-between;
      align-items: center;
      gap: 8px;
    }
    .settingsTitle {
      color: #9fb0c2;
      font-size: 11px;
    }
    .settingsField {
      display: flex;
      align-items: center;
      justify-content: space-between;
      gap: 8px;
    }
    .settingsFieldLabel {
      color: #9fb0c2;
      font-size: 11px;
      white-space: nowrap;
    }
    .settingsHint {
      color: #8ea0b3;
      font-size: 11px;
      line-height: 1.45;
    }
    .settingsFieldWide {
      flex-direction: column;
      align-items: stretch;
      justify-content: flex-start;
      gap: 4px;
    }
    .settingsFieldWide .settingsFieldLabel {
      white-space: normal;
    }
    #runTimeoutSeconds,
    #aiApiTimeoutSeconds,
    #temperature {
      width: 108px;
      height: 28px;
      border: 1px solid #3f4e60;
      border-radius: 6px;
      background: #0f1620;
      color: #e8edf3;
      padding: 0 8px;
      outline: none;
      font-size: 12px;
    }
    #runTimeoutSeconds:focus,
    #aiApiTimeoutSeconds:focus,
    #temperature:focus {
      border-color: #5f7ea2;
      box-shadow: 0 0 0 1px rgba(95, 126, 162, 0.35);
    }
    .modelTestModal {
      width: min(720px, 100%);
      grid-template-rows: auto minmax(0, 1fr) auto;
    }
    .modelTestBody {
      display: grid;
      grid-template-rows: auto auto auto minmax(160px, 1fr);
      gap: 8px;
      min-height: 0;
      overflow: auto;
    }
    #modelTestSelect {
      flex: 1 1 auto;
      min-width: 0;
      height: 28px;
      border: 1px solid #3f4e60;
      border-radius: 6px;
      background: #0f1620;
      color: #e8edf3;
      padding: 0 8px;
      outline: none;
      font-size: 12px;
    }
    .modelTestTextArea {
      width: 100%;
      min-height: 82px;
      border: 1px solid #3f4e60;
      border-radius: 6px;
      background: #0f1620;
      color: #e8edf3;
      padding: 8px;
      outline: none;
      font-size: 12px;
      line-height: 1.45;
      resize: vertical;
      box-sizing: border-box;
    }
    .modelTestOutput {
      min-height: 180px;
      font-family: Consolas, 'Cascadia Mono', monospace;
      white-space: pre;
    }
    .modelTestStatus {
      min-height: 16px;
      color: #89b6ff;
      font-size: 11px;
    }
    .settingsActions {
      display: flex;
      justify-content: flex-end;
      align-items: center;
      gap: 8px;
    }
    .copyToast {
      position: fixed;
      right: 16px;
      bottom: 16px;
      padding: 7px 10px;
      border-radius: 8px;
      background: rgba(14,18,24,0.96);
      border: 1px solid rgba(255,255,255,0.12);
      color: #e8edf3;
      font-size: 12px;
      opacity: 0;
      transform: translateY(8px);
      pointer-events: none;
      transition: opacity 140ms ease, transform 140ms ease;
    }
    .copyToast.visible {
      opacity: 1;
      transform: translateY(0);
    }

    /* Light glass theme override. Keep the existing DOM and state classes intact. */
    html, body {
      background: var(--page-bg);
      color: var(--text);
    }
    body {
      font-family: var(--ui);
      background:
        radial-gradient(circle at 12% -8%, rgba(59, 130, 246, 0.18), transparent 34%),
        radial-gradient(circle at 96% 6%, rgba(20, 184, 166, 0.14), transparent 30%),
        linear-gradient(180deg, var(--page-bg-top) 0%, var(--page-bg) 42%, #eef5fb 100%);
      color: var(--text);
    }
    body::before {
      content: '';
      position: fixed;
      inset: 0;
      pointer-events: none;
      background:
        linear-gradient(90deg, rgba(30, 64, 175, 0.035) 1px, transparent 1px) 0 0 / 28px 28px,
        linear-gradient(180deg, rgba(30, 64, 175, 0.026) 1px, transparent 1px) 0 0 / 28px 28px;
      mask-image: linear-gradient(180deg, rgba(0,0,0,0.72), transparent 72%);
    }
    .shell {
      gap: 10px;
      padding: clamp(8px, 2vw, 14px);
      position: relative;
      z-index: 1;
    }
    .workspace {
      grid-template-rows: minmax(180px, 58%) 8px minmax(120px, 42%);
    }
    textarea,
    input,
    select {
      border: 1px solid var(--border);
      background: var(--field);
      color: var(--text);
      -webkit-text-fill-color: var(--text);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.82);
    }
    textarea {
      font-family: var(--mono);
      line-height: 1.5;
    }
    textarea::placeholder,
    input::placeholder {
      color: rgba(100, 116, 139, 0.72);
      -webkit-text-fill-color: rgba(100, 116, 139, 0.72);
    }
    input[type='checkbox'] {
      border: 0;
      background: transparent;
      box-shadow: none;
      -webkit-text-fill-color: currentColor;
    }
    select {
      min-width: min(220px, 100%);
      border-radius: 8px;
      background-color: var(--field-strong);
      background-image:
        linear-gradient(180deg, rgba(255,255,255,0.96), rgba(239,246,255,0.86)),
        linear-gradient(45deg, transparent 50%, var(--muted-strong) 50%),
        linear-gradient(135deg, var(--muted-strong) 50%, transparent 50%);
      background-position:
        center center,
        calc(100% - 15px) 12px,
        calc(100% - 10px) 12px;
      background-size:
        auto,
        5px 5px,
        5px 5px;
      box-shadow: var(--shadow-soft);
    }
    select option,
    select optgroup {
      background: #ffffff;
      color: var(--text);
    }
    select:disabled,
    textarea:disabled,
    input:disabled {
      color: #94a3b8;
      -webkit-text-fill-color: #94a3b8;
      border-color: rgba(148, 163, 184, 0.28);
      background: rgba(241, 245, 249, 0.76);
      box-shadow: none;
    }
    button {
      border-color: var(--border);
      border-radius: 8px;
      background: linear-gradient(180deg, rgba(255,255,255,0.96), rgba(241,246,252,0.86));
      color: var(--muted-strong);
      box-shadow: 0 1px 0 rgba(255,255,255,0.8), var(--shadow-soft);
    }
    button:hover:enabled {
      background: linear-gradient(180deg, #ffffff, #eef6ff);
      border-color: var(--accent-border);
      color: var(--accent-hover);
      transform: translateY(-1px);
    }
    button:disabled {
      color: #94a3b8;
      background: rgba(241, 245, 249, 0.78);
      border-color: rgba(148, 163, 184, 0.26);
      box-shadow: none;
    }
    button:focus-visible,
    select:focus-visible,
    textarea:focus-visible,
    input:focus-visible,
    .logSection summary:focus-visible {
      outline: none;
      border-color: var(--accent);
      box-shadow: var(--focus), 0 1px 0 rgba(255,255,255,0.82);
    }
    button.iconPrimary {
      background: linear-gradient(180deg, #3b82f6 0%, var(--accent) 100%);
      border-color: rgba(29, 78, 216, 0.42);
      color: #ffffff;
      box-shadow: 0 9px 18px rgba(37, 99, 235, 0.22);
    }
    button.iconPrimary:hover:enabled {
      background: linear-gradient(180deg, #2f6df6 0%, var(--accent-hover) 100%);
      border-color: rgba(29, 78, 216, 0.58);
      color: #ffffff;
    }
    button.iconGhost,
    #historyToggle {
      background: rgba(255, 255, 255, 0.78);
      border-color: var(--border);
      color: var(--muted-strong);
    }
    button.iconGhost:hover:enabled,
    #historyToggle:hover:enabled {
      background: #ffffff;
      border-color: var(--accent-border);
      color: var(--accent-hover);
    }
    button.tiny,
    .mini {
      color: var(--muted-strong);
      border-color: rgba(119, 142, 166, 0.30);
      background: rgba(255, 255, 255, 0.86);
      box-shadow: 0 8px 18px rgba(28, 46, 72, 0.10);
    }
    button.tiny:hover:enabled,
    .mini:hover:enabled {
      background: #ffffff;
      border-color: var(--accent-border);
      color: var(--accent-hover);
    }
    .sourceWrap,
    .logs,
    .promptSection {
      border: 1px solid var(--border);
      border-radius: 8px;
      background: var(--glass);
      box-shadow: var(--shadow);
      backdrop-filter: blur(16px);
      -webkit-backdrop-filter: blur(16px);
    }
    .sourceWrap,
    .logs {
      overflow: hidden;
    }
    .promptSection {
      gap: 8px;
      padding: 10px;
    }
    .workspace.logsOnly .logs {
      min-height: 0;
      height: 100%;
    }
    #source,
    .logList {
      border: 0;
      border-radius: 8px;
      background: var(--code-bg);
      color: var(--code-text);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.78);
    }
    .logList {
      --log-min-width: 260px;
      padding: 10px 10px 36px;
    }
    .logItem {
      padding: 8px 68px 8px 8px;
      border-bottom-color: rgba(119, 142, 166, 0.18);
      color: var(--text);
    }
    .logHead {
      color: var(--muted-strong);
    }
    .time {
      color: var(--muted);
    }
    .level {
      font-weight: 650;
    }
    .level.info { color: #2563eb; }
    .level.success { color: var(--success); }
    .level.warning { color: var(--warning); }
    .level.error { color: var(--danger); }
    .detail,
    .detailIntro {
      color: #475569;
      font-family: var(--mono);
    }
    .logSection {
      border-color: rgba(119, 142, 166, 0.24);
      background: rgba(248, 250, 252, 0.82);
    }
    .logSection[open] {
      border-color: var(--accent-border);
      background: rgba(255, 255, 255, 0.92);
    }
    .logSection summary {
      color: var(--muted-strong);
      font-family: var(--ui);
      background: rgba(255, 255, 255, 0.52);
    }
    .logSection summary::before {
      color: var(--accent);
    }
    .logSectionSize {
      color: var(--muted);
    }
    .logSectionContent {
      border-top-color: rgba(119, 142, 166, 0.20);
      background: #ffffff;
      color: #334155;
      font-family: var(--mono);
    }
    .sourceStatusDot {
      background: rgba(148, 163, 184, 0.72);
      border-color: rgba(100, 116, 139, 0.34);
      box-shadow: 0 0 0 2px rgba(255,255,255,0.86);
    }
    .sourceStatusDot.active {
      background: #22c55e;
      border-color: rgba(21, 128, 61, 0.38);
      box-shadow: 0 0 0 2px rgba(255,255,255,0.9), 0 0 14px rgba(34, 197, 94, 0.34);
    }
    .hoverTools,
    .logHoverActions {
      gap: 4px;
    }
    .splitter {
      background: rgba(255,255,255,0.64);
      border: 1px solid rgba(119, 142, 166, 0.20);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.72);
    }
    .splitter::before {
      background: rgba(37, 99, 235, 0.38);
    }
    .splitter:hover {
      background: rgba(219, 234, 254, 0.84);
    }
    .status {
      color: var(--muted);
    }
    .speechStatus,
    .modelTestStatus {
      color: var(--accent);
    }
    .botStage {
      height: 136px;
      border-color: rgba(119, 142, 166, 0.28);
      background:
        radial-gradient(120% 90% at 50% 8%, rgba(59, 130, 246, 0.15), transparent 52%),
        linear-gradient(180deg, rgba(255,255,255,0.86), rgba(241,247,253,0.82));
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.86);
    }
    .botStage::before {
      background:
        linear-gradient(90deg, rgba(37, 99, 235, 0.035) 1px, transparent 1px) 0 0 / 14px 14px,
        linear-gradient(180deg, rgba(37, 99, 235, 0.026) 1px, transparent 1px) 0 0 / 14px 14px;
      opacity: 1;
    }
    .botStage::after {
      background: linear-gradient(180deg, transparent, rgba(226, 239, 253, 0.72));
    }
    .workBot {
      opacity: 0.86;
    }
    .workBot.busy {
      filter: drop-shadow(0 0 16px rgba(37, 99, 235, 0.22));
    }
    .workBot .desk {
      background: linear-gradient(90deg, rgba(100, 116, 139, 0.12), rgba(71, 85, 105, 0.44), rgba(100, 116, 139, 0.12));
    }
    .workBot .monitor {
      border-color: rgba(71, 85, 105, 0.46);
      background: #ffffff;
      box-shadow: inset 0 0 0 1px rgba(255,255,255,0.76), 0 8px 18px rgba(28,46,72,0.16);
    }
    .workBot .monitor::before {
      background: rgba(100, 116, 139, 0.18);
    }
    .workBot .monitorStand,
    .workBot .monitorStand::after {
      background: linear-gradient(180deg, #94a3b8, #64748b);
    }
    .workBot .screen {
      background: linear-gradient(180deg, rgba(59, 130, 246, 0.24), rgba(14, 165, 233, 0.18));
      box-shadow: inset 0 0 10px rgba(59, 130, 246, 0.18);
    }
    .workBot .scan {
      background: rgba(37, 99, 235, 0.54);
    }
    .workBot .keyboard {
      border-color: rgba(100, 116, 139, 0.42);
      background: linear-gradient(180deg, #ffffff, #dbe7f3);
    }
    .workBot .key {
      background: rgba(51, 65, 85, 0.58);
    }
    .workBot .keyboard::after {
      background: rgba(100, 116, 139, 0.28);
    }
    .workBot .hintBubble {
      border-color: var(--border);
      background: rgba(255, 255, 255, 0.92);
      color: var(--muted-strong);
      box-shadow: var(--shadow-soft);
    }
    .workBot .sleepZ {
      color: var(--muted);
    }
    .workBot .alertIcon {
      color: var(--danger);
      text-shadow: 0 0 10px rgba(220, 38, 38, 0.24);
    }
    .workBot .successBadge {
      color: var(--success);
      text-shadow: 0 0 10px rgba(22, 163, 74, 0.24);
    }
    .workBot .dizzyStars {
      color: var(--warning);
      text-shadow: 0 0 10px rgba(217, 119, 6, 0.22);
    }
    .workBot.state-timeout .monitor {
      border-color: rgba(185, 28, 28, 0.42);
      box-shadow: inset 0 0 0 1px rgba(248,113,113,0.18), 0 8px 18px rgba(28,46,72,0.16);
    }
    .workBot.state-timeout .screen {
      background: linear-gradient(180deg, rgba(248, 113, 113, 0.30), rgba(254, 226, 226, 0.46));
    }
    .workBot.state-timeout .runLight {
      background: #ef4444;
      box-shadow: 0 0 10px rgba(239, 68, 68, 0.56);
    }
    .workBot.state-fainting .screen {
      background: linear-gradient(180deg, rgba(148, 163, 184, 0.30), rgba(226, 232, 240, 0.36));
    }
    #prompt {
      border-radius: 8px;
      font-family: var(--ui);
      background: rgba(255, 255, 255, 0.90);
      min-height: 56px;
      height: 68px;
      max-height: min(240px, 42vh);
      resize: none;
      overflow: auto;
    }
    .promptResizeHandle {
      margin: -3px 2px -3px;
      background: transparent;
    }
    .promptResizeHandle::before {
      background: rgba(100, 116, 139, 0.38);
      box-shadow: 0 1px 0 rgba(255,255,255,0.86);
    }
    .promptResizeHandle:hover::before,
    body.promptResizing .promptResizeHandle::before {
      height: 3px;
      background: rgba(37, 99, 235, 0.62);
    }
    .promptActionsRow {
      align-items: flex-start;
      flex-wrap: wrap;
    }
    .leftActions {
      min-width: min(260px, 100%);
    }
    .rightActions {
      flex: 0 0 auto;
      flex-wrap: wrap;
    }
    .autoRunToggle {
      color: var(--muted-strong);
    }
    .autoRunToggle input[type='checkbox'] {
      accent-color: var(--accent);
    }
    #speechHoldButton {
      background: linear-gradient(160deg, #ffffff 0%, #eaf3ff 100%);
      border-color: var(--accent-border);
      color: var(--accent-hover);
      box-shadow: var(--shadow-soft);
    }
    #speechHoldButton:hover:not(:disabled) {
      border-color: rgba(37, 99, 235, 0.48);
      box-shadow: var(--focus), var(--shadow-soft);
    }
    #speechHoldButton.holding,
    #speechHoldButton:active {
      box-shadow: 0 0 0 2px rgba(37, 99, 235, 0.12), 0 5px 12px rgba(28, 46, 72, 0.12);
    }
    #speechHoldButton.recording {
      background: linear-gradient(160deg, #ef4444 0%, var(--danger) 100%);
      border-color: rgba(185, 28, 28, 0.58);
      color: #ffffff;
      box-shadow: 0 0 0 3px rgba(220, 38, 38, 0.16), 0 0 18px rgba(220, 38, 38, 0.24);
    }
    .historyPanel {
      border-color: var(--border);
      border-radius: 8px;
      background: var(--glass-strong);
      box-shadow: var(--shadow-soft);
      backdrop-filter: blur(14px);
      -webkit-backdrop-filter: blur(14px);
    }
    .historyHead,
    .historyActions {
      border-color: rgba(119, 142, 166, 0.20);
      background: rgba(248, 250, 252, 0.58);
    }
    .historySearch {
      border-color: var(--border);
      border-radius: 7px;
      background: #ffffff;
      color: var(--text);
    }
    .historyItem {
      border-radius: 7px;
      color: var(--text);
    }
    .historyItem:hover:enabled,
    .historyItem.selected {
      border-color: var(--accent-border);
      background: var(--accent-soft);
      color: var(--text);
    }
    .historyTime,
    .historyEmpty {
      color: var(--muted);
    }
    .historyPrompt {
      color: var(--text);
    }
    .settingsModalOverlay {
      background: rgba(15, 23, 42, 0.24);
      backdrop-filter: blur(10px);
      -webkit-backdrop-filter: blur(10px);
    }
    .settingsModal {
      border-color: rgba(119, 142, 166, 0.36);
      background: rgba(255, 255, 255, 0.88);
      box-shadow: 0 24px 70px rgba(15, 23, 42, 0.24);
      backdrop-filter: blur(18px);
      -webkit-backdrop-filter: blur(18px);
    }
    .settingsTitle {
      color: var(--text);
      font-size: 13px;
      font-weight: 650;
    }
    .settingsFieldLabel {
      color: var(--muted-strong);
    }
    .settingsHint {
      color: var(--muted);
    }
    #runTimeoutSeconds,
    #aiApiTimeoutSeconds,
    #temperature,
    #modelTestSelect,
    .modelTestTextArea {
      border-color: var(--border);
      border-radius: 7px;
      background: rgba(255, 255, 255, 0.92);
      color: var(--text);
      -webkit-text-fill-color: var(--text);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.82);
    }
    #runTimeoutSeconds:focus,
    #aiApiTimeoutSeconds:focus,
    #temperature:focus,
    #modelTestSelect:focus,
    .modelTestTextArea:focus {
      border-color: var(--accent);
      box-shadow: var(--focus), inset 0 1px 0 rgba(255,255,255,0.82);
    }
    .modelTestBody {
      scrollbar-gutter: stable;
    }
    .modelTestOutput {
      background: #ffffff;
      color: #334155;
    }
    .settingsActions {
      flex-wrap: wrap;
    }
    .copyToast {
      background: rgba(255, 255, 255, 0.92);
      border-color: var(--border);
      color: var(--text);
      box-shadow: var(--shadow);
      backdrop-filter: blur(12px);
      -webkit-backdrop-filter: blur(12px);
    }
    *::-webkit-scrollbar {
      width: 10px;
      height: 10px;
    }
    *::-webkit-scrollbar-track {
      background: rgba(226, 232, 240, 0.48);
      border-radius: 999px;
    }
    *::-webkit-scrollbar-thumb {
      background: rgba(100, 116, 139, 0.42);
      border: 2px solid rgba(255,255,255,0.72);
      border-radius: 999px;
    }
    *::-webkit-scrollbar-thumb:hover {
      background: rgba(37, 99, 235, 0.52);
    }
    @media (max-width: 480px) {
      .shell {
        gap: 8px;
        padding: 8px;
      }
      .promptSection {
        padding: 8px;
      }
      .botStage {
        height: 112px;
      }
      .workBot {
        transform: translateX(-50%) scale(0.88);
      }
      .workBot.busy {
        transform: translateX(-50%) translateY(-1px) scale(0.88);
      }
      .leftActions,
      .rightActions {
        width: 100%;
      }
      .modelStrategyRow {
        width: 100%;
      }
      #modelSelect {
        flex: 1 1 150px;
        width: auto;
        min-width: 0;
        max-width: none;
      }
      .thinkingModeControl {
        flex: 0 1 148px;
        min-width: 128px;
        max-width: 100%;
      }
      .thinkingModeControl #thinkingMode {
        width: 128px;
        min-width: 128px;
      }
      .rightActions {
        justify-content: flex-end;
      }
      .settingsModalOverlay {
        padding: 8px;
      }
      .settingsModal {
        max-height: calc(100vh - 16px);
      }
      .settingsField {
        align-items: stretch;
        flex-direction: column;
        gap: 5px;
      }
      .settingsFieldLabel {
        white-space: normal;
      }
      #runTimeoutSeconds,
      #aiApiTimeoutSeconds,
      #temperature {
        width: 100%;
      }
      .historyActions,
      .settingsActions {
        justify-content: flex-end;
        flex-wrap: wrap;
      }
    }
    @media (prefers-reduced-motion: reduce) {
      *,
      *::before,
      *::after {
        animation-duration: 1ms !important;
        animation-iteration-count: 1 !important;
        scroll-behavior: auto !important;
        transition-duration: 1ms !important;
      }
    }
  </style>
</head>
<body>
  <div class='shell'>
      <div id='workspace' class='workspace logsOnly'>
      <div class='sourceWrap'>
        <div class='hoverTools sourceTools'>
          <button id='sourceCopyMini' class='mini' type='button' title='复制'>⎘</button>
          <button id='sourceResetMini' class='mini' type='button' title='重置模板'>↺</button>
          <button id='sourceCheckMini' class='mini' type='button' title='检查代码'>✓</button>
          <button id='sourceRunMini' class='mini' type='button' title='编译执行'>▶</button>
          <button id='sourceInsertMini' class='mini' type='button' title='插入'>↵</button>
        </div>
        <span id='sourceSuccessDot' class='sourceStatusDot' title='最近一次提交已生成并通过编译'></span>
        <textarea id='source' spellcheck='false'></textarea>
      </div>
      <div id='splitter' class='splitter' title='拖动调整代码区和日志区高度'></div>
      <div class='logs'>
        <div class='hoverTools logsTools'>
          <button id='logsAuditMini' class='mini' type='button' title='打开审计 HTML'>审</button>
          <button id='logsRepairMini' class='mini' type='button' title='修正生成'>修</button>
          <button id='logsClearMini' class='mini' type='button' title='清除日志'>✕</button>
          <button id='logsCopyMini' class='mini' type='button' title='复制'>⎘</button>
          <button id='logsInsertMini' class='mini' type='button' title='插入到提示词'>↵</button>
        </div>
        <div id='logs' class='logList'></div>
      </div>
    </div>

    <div class='promptSection'>
      <div class='botStage'>
        <div id='workBot' class='workBot state-idle' title='正在工作' aria-hidden='true'>
          <span class='desk'></span>
          <span class='monitor'>
            <span class='screen'></span>
            <span class='scan'></span>
          </span>
          <span class='monitorStand'></span>
          <span class='runLight'></span>
          <span class='robotHead'></span>
          <span class='robotEar left'></span>
          <span class='robotEar right'></span>
          <span class='robotBody'></span>
          <span class='robotArm left'></span>
          <span class='robotArm right'></span>
          <span class='keyboard'>
            <span class='key left'></span>
            <span class='key right'></span>
          </span>
          <span class='hintBubble'>...</span>
          <span class='sleepZ'>Zz</span>
          <span class='alertIcon'>⏱</span>
          <span class='successBadge'>✓</span>
          <span class='dizzyStars'>✦✦</span>
        </div>
      </div>
      <div class='statusRow'>
        <div id='status' class='status'>等待输入。</div>
      </div>
      <div id='speechStatus' class='speechStatus'></div>
      <div id='historyPanel' class='historyPanel'>
        <div class='historyHead'>
          <input id='historySearch' class='historySearch' type='text' placeholder='搜索历史提示词...' />
          <button id='historyClose' class='tiny' type='button' title='收起历史'>收起</button>
        </div>
        <div id='historyList' class='historyList'></div>
        <div class='historyActions'>
          <button id='historyUse' class='tiny' type='button' title='将选中历史追加到输入框'>填入</button>
        </div>
      </div>
      <div id='promptResizeHandle' class='promptResizeHandle' title='拖动调整输入框高度' aria-hidden='true'></div>
      <textarea id='prompt' rows='3' placeholder='例如：把当前活动单元格填入 OK，并把字体设为加粗。'></textarea>
      <div class='promptActionsRow'>
        <div class='leftActions'>
          <div class='modelStrategyRow'>
            <select id='modelSelect' title='模型选择'></select>
            <div class='thinkingModeControl'>
              <select id='thinkingMode' title='AI响应速度快，普通问题可使用此项'>
                <option value='speed' title='AI 响应速度快，普通问题可使用此项'>速度模式</option>
                <option value='reasoning' title='开启推理思考，整体运行速度会慢，较为复杂的问题使用此项'>推理模式</option>
                <option value='hybrid' title='解决问题时先使用速度模式，如果遇到问题会自动切换到推理模式'>综合模式</option>
              </select>
            </div>
          </div>
          <label id='autoRunToggleWrap' class='autoRunToggle' title='提交后自动生成、编译并执行'>
            <input id='autoRunToggle' type='checkbox' />
            <span>生成后立即执行</span>
          </label>
        </div>
        <div class='rightActions'>
          <button id='speechHoldButton' type='button' title='按住说话（按下开始，松开结束，Esc 取消）' aria-label='按住说话（手动提交）' aria-pressed='false'>
            <span class='micIcon' aria-hidden='true'>
              <svg viewBox='0 0 24 24' focusable='false' aria-hidden='true'>
                <rect x='9' y='3' width='6' height='11' rx='3'></rect>
                <path d='M6 11a6 6 0 0 0 12 0'></path>
                <path d='M12 17v4'></path>
                <path d='M8.5 21h7'></path>
              </svg>
            </span>
          </button>
          <button id='historyToggle' type='button' title='历史提示词' aria-label='历史提示词' aria-expanded='false'><span class='historyClock' aria-hidden='true'></span></button>
          <button id='modelTestToggle' class='iconGhost modelTestEntry' type='button' title='模型测试' aria-label='模型测试' aria-expanded='false'>模型测试</button>
          <button id='settingsToggle' class='iconGhost' type='button' title='设置' aria-label='设置' aria-expanded='false'>⚙</button>
          <button id='generate' class='iconPrimary' title='提交' aria-label='提交'>
            <svg viewBox='0 0 24 24' aria-hidden='true'><path d='M22 2 11 13'></path><path d='M22 2 15 22 11 13 2 9 22 2z'></path></svg>
          </button>
        </div>
      </div>
    </div>
  </div>
  <div id='settingsDialog' class='settingsModalOverlay' role='dialog' aria-modal='true' aria-hidden='true' aria-labelledby='settingsTitle'>
    <div class='settingsModal'>
      <div class='settingsModalHead'>
        <div id='settingsTitle'>设置</div>
        <button id='settingsCloseTop' class='mini' type='button' title='关闭' aria-label='关闭'>✕</button>
      </div>
      <div class='settingsField'>
        <span class='settingsFieldLabel'>运行超时（秒，默认 600）</span>
        <input id='runTimeoutSeconds' type='number' min='5' max='3600' step='1' value='600' />
      </div>
      <div class='settingsField'>
        <span class='settingsFieldLabel'>AI API 超时（秒，默认 600）</span>
        <input id='aiApiTimeoutSeconds' type='number' min='30' max='3600' step='1' value='600' />
      </div>
      <div class='settingsField'>
        <span class='settingsFieldLabel'>温度（0.00-1.00）</span>
        <input id='temperature' type='number' min='0' max='1' step='0.01' value='0.10' />
      </div>
      <div class='settingsField'>
        <label class='autoRunToggle' title='启用语音输入'>
          <input id='speechEnabled' type='checkbox' />
          <span>启用语音</span>
        </label>
      </div>
      <div class='settingsActions'>
        <button id='settingsClose' class='tiny' type='button'>关闭</button>
        <button id='saveSettings' class='tiny' type='button'>保存设置</button>
      </div>
    </div>
  </div>
  <div id='modelTestDialog' class='settingsModalOverlay' role='dialog' aria-modal='true' aria-hidden='true' aria-labelledby='modelTestTitle'>
    <div class='settingsModal modelTestModal'>
      <div class='settingsModalHead'>
        <div id='modelTestTitle' class='settingsTitle'>模型测试</div>
        <button id='modelTestCloseTop' class='mini' type='button' title='关闭' aria-label='关闭'>×</button>
      </div>
      <div class='modelTestBody'>
        <div class='settingsField'>
          <span class='settingsFieldLabel'>模型</span>
          <select id='modelTestSelect' title='测试模型'></select>
        </div>
        <div class='settingsField settingsFieldWide'>
          <span class='settingsFieldLabel'>输入</span>
          <textarea id='modelTestPrompt' class='modelTestTextArea' rows='4' spellcheck='false'>Reply with OK only.</textarea>
        </div>
        <div id='modelTestStatus' class='modelTestStatus'></div>
        <div class='settingsField settingsFieldWide'>
          <span class='settingsFieldLabel'>返回内容</span>
          <textarea id='modelTestOutput' class='modelTestTextArea modelTestOutput' rows='10' readonly spellcheck='false'></textarea>
        </div>
      </div>
      <div class='settingsActions'>
        <button id='modelTestClose' class='tiny' type='button'>关闭</button>
        <button id='modelTestSubmit' class='tiny' type='button'>提交测试</button>
      </div>
    </div>
  </div>
  <div id='copyToast' class='copyToast'>已复制</div>

  <script>
    const promptBox = document.getElementById('prompt');
    const promptResizeHandle = document.getElementById('promptResizeHandle');
    const sourceBox = document.getElementById('source');
    const sourceSuccessDot = document.getElementById('sourceSuccessDot');
    const generateButton = document.getElementById('generate');
    const historyToggleButton = document.getElementById('historyToggle');
    const historyPanel = document.getElementById('historyPanel');
    const historySearch = document.getElementById('historySearch');
    const historyList = document.getElementById('historyList');
    const historyCloseButton = document.getElementById('historyClose');
    const historyUseButton = document.getElementById('historyUse');
    const modelTestToggleButton = document.getElementById('modelTestToggle');
    const modelTestDialog = document.getElementById('modelTestDialog');
    const modelTestCloseButton = document.getElementById('modelTestClose');
    const modelTestCloseTopButton = document.getElementById('modelTestCloseTop');
    const modelTestSelect = document.getElementById('modelTestSelect');
    const modelTestPromptBox = document.getElementById('modelTestPrompt');
    const modelTestOutputBox = document.getElementById('modelTestOutput');
    const modelTestStatusBox = document.getElementById('modelTestStatus');
    const modelTestSubmitButton = document.getElementById('modelTestSubmit');
    const settingsToggleButton = document.getElementById('settingsToggle');
    const settingsDialog = document.getElementById('settingsDialog');
    const settingsCloseButton = document.getElementById('settingsClose');
    const settingsCloseTopButton = document.getElementById('settingsCloseTop');
    const runTimeoutSecondsBox = document.getElementById('runTimeoutSeconds');
    const aiApiTimeoutSecondsBox = document.getElementById('aiApiTimeoutSeconds');
    const temperatureBox = document.getElementById('temperature');
    const thinkingModeSelect = document.getElementById('thinkingMode');
    const saveSettingsButton = document.getElementById('saveSettings');
    const modelSelect = document.getElementById('modelSelect');
    const autoRunToggle = document.getElementById('autoRunToggle');
    const sourceCopyMiniButton = document.getElementById('sourceCopyMini');
    const sourceResetMiniButton = document.getElementById('sourceResetMini');
    const sourceCheckMiniButton = document.getElementById('sourceCheckMini');
    const sourceRunMiniButton = document.getElementById('sourceRunMini');
    const sourceInsertMiniButton = document.getElementById('sourceInsertMini');
    const logsAuditMiniButton = document.getElementById('logsAuditMini');
    const logsRepairMiniButton = document.getElementById('logsRepairMini');
    const logsClearMiniButton = document.getElementById('logsClearMini');
    const logsCopyMiniButton = document.getElementById('logsCopyMini');
    const logsInsertMiniButton = document.getElementById('logsInsertMini');
    const copyToast = document.getElementById('copyToast');
    const statusBox = document.getElementById('status');
    const speechStatusBox = document.getElementById('speechStatus');
    const speechHoldButton = document.getElementById('speechHoldButton');
    const workBot = document.getElementById('workBot');
    const logsBox = document.getElementById('logs');
    const workspace = document.getElementById('workspace');
    const splitter = document.getElementById('splitter');
    const speechEnabledToggle = document.getElementById('speechEnabled');
    const splitterSize = 8;
    let sourceAreaRatio = 0.58;
    let dragging = false;
    let dragStartY = 0;
    let dragStartTop = 0;
    let dragStartBottom = 0;
    let promptResizing = false;
    let promptResizeStartY = 0;
    let promptResizeStartHeight = 68;
    let promptHeight = 68;
    let busy = false;
    let hasLogs = false;
    let currentLogs = [];
    let streamAutoScrollSuspended = false;
    let streamPointerX = -1;
    let streamPointerY = -1;
    let latestPiaAuditHtmlPath = '';
    let promptHistory = [];
    let historyOpen = false;
    let historyFilter = '';
    let selectedHistoryIndex = -1;
    let modelTestDialogOpen = false;
    let modelTestBusy = false;
    let settingsDialogOpen = false;
    let runTimeoutDirty = false;
    let aiApiTimeoutDirty = false;
    let temperatureDirty = false;
    let thinkingModeDirty = false;
    let speechSettingsDirty = false;
    let workState = 'idle';
    let speechEnabled = true;
    let speechRecordingByHost = false;
    let speechCommitVersion = 0;
    let speechSessionActive = false;
    let speechPromptPrefix = '';
    let speechLiveTextApplied = '';
    let speechCaptureActive = false;
    let speechPointerActive = false;
    let speechPointerId = null;
    let speechCaptureSession = 0;
    let speechAudioContext = null;
    let speechAudioStream = null;
    let speechAudioSource = null;
    let speechAudioProcessor = null;
    let idleSleepEnabled = false;
    let idleSleepTimer = 0;
    let outcomeResetTimer = 0;
    const workStateClasses = [
      'state-idle',
      'state-thinking',
      'state-scratching',
      'state-hairpulling',
      'state-typing',
      'state-running',
      'state-victory',
      'state-timeout',
      'state-fainting',
      'state-sleeping'
    ];
    const generateSubmitIcon = `<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M22 2 11 13'></path><path d='M22 2 15 22 11 13 2 9 22 2z'></path></svg>`;
    const generateCancelIcon = `<svg viewBox='0 0 24 24' aria-hidden='true'><rect x='6' y='6' width='12' height='12' rx='2'></rect></svg>`;

    function clamp(value, min, max) {
      return Math.max(min, Math.min(max, value));
    }

    function applyWorkspaceRatio() {
      if (!workspace) {
        return;
      }

      const total = Math.max(0, workspace.clientHeight - splitterSize);
      if (total <= 0) {
        return;
      }

      const minTop = 0;
      const minBottom = Math.min(110, Math.max(72, Math.floor(total * 0.18)));
      const maxTop = Math.max(minTop, total - minBottom);
      const top = clamp(Math.round(total * sourceAreaRatio), minTop, maxTop);
      const bottom = total - top;

      workspace.style.gridTemplateRows = `${top}px ${splitterSize}px ${bottom}px`;
      sourceAreaRatio = total > 0 ? (top / total) : sourceAreaRatio;
    }

    function beginDrag(clientY) {
      if (!workspace) {
        return;
      }

      const rows = window.getComputedStyle(workspace).gridTemplateRows
        .split(' ')
        .map(value => parseFloat(value))
        .filter(value => !Number.isNaN(value));
      if (rows.length < 3) {
        return;
      }

      dragging = true;
      dragStartY = clientY;
      dragStartTop = rows[0];
      dragStartBottom = rows[2];
      document.body.classList.add('dragging');
    }

    function updateDrag(clientY) {
      if (!dragging || !workspace) {
        return;
      }

      const total = Math.max(0, workspace.clientHeight - splitterSize);
      if (total <= 0) {
        return;
      }

      const delta = clientY - dragStartY;
      const minTop = 0;
      const minBottom = Math.min(110, Math.max(72, Math.floor(total * 0.18)));
      const maxTop = Math.max(minTop, total - minBottom);
      const nextTop = clamp(Math.round(dragStartTop + delta), minTop, maxTop);
      const nextBottom = total - nextTop;

      workspace.style.gridTemplateRows = `${nextTop}px ${splitterSize}px ${nextBottom}px`;
      sourceAreaRatio = total > 0 ? (nextTop / total) : sourceAreaRatio;
    }

    function endDrag() {
      if (!dragging) {
        return;
      }

      dragging = false;
      document.body.classList.remove('dragging');
    }

    function getPromptHeightBounds() {
      const viewportHeight = window.innerHeight || document.documentElement.clientHeight || 720;
      return {
        min: 56,
        max: Math.max(96, Math.min(240, Math.floor(viewportHeight * 0.42)))
      };
    }

    function applyPromptHeight(nextHeight) {
      if (!promptBox) {
        return;
      }

      const bounds = getPromptHeightBounds();
      promptHeight = clamp(Math.round(nextHeight || promptHeight), bounds.min, bounds.max);
      promptBox.style.height = `${promptHeight}px`;
    }

    function beginPromptResize(clientY) {
      if (!promptBox) {
        return;
      }

      promptResizing = true;
      promptResizeStartY = clientY;
      promptResizeStartHeight = promptBox.getBoundingClientRect().height || promptHeight;
      document.body.classList.add('promptResizing');
    }

    function updatePromptResize(clientY) {
      if (!promptResizing) {
        return;
      }

      const delta = clientY - promptResizeStartY;
      applyPromptHeight(promptResizeStartHeight - delta);
      applyWorkspaceRatio();
    }

    function endPromptResize() {
      if (!promptResizing) {
        return;
      }

      promptResizing = false;
      document.body.classList.remove('promptResizing');
    }

    function post(message) {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(message);
      }
    }

    function escapeHtml(value) {
      return String(value || '')
        .replace(/&/g, '&amp;')
        .replace(/</g, '&lt;')
        .replace(/>/g, '&gt;')
        .replace(/'/g, '&#39;');
    }

    function setSettingsDialogOpen(nextOpen) {
      settingsDialogOpen = !!nextOpen;
      settingsDialog.classList.toggle('visible', settingsDialogOpen);
      settingsDialog.setAttribute('aria-hidden', settingsDialogOpen ? 'false' : 'true');
      settingsToggleButton.setAttribute('aria-expanded', settingsDialogOpen ? 'true' : 'false');
      settingsToggleButton.title = settingsDialogOpen ? '关闭设置' : '设置';

      if (settingsDialogOpen) {
        window.setTimeout(() => {
          runTimeoutSecondsBox.focus();
          runTimeoutSecondsBox.select();
        }, 0);
      }
    }

    function setModelTestDialogOpen(nextOpen) {
      modelTestDialogOpen = !!nextOpen;
      modelTestDialog.classList.toggle('visible', modelTestDialogOpen);
      modelTestDialog.setAttribute('aria-hidden', modelTestDialogOpen ? 'false' : 'true');
      modelTestToggleButton.setAttribute('aria-expanded', modelTestDialogOpen ? 'true' : 'false');
      modelTestToggleButton.title = modelTestDialogOpen ? '关闭模型测试' : '模型测试';

      if (modelTestDialogOpen) {
        window.setTimeout(() => modelTestPromptBox.focus(), 0);
      }
    }

    function normalizeWorkState(value) {
      const normalized = String(value || '').trim().toLowerCase();
      if (normalized === 'thinking' || normalized === 'scratching' || normalized === 'hairpulling' ||
          normalized === 'typing' || normalized === 'running' || normalized === 'victory' ||
          normalized === 'timeout' || normalized === 'fainting' || normalized === 'sleeping') {
        return normalized;
      }

      return 'idle';
    }

    function refreshWorkBotState() {
      const baseState = normalizeWorkState(workState);
      const visualState = baseState === 'idle'
        ? (idleSleepEnabled ? 'sleeping' : 'idle')
        : baseState;
      workBot.classList.remove(...workStateClasses);
      workBot.classList.add(`state-${visualState}`);
      workBot.classList.toggle('busy', busy);
    }

    function scheduleIdleSleep() {
      if (idleSleepTimer) {
        window.clearTimeout(idleSleepTimer);
        idleSleepTimer = 0;
      }

      if (busy || normalizeWorkState(workState) !== 'idle') {
        idleSleepEnabled = false;
        refreshWorkBotState();
        return;
      }

      idleSleepEnabled = false;
      refreshWorkBotState();
      idleSleepTimer = window.setTimeout(() => {
        if (!busy && normalizeWorkState(workState) === 'idle') {
          idleSleepEnabled = true;
          refreshWorkBotState();
        }
      }, 15000);
    }

    function scheduleOutcomeReset() {
      if (outcomeResetTimer) {
        window.clearTimeout(outcomeResetTimer);
        outcomeResetTimer = 0;
      }

      const normalized = normalizeWorkState(workState);
      if (busy || (normalized !== 'victory' && normalized !== 'timeout' && normalized !== 'fainting')) {
        return;
      }

      outcomeResetTimer = window.setTimeout(() => {
        if (!busy && normalizeWorkState(workState) === normalized) {
          workState = 'idle';
          scheduleIdleSleep();
        }
      }, 4200);
    }

    function parseRunTimeoutSeconds() {
      const parsed = parseInt(runTimeoutSecondsBox.value || '', 10);
      if (Number.isNaN(parsed)) {
        return 600;
      }

      return clamp(parsed, 5, 3600);
    }

    function parseAiApiTimeoutSeconds() {
      const parsed = parseInt(aiApiTimeoutSecondsBox.value || '', 10);
      if (Number.isNaN(parsed)) {
        return 600;
      }

      return clamp(parsed, 30, 3600);
    }

    function parseTemperature() {
      const parsed = parseFloat(temperatureBox.value || '');
      if (Number.isNaN(parsed)) {
        return 0.10;
      }

      const normalized = clamp(parsed, 0, 1);
      return Math.round(normalized * 100) / 100;
    }

    function normalizeThinkingMode(value, fallback) {
      const normalized = String(value || '').trim().toLowerCase();
      if (normalized === 'speed' || normalized === 'reasoning' || normalized === 'hybrid') {
        return normalized;
      }

      return fallback || 'speed';
    }

    const thinkingModeDescriptions = {
      speed: '关闭模型推理模式，AI 响应速度快，普通问题可使用此项',
      reasoning: '开启大模型推理/思考模式，整体运行速度会慢，较为复杂的问题使用此项',
      hybrid: '解决问题时先使用速度模式，如果连续 3 轮修正未解决，自动切换到推理模式'
    };

    function updateThinkingModeTitle(mode) {
      const normalizedMode = normalizeThinkingMode(mode || thinkingModeSelect.value, 'speed');
      const description = thinkingModeDescriptions[normalizedMode] || thinkingModeDescriptions.speed;
      thinkingModeSelect.title = description;
    }

    function setSpeechSettingsDirty(nextDirty) {
      speechSettingsDirty = !!nextDirty;
      updateButtons();
    }

    function setSpeechHoldButtonRecording(recording) {
      const active = !!recording;
      speechHoldButton.classList.toggle('recording', active);
      speechHoldButton.setAttribute('aria-pressed', active ? 'true' : 'false');
    }

    function setSpeechHoldButtonPressed(pressed) {
      speechHoldButton.classList.toggle('holding', !!pressed);
    }

    function appendRecognizedTextToPrompt(value) {
      const text = String(value || '').trim();
      if (!text) {
        return;
      }

      appendToPrompt(text);
    }

    function setPromptFromSpeechLiveText(value) {
      const liveText = String(value || '').trim();
      const prefix = (speechPromptPrefix || '').replace(/\s+$/g, '');
      const nextPrompt = liveText
        ? (prefix ? `${prefix}\n${liveText}` : liveText)
        : prefix;
      if (promptBox.value !== nextPrompt) {
        promptBox.value = nextPrompt;
        promptBox.selectionStart = promptBox.value.length;
        promptBox.selectionEnd = promptBox.value.length;
      }

      updateButtons();
    }

    function downsampleFloat32(input, inputSampleRate, outputSampleRate) {
      if (!(input instanceof Float32Array) || input.length === 0) {
        return new Float32Array(0);
      }

      const inRate = Number(inputSampleRate) || 16000;
      const outRate = Number(outputSampleRate) || 16000;
      if (inRate <= outRate) {
        return input;
      }

      const ratio = inRate / outRate;
      const outputLength = Math.max(1, Math.round(input.length / ratio));
      const output = new Float32Array(outputLength);
      let offsetResult = 0;
      let offsetBuffer = 0;
      while (offsetResult < outputLength) {
        const nextOffsetBuffer = Math.round((offsetResult + 1) * ratio);
        let accum = 0;
        let count = 0;
        for (let i = offsetBuffer; i < nextOffsetBuffer && i < input.length; i += 1) {
          accum += input[i];
          count += 1;
        }
        output[offsetResult] = count > 0 ? (accum / count) : 0;
        offsetResult += 1;
        offsetBuffer = nextOffsetBuffer;
      }

      return output;
    }

    function toInt16PcmBytes(floatData) {
      if (!(floatData instanceof Float32Array) || floatData.length === 0) {
        return new Uint8Array(0);
      }

      const bytes = new Uint8Array(floatData.length * 2);
      const view = new DataView(bytes.buffer);
      for (let i = 0; i < floatData.length; i += 1) {
        const sample = Math.max(-1, Math.min(1, floatData[i]));
        const pcm = sample < 0 ? sample * 0x8000 : sample * 0x7fff;
        view.setInt16(i * 2, pcm, true);
      }

      return bytes;
    }

    function bytesToBase64(bytes) {
      if (!(bytes instanceof Uint8Array) || bytes.length === 0) {
        return '';
      }

      let binary = '';
      const chunkSize = 0x8000;
      for (let i = 0; i < bytes.length; i += chunkSize) {
        const slice = bytes.subarray(i, i + chunkSize);
        binary += String.fromCharCode.apply(null, Array.from(slice));
      }
      return window.btoa(binary);
    }

    function encodeAudioChunkToBase64(inputData, inputSampleRate) {
      const sampled = downsampleFloat32(inputData, inputSampleRate, 16000);
      const pcmBytes = toInt16PcmBytes(sampled);
      return bytesToBase64(pcmBytes);
    }

    async function stopSpeechCaptureAsync(commitResult) {
      const shouldCommit = commitResult !== false;
      speechCaptureActive = false;
      speechPointerActive = false;
      speechPointerId = null;
      setSpeechHoldButtonPressed(false);

      const processor = speechAudioProcessor;
      const source = speechAudioSource;
      const stream = speechAudioStream;
      const audioContext = speechAudioContext;
      speechAudioProcessor = null;
      speechAudioSource = null;
      speechAudioStream = null;
      speechAudioContext = null;

      try {
        if (processor) {
          processor.onaudioprocess = null;
          try {
            processor.disconnect();
          } catch (_) {
          }
        }
      } catch (_) {
      }

      try {
        if (source) {
          source.disconnect();
        }
      } catch (_) {
      }

      try {
        if (stream && stream.getTracks) {
          stream.getTracks().forEach(track => {
            try {
              track.stop();
            } catch (_) {
            }
          });
        }
      } catch (_) {
      }

      if (audioContext && typeof audioContext.close === 'function') {
        try {
          await audioContext.close();
        } catch (_) {
        }
      }

      if (!shouldCommit && speechSessionActive) {
        const restorePrompt = (speechPromptPrefix || '').replace(/\s+$/g, '');
        if (promptBox.value !== restorePrompt) {
          promptBox.value = restorePrompt;
          promptBox.selectionStart = promptBox.value.length;
          promptBox.selectionEnd = promptBox.value.length;
        }

        speechSessionActive = false;
        speechPromptPrefix = restorePrompt;
        speechLiveTextApplied = '';
      }

      setSpeechHoldButtonRecording(speechRecordingByHost);
      updateButtons();
      post({ type: shouldCommit ? 'speechStopHold' : 'speechCancelHold' });
    }

    async function startSpeechCaptureAsync() {
      if (speechCaptureActive || busy || !speechEnabled) {
        return;
      }

      const hasMediaDevices = navigator.mediaDevices && typeof navigator.mediaDevices.getUserMedia === 'function';
      const AudioContextCtor = window.AudioContext || window.webkitAudioContext;
      if (!hasMediaDevices || !AudioContextCtor) {
        speechStatusBox.textContent = '当前环境不支持麦克风采集。';
        return;
      }

      speechCaptureActive = true;
      const captureSession = ++speechCaptureSession;
      speechSessionActive = true;
      speechPromptPrefix = (promptBox.value || '').replace(/\s+$/g, '');
      speechLiveTextApplied = '';
      setSpeechHoldButtonPressed(true);
      setSpeechHoldButtonRecording(true);
      setPromptFromSpeechLiveText('');
      post({ type: 'speechStartHold' });

      try {
        const stream = await navigator.mediaDevices.getUserMedia({
          audio: {
            channelCount: 1,
            echoCancellation: true,
            noiseSuppression: true,
            autoGainControl: true
          }
        });

        if (!speechCaptureActive || captureSession !== speechCaptureSession) {
          if (stream && stream.getTracks) {
            stream.getTracks().forEach(track => {
              try {
                track.stop();
              } catch (_) {
              }
            });
          }
          return;
        }

        const context = new AudioContextCtor();
        const source = context.createMediaStreamSource(stream);
        const processor = context.createScriptProcessor(2048, 1, 1);

        processor.onaudioprocess = event => {
          if (!speechCaptureActive) {
            return;
          }

          const channelData = event.inputBuffer.getChannelData(0);
          if (!channelData || channelData.length === 0) {
            return;
          }

          const audioBase64 = encodeAudioChunkToBase64(channelData, context.sampleRate || 16000);
          if (audioBase64) {
            post({ type: 'speechAudioChunk', audioBase64: audioBase64 });
          }
        };

        source.connect(processor);
        processor.connect(context.destination);
        speechAudioContext = context;
        speechAudioStream = stream;
        speechAudioSource = source;
        speechAudioProcessor = processor;
      } catch (error) {
        speechStatusBox.textContent = '麦克风不可用：' + ((error && error.message) ? error.message : '无法开始录音');
        await stopSpeechCaptureAsync(false);
      }
    }

    function updateGenerateButtonVisual() {
      generateButton.innerHTML = busy ? generateCancelIcon : generateSubmitIcon;
      generateButton.title = busy ? '中断当前提交' : '提交';
      generateButton.setAttribute('aria-label', busy ? '中断当前提交' : '提交');
    }

    function updateButtons() {
      const hasSelectableModel = Array.from(modelSelect.options || []).some(option => !option.disabled);
      const hasSelectableTestModel = Array.from(modelTestSelect.options || []).some(option => !option.disabled);
      updateGenerateButtonVisual();
      generateButton.disabled = busy ? false : (!promptBox.value.trim() || !hasSelectableModel);
      modelSelect.disabled = busy || modelSelect.options.length === 0 || !hasSelectableModel;
      autoRunToggle.disabled = busy;
      historyToggleButton.disabled = busy;
      modelTestToggleButton.disabled = false;
      modelTestSelect.disabled = modelTestBusy || busy || modelTestSelect.options.length === 0 || !hasSelectableTestModel;
      modelTestPromptBox.disabled = modelTestBusy || busy;
      modelTestSubmitButton.disabled = modelTestBusy || busy || !modelTestPromptBox.value.trim() || !hasSelectableTestModel;
      settingsToggleButton.disabled = busy;
      saveSettingsButton.disabled = busy || speechRecordingByHost;
      runTimeoutSecondsBox.disabled = busy;
      aiApiTimeoutSecondsBox.disabled = busy;
      temperatureBox.disabled = busy;
      thinkingModeSelect.disabled = busy;
      speechHoldButton.disabled = busy || !speechEnabled;
      speechEnabledToggle.disabled = busy || speechRecordingByHost;
      sourceCopyMiniButton.disabled = busy || !sourceBox.value.trim();
      sourceResetMiniButton.disabled = busy;
      sourceCheckMiniButton.disabled = busy || !sourceBox.value.trim();
      sourceRunMiniButton.disabled = busy || !sourceBox.value.trim();
      sourceInsertMiniButton.disabled = busy || !sourceBox.value.trim();
      logsAuditMiniButton.disabled = busy || !latestPiaAuditHtmlPath;
      logsRepairMiniButton.disabled = busy || !sourceBox.value.trim();
      logsClearMiniButton.disabled = busy || !hasLogs;
      logsCopyMiniButton.disabled = busy || !hasLogs;
      logsInsertMiniButton.disabled = busy || !hasLogs;
      renderHistoryPanel();
    }

    async function copyText(value) {
      const text = String(value || '').trim();
      if (!text) {
        return;
      }

      try {
        if (navigator.clipboard && navigator.clipboard.writeText) {
          await navigator.clipboard.writeText(text);
        } else {
          const input = document.createElement('textarea');
          input.value = text;
          input.setAttribute('readonly', 'readonly');
          input.style.position = 'fixed';
          input.style.opacity = '0';
          document.body.appendChild(input);
          input.select();
          document.execCommand('copy');
          document.body.removeChild(input);
        }
        showCopyToast();
      } catch (_) {
      }
    }

    function showCopyToast() {
      copyToast.classList.add('visible');
      window.clearTimeout(showCopyToast._timer);
      showCopyToast._timer = window.setTimeout(() => copyToast.classList.remove('visible'), 1200);
    }

    function appendToPrompt(value) {
      const text = String(value || '').trim();
      if (!text) {
        return;
      }

      const current = (promptBox.value || '').replace(/\s+$/g, '');
      promptBox.value = current ? `${current}\n${text}` : text;
      promptBox.focus();
      promptBox.selectionStart = promptBox.value.length;
      promptBox.selectionEnd = promptBox.value.length;
      updateButtons();
    }

    function replacePrompt(value) {
      const text = String(value || '').trim();
      if (!text) {
        return;
      }

      promptBox.value = text;
      promptBox.focus();
      promptBox.selectionStart = promptBox.value.length;
      promptBox.selectionEnd = promptBox.value.length;
      updateButtons();
    }

    function getFilteredPromptHistory() {
      const keyword = String(historyFilter || '').trim().toLowerCase();
      const source = Array.isArray(promptHistory) ? promptHistory : [];
      return source
        .map((item, index) => ({ item, index }))
        .filter(entry => {
          if (!keyword) {
            return true;
          }

          const prompt = String(entry.item.prompt || '').toLowerCase();
          const model = String(entry.item.modelDisplayName || '').toLowerCase();
          const time = String(entry.item.timestamp || '').toLowerCase();
          return prompt.indexOf(keyword) >= 0 || model.indexOf(keyword) >= 0 || time.indexOf(keyword) >= 0;
        });
    }

    function renderHistoryPanel() {
      const entries = getFilteredPromptHistory();
      if (entries.length > 0 && !entries.some(entry => entry.index === selectedHistoryIndex)) {
        selectedHistoryIndex = entries[entries.length - 1].index;
      }

      if (entries.length === 0) {
        selectedHistoryIndex = -1;
        historyList.innerHTML = `<div class='historyEmpty'>暂无历史提示词。</div>`;
      } else {
        historyList.innerHTML = entries.slice().reverse().map(entry => {
          const item = entry.item || {};
          const prompt = String(item.prompt || '').trim();
          const model = String(item.modelDisplayName || '').trim();
          const time = String(item.timestamp || '').trim();
          const sub = [time, model].filter(Boolean).join(' · ');
          const selected = entry.index === selectedHistoryIndex ? ' selected' : '';
          return `<button class='historyItem${selected}' type='button' data-history-index='${entry.index}' title='${escapeHtml(prompt)}'>
            <div class='historyTime'>${escapeHtml(sub || '历史提示词')}</div>
            <div class='historyPrompt'>${escapeHtml(prompt)}</div>
          </button>`;
        }).join('');
      }

      const selectedPrompt = getSelectedHistoryPrompt();
      historyUseButton.disabled = busy || !selectedPrompt;
    }

    function setHistoryOpen(nextOpen) {
      historyOpen = !!nextOpen;
      historyPanel.classList.toggle('visible', historyOpen);
      historyToggleButton.setAttribute('aria-expanded', historyOpen ? 'true' : 'false');
      historyToggleButton.title = historyOpen ? '收起历史提示词' : '历史提示词';
      if (historyOpen) {
        post({ type: 'requestPromptHistory', limit: 300 });
        renderHistoryPanel();
        window.setTimeout(() => historySearch.focus(), 0);
      }
    }

    function getSelectedHistoryPrompt() {
      if (selectedHistoryIndex < 0 || selectedHistoryIndex >= promptHistory.length) {
        return '';
      }

      return String((promptHistory[selectedHistoryIndex] || {}).prompt || '').trim();
    }

    function useSelectedHistory() {
      const selectedPrompt = getSelectedHistoryPrompt();
      if (!selectedPrompt || busy) {
        return;
      }

      appendToPrompt(selectedPrompt);
    }

    function getPreferredSourceText() {
      const start = sourceBox.selectionStart || 0;
      const end = sourceBox.selectionEnd || 0;
      const selected = sourceBox.value.substring(start, end).trim();
      return selected || sourceBox.value.trim();
    }

    function formatLogItem(item) {
      if (!item) {
        return '';
      }

      const timestamp = String(item.timestamp || '').trim();
      const level = String(item.level || 'info').trim();
      const message = String(item.message || '').trim();
      const detail = String(item.detail || '').trim();
      const lines = [];
      if (timestamp) {
        lines.push(`[${timestamp}]`);
      }
      if (level) {
        lines.push(level.toUpperCase());
      }
      if (message) {
        lines.push(message);
      }
      var title = lines.join(' ');
      return detail ? (title + '\n' + detail) : title;
    }

    function formatAllLogs(items) {
      const list = Array.isArray(items) ? items : [];
      return list.map(formatLogItem).filter(Boolean).join('\n\n');
    }

    function getModelOptionKey(option) {
      if (!option) {
        return '';
      }

      const providerName = String(option.providerName || '');
      const modelName = String(option.modelName || '');
      return String(option.modelKey || `${providerName}|${modelName}`);
    }

    function renderModelOptions(state) {
      const options = Array.isArray(state.modelOptions) ? state.modelOptions : [];
      if (options.length === 0) {
        modelSelect.innerHTML = `<option value=''>未配置模型</option>`;
        modelSelect.value = '';
        return;
      }

      const selectableOptions = options.filter(option => option && option.isSelectable !== false);
      const fallbackModelOption = selectableOptions[0] || options[0] || null;
      const selectedModelKey = String(state.selectedModelKey || '').trim();
      const preferredSelectedOption = options.find(option => getModelOptionKey(option) === selectedModelKey);
      const selectedModelOption = (preferredSelectedOption && preferredSelectedOption.isSelectable !== false
        ? preferredSelectedOption
        : null)
        || fallbackModelOption;
      const resolvedSelectedModelKey = selectedModelOption
        ? getModelOptionKey(selectedModelOption)
        : '';

      const groupedModelOptions = new Map();
      options.forEach(option => {
        const providerName = String(option.providerName || '').trim() || '未命名 Provider';
        if (!groupedModelOptions.has(providerName)) {
          groupedModelOptions.set(providerName, []);
        }
        groupedModelOptions.get(providerName).push(option);
      });

      modelSelect.innerHTML = Array.from(groupedModelOptions.entries()).map(entry => {
        const providerName = entry[0];
        const providerOptions = entry[1] || [];
        const optionHtml = providerOptions.map(option => {
          const optionKey = getModelOptionKey(option);
          const isSelectable = option.isSelectable !== false;
          const displayName = String(option.modelName || option.displayName || '').trim() || '未命名模型';
          const unavailableTag = isSelectable ? '' : '（不可用）';
          const label = optionKey === resolvedSelectedModelKey ? `${displayName} ✓${unavailableTag}` : `${displayName}${unavailableTag}`;
          return `<option value='${escapeHtml(optionKey)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(label)}</option>`;
        }).join('');

        return `<optgroup label='${escapeHtml(providerName)}'>${optionHtml}</optgroup>`;
      }).join('');

      modelSelect.value = resolvedSelectedModelKey;
      if ((!modelSelect.value || modelSelect.selectedOptions[0]?.disabled) && modelSelect.options.length > 0) {
        const firstSelectableOption = Array.from(modelSelect.options).find(option => !option.disabled);
        if (firstSelectableOption) {
          modelSelect.value = firstSelectableOption.value;
        }
      }

      const currentModelOption = options.find(option =>
        getModelOptionKey(option) === modelSelect.value &&
        option.isSelectable !== false)
        || selectableOptions[0]
        || null;
      modelSelect.title = currentModelOption
        ? `模型: ${(currentModelOption.providerName || 'Provider')} / ${(currentModelOption.modelName || '')}`
        : '模型选择';
    }

    function renderModelTestOptions(state) {
      const options = Array.isArray(state.modelOptions) ? state.modelOptions : [];
      if (options.length === 0) {
        modelTestSelect.innerHTML = `<option value=''>未配置模型</option>`;
        modelTestSelect.value = '';
        return;
      }

      const selectedModelKey = String(state.modelTestSelectedModelKey || state.selectedModelKey || modelTestSelect.value || '').trim();
      const selectableOptions = options.filter(option => option && option.isSelectable !== false);
      const selectedModelOption = options.find(option =>
        getModelOptionKey(option) === selectedModelKey &&
        option.isSelectable !== false)
        || selectableOptions[0]
        || options[0]
        || null;
      const resolvedSelectedModelKey = selectedModelOption ? getModelOptionKey(selectedModelOption) : '';

      modelTestSelect.innerHTML = options.map(option => {
        const optionKey = getModelOptionKey(option);
        const isSelectable = option.isSelectable !== false;
        const displayName = String(option.displayName || `${option.providerName || 'Provider'} / ${option.modelName || ''}`).trim() || '未命名模型';
        const unavailableTag = isSelectable ? '' : '（不可用）';
        return `<option value='${escapeHtml(optionKey)}' ${isSelectable ? '' : 'disabled'}>${escapeHtml(displayName + unavailableTag)}</option>`;
      }).join('');

      modelTestSelect.value = resolvedSelectedModelKey;
      if ((!modelTestSelect.value || modelTestSelect.selectedOptions[0]?.disabled) && modelTestSelect.options.length > 0) {
        const firstSelectableOption = Array.from(modelTestSelect.options).find(option => !option.disabled);
        if (firstSelectableOption) {
          modelTestSelect.value = firstSelectableOption.value;
        }
      }
    }

    function shouldRenderSegmentedLog(item, detail) {
      const message = String((item && item.message) || '');
      return message.indexOf('AI 提交内容') >= 0
        || message.indexOf('AI 返回内容') >= 0
        || message.indexOf('AI 返回流') >= 0
        || message.indexOf('AI 提交/错误返回内容') >= 0
        || /^\[[^\]\r\n]{1,80}\]\s*$/m.test(String(detail || ''));
    }

    function parseLogDetailSections(detail) {
      const lines = String(detail || '').replace(/\r\n/g, '\n').replace(/\r/g, '\n').split('\n');
      const introLines = [];
      const sections = [];
      let current = null;

      lines.forEach(line => {
        const match = line.match(/^\[([^\]\r\n]{1,80})\]\s*$/);
        if (match) {
          if (current) {
            sections.push(current);
          }

          current = { title: match[1], contentLines: [] };
          return;
        }

        if (current) {
          current.contentLines.push(line);
        } else {
          introLines.push(line);
        }
      });

      if (current) {
        sections.push(current);
      }

      return {
        intro: introLines.join('\n').trim(),
        sections: sections.map(section => ({
          title: section.title,
          content: section.contentLines.join('\n').trim()
        }))
      };
    }

    function formatCharCount(text) {
      const count = String(text || '').length;
      if (count >= 10000) {
        return `${Math.round(count / 1000)}k chars`;
      }

      return `${count} chars`;
    }

    function renderLogDetail(item) {
      const detailText = String((item && item.detail) || '');
      if (!detailText) {
        return '';
      }

      if (!shouldRenderSegmentedLog(item, detailText)) {
        return `<div class='detail'>${escapeHtml(detailText)}</div>`;
      }

      const parsed = parseLogDetailSections(detailText);
      if (!parsed.sections.length) {
        return `<div class='detail'>${escapeHtml(detailText)}</div>`;
      }

      const message = String((item && item.message) || '');
      const isStream = message.indexOf('AI 返回流') >= 0;
      const intro = parsed.intro
        ? `<div class='detailIntro'>${escapeHtml(parsed.intro)}</div>`
        : '';
      const sections = parsed.sections.map((section, sectionIndex) => {
        const content = section.content || '(空)';
        const shouldOpen = isStream && sectionIndex === parsed.sections.length - 1;
        const sectionClass = isStream ? 'logSection stream' : 'logSection';
        return `<details class='${sectionClass}' ${shouldOpen ? 'open' : ''}>
          <summary>
            <span class='logSectionTitle'>${escapeHtml(section.title || 'section')}</span>
            <span class='logSectionSize'>${escapeHtml(formatCharCount(content))}</span>
          </summary>
          <div class='logSectionContent'>${escapeHtml(content)}</div>
        </details>`;
      }).join('');

      return `<div class='detail segmented'>${intro}<div class='logSections'>${sections}</div></div>`;
    }

    function getLatestOpenStreamContent() {
      const streamContents = logsBox.querySelectorAll('.logSection.stream[open] .logSectionContent');
      return streamContents.length > 0 ? streamContents[streamContents.length - 1] : null;
    }

    function getStreamContentAtPointer() {
      if (streamPointerX < 0 || streamPointerY < 0 || !document.elementFromPoint) {
        return null;
      }

      const element = document.elementFromPoint(streamPointerX, streamPointerY);
      return element && element.closest
        ? element.closest('.logSection.stream .logSectionContent')
        : null;
    }

    function isStreamViewerActive() {
      return streamAutoScrollSuspended || !!getStreamContentAtPointer();
    }

    function getStreamContentFromEvent(event) {
      const target = event && event.target;
      return target && target.closest
        ? target.closest('.logSection.stream .logSectionContent')
        : null;
    }

    function updateStreamViewerActivity(event) {
      streamPointerX = event.clientX;
      streamPointerY = event.clientY;
      streamAutoScrollSuspended = !!getStreamContentFromEvent(event);
    }

    function restoreStreamReadPosition(streamScrollTop, logsScrollTop) {
      function restoreNow() {
        const latestStreamContent = getLatestOpenStreamContent();
        if (latestStreamContent && typeof streamScrollTop === 'number') {
          latestStreamContent.scrollTop = Math.max(0, Math.min(streamScrollTop, latestStreamContent.scrollHeight));
        }

        if (typeof logsScrollTop === 'number') {
          logsBox.scrollTop = Math.max(0, Math.min(logsScrollTop, logsBox.scrollHeight));
        }
      }

      restoreNow();
      if (window.requestAnimationFrame) {
        window.requestAnimationFrame(restoreNow);
      } else {
        setTimeout(restoreNow, 0);
      }
    }

    function scrollLogsToLatestStream() {
      function scrollNow() {
        const latestStreamContent = getLatestOpenStreamContent();
        if (latestStreamContent) {
          latestStreamContent.scrollTop = latestStreamContent.scrollHeight;
          const latestLogItem = latestStreamContent.closest('.logItem');
          if (latestLogItem && latestLogItem.scrollIntoView) {
            latestLogItem.scrollIntoView({ block: 'end' });
          }
        }

        logsBox.scrollTop = logsBox.scrollHeight;
      }

      scrollNow();
      if (window.requestAnimationFrame) {
        window.requestAnimationFrame(scrollNow);
      } else {
        setTimeout(scrollNow, 0);
      }
    }

    function renderLogs(logs) {
      const items = Array.isArray(logs) ? logs : [];
      const preserveStreamReadPosition = isStreamViewerActive();
      const currentStreamContent = preserveStreamReadPosition ? getLatestOpenStreamContent() : null;
      const currentStreamScrollTop = currentStreamContent ? currentStreamContent.scrollTop : null;
      const currentLogsScrollTop = preserveStreamReadPosition ? logsBox.scrollTop : null;
      currentLogs = items;
      logsBox.innerHTML = items.map((item, index) => {
        const level = escapeHtml(item.level || 'info');
        const detail = renderLogDetail(item);
        const itemHasContent = !!String(formatLogItem(item) || '').trim();
        const actions = `<div class='logHoverActions'>
          <button class='mini' type='button' title='复制' data-log-action='copy' data-log-index='${index}' ${itemHasContent ? '' : 'disabled'}>⎘</button>
          <button class='mini' type='button' title='插入' data-log-action='insert' data-log-index='${index}' ${itemHasContent ? '' : 'disabled'}>↵</button>
        </div>`;
        return `<div class='logItem'>
          ${actions}
          <div class='logHead'>
            <span class='time'>${escapeHtml(item.timestamp)}</span>
            <span class='level ${level}'>${level}</span>
            <span>${escapeHtml(item.message)}</span>
          </div>
          ${detail}
        </div>`;
      }).join('');
      if (preserveStreamReadPosition) {
        restoreStreamReadPosition(currentStreamScrollTop, currentLogsScrollTop);
      } else {
        scrollLogsToLatestStream();
      }
    }

    window.receivePiaGeneratedClassInMemoryCompileTestState = function(state) {
      busy = !!state.isBusy;
      workState = normalizeWorkState(state.workState);
      statusBox.textContent = state.statusText || '';
      sourceSuccessDot.classList.toggle('active', !!state.generationCompilePassed);
      if (busy || workState !== 'idle') {
        idleSleepEnabled = false;
      }
      scheduleIdleSleep();
      scheduleOutcomeReset();
      const incomingRunTimeoutSeconds = Number(state.piaRunTimeoutSeconds || 600);
      if ((document.activeElement !== runTimeoutSecondsBox || !runTimeoutDirty) &&
          String(incomingRunTimeoutSeconds) !== runTimeoutSecondsBox.value) {
        runTimeoutSecondsBox.value = String(incomingRunTimeoutSeconds);
      }
      if (runTimeoutSecondsBox.value === String(incomingRunTimeoutSeconds)) {
        runTimeoutDirty = false;
      }
      const incomingAiApiTimeoutSeconds = Number(state.piaAiApiTimeoutSeconds || 900);
      if ((document.activeElement !== aiApiTimeoutSecondsBox || !aiApiTimeoutDirty) &&
          String(incomingAiApiTimeoutSeconds) !== aiApiTimeoutSecondsBox.value) {
        aiApiTimeoutSecondsBox.value = String(incomingAiApiTimeoutSeconds);
      }
      if (aiApiTimeoutSecondsBox.value === String(incomingAiApiTimeoutSeconds)) {
        aiApiTimeoutDirty = false;
      }
      const incomingTemperatureRaw = Number(state.piaTemperature ?? 0.10);
      const incomingTemperature = Number.isNaN(incomingTemperatureRaw)
        ? 0.10
        : Math.round(clamp(incomingTemperatureRaw, 0, 1) * 100) / 100;
      const incomingTemperatureText = incomingTemperature.toFixed(2);
      if ((document.activeElement !== temperatureBox || !temperatureDirty) &&
          incomingTemperatureText !== temperatureBox.value) {
        temperatureBox.value = incomingTemperatureText;
      }
      if (temperatureBox.value === incomingTemperatureText) {
        temperatureDirty = false;
      }
      const incomingThinkingMode = normalizeThinkingMode(
        state.piaThinkingMode,
        state.piaThinkingEnabled ? 'reasoning' : 'speed');
      if ((document.activeElement !== thinkingModeSelect || !thinkingModeDirty) &&
          thinkingModeSelect.value !== incomingThinkingMode) {
        thinkingModeSelect.value = incomingThinkingMode;
      }
      if (thinkingModeSelect.value === incomingThinkingMode) {
        thinkingModeDirty = false;
      }
      updateThinkingModeTitle(incomingThinkingMode);
      const incomingSpeechEnabled = !!state.speechEnabled;
      if ((document.activeElement !== speechEnabledToggle || !speechSettingsDirty) &&
          speechEnabledToggle.checked !== incomingSpeechEnabled) {
        speechEnabledToggle.checked = incomingSpeechEnabled;
      }
      speechEnabled = incomingSpeechEnabled;
      speechRecordingByHost = !!state.speechRecording;
      setSpeechHoldButtonRecording(speechCaptureActive || speechRecordingByHost);

      const incomingSpeechStatusText = String(state.speechStatusText || '').trim();
      const incomingSpeechLiveText = String(state.speechLiveText || '').trim();
      let nextSpeechStatusText = incomingSpeechStatusText;
      if (speechRecordingByHost && incomingSpeechLiveText) {
        nextSpeechStatusText = `${nextSpeechStatusText} ${incomingSpeechLiveText}`.trim();
      }
      if (nextSpeechStatusText) {
        speechStatusBox.textContent = nextSpeechStatusText;
      }

      if (speechSessionActive && (speechCaptureActive || speechRecordingByHost)) {
        if (incomingSpeechLiveText !== speechLiveTextApplied) {
          speechLiveTextApplied = incomingSpeechLiveText;
          setPromptFromSpeechLiveText(incomingSpeechLiveText);
        }
      }

      const incomingSpeechCommitVersion = Number(state.speechCommitVersion || 0);
      if (!Number.isNaN(incomingSpeechCommitVersion) && incomingSpeechCommitVersion > speechCommitVersion) {
        speechCommitVersion = incomingSpeechCommitVersion;
        const committedText = String(state.speechCommittedText || '').trim();
        if (speechSessionActive) {
          if (committedText) {
            speechLiveTextApplied = committedText;
            setPromptFromSpeechLiveText(committedText);
          } else if (!speechCaptureActive && !speechRecordingByHost) {
            setPromptFromSpeechLiveText('');
          }

          speechSessionActive = false;
          speechPromptPrefix = (promptBox.value || '').replace(/\s+$/g, '');
        } else {
          appendRecognizedTextToPrompt(committedText);
        }
      } else if (!Number.isNaN(incomingSpeechCommitVersion)) {
        speechCommitVersion = Math.max(speechCommitVersion, incomingSpeechCommitVersion);
      }
      if (speechEnabledToggle.checked === incomingSpeechEnabled) {
        speechSettingsDirty = false;
      }
      autoRunToggle.checked = !!state.piaAutoRunEnabled;
      renderModelOptions(state || {});
      modelTestBusy = !!state.modelTestBusy;
      renderModelTestOptions(state || {});
      modelTestStatusBox.textContent = String(state.modelTestStatus || '');
      if (document.activeElement !== modelTestPromptBox && typeof state.modelTestPrompt === 'string' && state.modelTestPrompt !== modelTestPromptBox.value) {
        modelTestPromptBox.value = state.modelTestPrompt;
      }
      if (typeof state.modelTestOutput === 'string' && state.modelTestOutput !== modelTestOutputBox.value) {
        modelTestOutputBox.value = state.modelTestOutput;
      }
      if (typeof state.generatedSource === 'string' && state.generatedSource !== sourceBox.value) {
        sourceBox.value = state.generatedSource;
      }
      promptHistory = Array.isArray(state.promptHistory) ? state.promptHistory : [];
      latestPiaAuditHtmlPath = String(state.latestPiaAuditHtmlPath || '').trim();
      logsAuditMiniButton.title = latestPiaAuditHtmlPath
        ? ('打开审计 HTML\n' + latestPiaAuditHtmlPath)
        : '打开审计 HTML';
      if (selectedHistoryIndex >= promptHistory.length) {
        selectedHistoryIndex = promptHistory.length - 1;
      }
      renderHistoryPanel();
      hasLogs = Array.isArray(state.logs) && state.logs.length > 0;
      renderLogs(state.logs || []);
      updateButtons();
    };

    generateButton.addEventListener('click', () => {
      if (busy) {
        post({ type: 'cancelPiaOperation' });
        return;
      }

      post({ type: 'generate', prompt: promptBox.value, autoRunEnabled: !!autoRunToggle.checked });
    });
    historyToggleButton.addEventListener('click', () => {
      setHistoryOpen(!historyOpen);
    });
    historyCloseButton.addEventListener('click', () => {
      setHistoryOpen(false);
      historyToggleButton.focus();
    });
    historySearch.addEventListener('input', event => {
      historyFilter = String(event.target.value || '');
      renderHistoryPanel();
    });
    historyUseButton.addEventListener('click', () => {
      useSelectedHistory();
    });
    historyList.addEventListener('click', event => {
      const item = event.target.closest('[data-history-index]');
      if (!item) {
        return;
      }

      const index = parseInt(item.getAttribute('data-history-index') || '-1', 10);
      if (!Number.isNaN(index)) {
        selectedHistoryIndex = index;
        renderHistoryPanel();
      }
    });
    historyList.addEventListener('dblclick', event => {
      const item = event.target.closest('[data-history-index]');
      if (!item) {
        return;
      }

      const index = parseInt(item.getAttribute('data-history-index') || '-1', 10);
      if (!Number.isNaN(index)) {
        selectedHistoryIndex = index;
        useSelectedHistory();
      }
    });
    modelTestToggleButton.addEventListener('click', () => {
      setModelTestDialogOpen(!modelTestDialogOpen);
    });
    modelTestCloseButton.addEventListener('click', () => {
      setModelTestDialogOpen(false);
      modelTestToggleButton.focus();
    });
    modelTestCloseTopButton.addEventListener('click', () => {
      setModelTestDialogOpen(false);
      modelTestToggleButton.focus();
    });
    modelTestPromptBox.addEventListener('input', updateButtons);
    modelTestSelect.addEventListener('change', updateButtons);
    modelTestSubmitButton.addEventListener('click', () => {
      post({
        type: 'testModel',
        modelKey: modelTestSelect.value || '',
        prompt: modelTestPromptBox.value || ''
      });
    });
    settingsToggleButton.addEventListener('click', () => {
      setSettingsDialogOpen(!settingsDialogOpen);
    });
    settingsCloseButton.addEventListener('click', () => {
      setSettingsDialogOpen(false);
      settingsToggleButton.focus();
    });
    settingsCloseTopButton.addEventListener('click', () => {
      setSettingsDialogOpen(false);
      settingsToggleButton.focus();
    });
    saveSettingsButton.addEventListener('click', () => {
      const timeoutSeconds = parseRunTimeoutSeconds();
      const aiApiTimeoutSeconds = parseAiApiTimeoutSeconds();
      const temperature = parseTemperature();
      const thinkingMode = normalizeThinkingMode(thinkingModeSelect.value, 'speed');
      runTimeoutSecondsBox.value = String(timeoutSeconds);
      aiApiTimeoutSecondsBox.value = String(aiApiTimeoutSeconds);
      temperatureBox.value = temperature.toFixed(2);
      thinkingModeSelect.value = thinkingMode;
      updateThinkingModeTitle(thinkingMode);
      post({
        type: 'saveSettings',
        runTimeoutSeconds: timeoutSeconds,
        aiApiTimeoutSeconds: aiApiTimeoutSeconds,
        temperature: temperature,
        thinkingMode: thinkingMode,
        speechEnabled: !!speechEnabledToggle.checked
      });
      runTimeoutDirty = false;
      aiApiTimeoutDirty = false;
      temperatureDirty = false;
      thinkingModeDirty = false;
      setSpeechSettingsDirty(false);
    });
    speechEnabledToggle.addEventListener('change', () => {
      setSpeechSettingsDirty(true);
    });
    speechHoldButton.addEventListener('contextmenu', event => {
      event.preventDefault();
    });
    speechHoldButton.addEventListener('pointerdown', event => {
      if (busy || !speechEnabled || speechPointerActive) {
        return;
      }

      event.preventDefault();
      speechPointerActive = true;
      speechPointerId = event.pointerId;
      try {
        speechHoldButton.setPointerCapture(event.pointerId);
      } catch (_) {
      }
      startSpeechCaptureAsync();
    });
    speechHoldButton.addEventListener('pointerup', event => {
      if (!speechPointerActive) {
        return;
      }
      if (speechPointerId !== null && event.pointerId !== speechPointerId) {
        return;
      }

      event.preventDefault();
      speechPointerActive = false;
      speechPointerId = null;
      try {
        if (speechHoldButton.hasPointerCapture(event.pointerId)) {
          speechHoldButton.releasePointerCapture(event.pointerId);
        }
      } catch (_) {
      }
      stopSpeechCaptureAsync(true);
    });
    speechHoldButton.addEventListener('pointercancel', event => {
      if (!speechPointerActive) {
        return;
      }
      if (speechPointerId !== null && event.pointerId !== speechPointerId) {
        return;
      }

      speechPointerActive = false;
      speechPointerId = null;
      stopSpeechCaptureAsync(false);
    });
    speechHoldButton.addEventListener('lostpointercapture', () => {
      if (!speechPointerActive) {
        return;
      }

      speechPointerActive = false;
      speechPointerId = null;
      stopSpeechCaptureAsync(false);
    });
    sourceCopyMiniButton.addEventListener('click', () => {
      copyText(getPreferredSourceText());
    });
    sourceResetMiniButton.addEventListener('click', () => {
      post({ type: 'resetTemplate' });
    });
    sourceCheckMiniButton.addEventListener('click', () => {
      post({ type: 'checkCode', source: sourceBox.value });
    });
    sourceRunMiniButton.addEventListener('click', () => {
      post({ type: 'execute', source: sourceBox.value });
    });
    sourceInsertMiniButton.addEventListener('click', () => {
      appendToPrompt(getPreferredSourceText());
    });
    logsAuditMiniButton.addEventListener('click', () => {
      post({ type: 'openLatestAuditHtml' });
    });
    logsRepairMiniButton.addEventListener('click', () => {
      post({ type: 'repairGenerate', source: sourceBox.value });
    });
    logsClearMiniButton.addEventListener('click', () => {
      post({ type: 'clearLogs' });
    });
    logsCopyMiniButton.addEventListener('click', () => {
      copyText(formatAllLogs(currentLogs));
    });
    logsInsertMiniButton.addEventListener('click', () => {
      appendToPrompt(formatAllLogs(currentLogs));
    });
    logsBox.addEventListener('click', event => {
      const actionButton = event.target.closest('[data-log-action]');
      if (!actionButton) {
        return;
      }

      const action = actionButton.getAttribute('data-log-action') || '';
      const index = parseInt(actionButton.getAttribute('data-log-index') || '-1', 10);
      if (Number.isNaN(index) || index < 0 || index >= currentLogs.length) {
        return;
      }

      const text = formatLogItem(currentLogs[index]);
      if (!text) {
        return;
      }

      if (action === 'copy') {
        copyText(text);
      } else if (action === 'insert') {
        appendToPrompt(text);
      }
    });
    logsBox.addEventListener('mousemove', event => {
      updateStreamViewerActivity(event);
    });
    logsBox.addEventListener('wheel', event => {
      updateStreamViewerActivity(event);
    });
    logsBox.addEventListener('mouseover', event => {
      updateStreamViewerActivity(event);
    });
    logsBox.addEventListener('mouseout', event => {
      const fromStream = getStreamContentFromEvent(event);
      const related = event.relatedTarget;
      const toStream = related && related.closest
        ? related.closest('.logSection.stream .logSectionContent')
        : null;
      if (fromStream && fromStream !== toStream) {
        streamAutoScrollSuspended = false;
      }
    });
    logsBox.addEventListener('mouseleave', () => {
      streamAutoScrollSuspended = false;
      streamPointerX = -1;
      streamPointerY = -1;
    });
    modelSelect.addEventListener('change', () => {
      post({ type: 'modelChanged', modelKey: modelSelect.value || '' });
    });
    autoRunToggle.addEventListener('change', () => {
      post({ type: 'setAutoRunEnabled', autoRunEnabled: !!autoRunToggle.checked });
    });
    promptBox.addEventListener('input', updateButtons);
    runTimeoutSecondsBox.addEventListener('input', () => {
      runTimeoutDirty = true;
      updateButtons();
    });
    aiApiTimeoutSecondsBox.addEventListener('input', () => {
      aiApiTimeoutDirty = true;
      updateButtons();
    });
    temperatureBox.addEventListener('input', () => {
      temperatureDirty = true;
      updateButtons();
    });
    thinkingModeSelect.addEventListener('change', () => {
      const thinkingMode = normalizeThinkingMode(thinkingModeSelect.value, 'speed');
      thinkingModeDirty = true;
      thinkingModeSelect.value = thinkingMode;
      updateThinkingModeTitle(thinkingMode);
      post({ type: 'setThinkingMode', thinkingMode: thinkingMode });
      updateButtons();
    });
    sourceBox.addEventListener('input', updateButtons);
    if (promptResizeHandle) {
      promptResizeHandle.addEventListener('mousedown', event => {
        event.preventDefault();
        beginPromptResize(event.clientY);
      });
    }
    splitter.addEventListener('mousedown', event => {
      event.preventDefault();
      beginDrag(event.clientY);
    });
    window.addEventListener('mousemove', event => {
      updateDrag(event.clientY);
      updatePromptResize(event.clientY);
    });
    window.addEventListener('mouseup', () => {
      endDrag();
      endPromptResize();
    });
    window.addEventListener('resize', () => {
      applyPromptHeight(promptHeight);
      applyWorkspaceRatio();
    });
    window.addEventListener('keydown', event => {
      if (event.key === 'Escape' && modelTestDialogOpen) {
        event.preventDefault();
        setModelTestDialogOpen(false);
        modelTestToggleButton.focus();
      } else if (event.key === 'Escape' && settingsDialogOpen) {
        event.preventDefault();
        setSettingsDialogOpen(false);
        settingsToggleButton.focus();
      } else if (event.key === 'Escape' && historyOpen) {
        event.preventDefault();
        setHistoryOpen(false);
        historyToggleButton.focus();
      } else if (event.key === 'Escape' && (speechCaptureActive || speechRecordingByHost)) {
        event.preventDefault();
        stopSpeechCaptureAsync(false);
      }
    });

    setHistoryOpen(false);
    setModelTestDialogOpen(false);
    setSettingsDialogOpen(false);
    applyPromptHeight(promptHeight);
    applyWorkspaceRatio();
    updateThinkingModeTitle(thinkingModeSelect.value);
    updateButtons();
    post({ type: 'pageReady' });
  </script>
</body>
</html>";
        }
    }
}
