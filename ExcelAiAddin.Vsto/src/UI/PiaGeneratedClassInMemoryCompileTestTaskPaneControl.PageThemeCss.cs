/*
 * Builds the style sheet for the task pane's page as one fixed string of CSS. A base `body` rule
 * sets every custom property. Nine `body[data-theme='…']` blocks then replace some of those values
 * for named themes. The component rules further down read only those variables, apart from a few
 * theme-specific selectors. Switching themes therefore needs nothing more than a change to the
 * `data-theme` attribute on `body`. The method is static and reads no state, so every call returns
 * identical text.
 */
using System.Windows.Forms;
using ExcelAiAddin.Contracts.Selection;
using ExcelAiAddin.Contracts.Intent;
using ExcelAiAddin.Contracts.Planning;
using ExcelAiAddin.Core.Services;
using ExcelAiAddin.Core.Speech;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns the theme CSS as a verbatim string. There are no parameters, fields or branches,
        /// so the result is the same on every call and costs nothing beyond returning the literal.
        /// The text is stored with `@"..."`, so a double quote inside it would end the string. The
        /// CSS quotes selectors and `content` values with single quotes only. Keep it that way when
        /// editing, or the quotes must be doubled as `""`. Backslashes are not escapes in a
        /// verbatim literal, so they reach the CSS unchanged.
        /// </summary>
        private static string BuildPiaPageThemeCss()
        {
            // The base `body` block is the fallback for every property. A theme block only lists
            // what it changes. For example, `deep_red` never sets `--glass`, `--field`,
            // `--border`, `--focus`, `--pia-glass-blur` or `--pia-glass-saturate`. Under that
            // theme blur stays `0px` and saturate stays `1`, so the `backdrop-filter` rules have
            // no visible effect. The same holds for `excel_light_green` and `excel_green`, which
            // also keep `--pia-detail-text` at `#334155`. Any property added to the components
            // must get a base value here, or themes that omit it leave `var()` unresolved.
            return @"
    body {
      --page-bg: #f4f7fb;
      --page-bg-top: #ffffff;
      --page-bg-bottom: #eef5fb;
      --glass: rgba(255, 255, 255, 0.84);
      --glass-strong: rgba(255, 255, 255, 0.96);
      --field: rgba(255, 255, 255, 0.94);
      --field-strong: #ffffff;
      --text: #172033;
      --muted: #64748b;
      --muted-strong: #334155;
      --border: rgba(120, 143, 166, 0.30);
      --border-strong: rgba(84, 105, 128, 0.42);
      --accent: #2563eb;
      --accent-hover: #1d4ed8;
      --accent-soft: rgba(37, 99, 235, 0.09);
      --accent-border: rgba(37, 99, 235, 0.28);
      --focus: 0 0 0 3px rgba(37, 99, 235, 0.16);
      --pia-primary: #2563eb;
      --pia-primary-strong: #1d4ed8;
      --pia-primary-hover: #1d4ed8;
      --pia-primary-border: rgba(37, 99, 235, 0.34);
      --pia-primary-border-hover: rgba(29, 78, 216, 0.48);
      --pia-focus: rgba(37, 99, 235, 0.16);
      --pia-shell-bg: rgba(255, 255, 255, 0.48);
      --pia-shell-border: rgba(120, 143, 166, 0.28);
      --pia-shell-inner: rgba(255, 255, 255, 0.62);
      --pia-shell-glow: rgba(37, 99, 235, 0.08);
      --pia-panel-bg: rgba(255, 255, 255, 0.88);
      --pia-panel-border: rgba(120, 143, 166, 0.28);
      --pia-panel-shadow: 0 12px 28px rgba(28, 46, 72, 0.10);
      --pia-input-bg: rgba(255, 255, 255, 0.95);
      --pia-log-bg: #f8fafc;
      --pia-frame-border: rgba(120, 143, 166, 0.30);
      --pia-frame-border-strong: rgba(84, 105, 128, 0.42);
      --pia-log-border: rgba(120, 143, 166, 0.18);
      --pia-corner-accent: transparent;
      --pia-corner-glow: transparent;
      --pia-corner-opacity: 0;
      --pia-divider: rgba(100, 116, 139, 0.42);
      --pia-ambient-a: rgba(37, 99, 235, 0.10);
      --pia-ambient-b: rgba(20, 184, 166, 0.08);
      --pia-grid: rgba(37, 99, 235, 0.030);
      --pia-ready: #4f83c7;
      --pia-ready-glow: rgba(79, 131, 199, 0.38);
      --pia-success: #22c55e;
      --pia-success-border: rgba(21, 128, 61, 0.38);
      --pia-glass-blur: 0px;
      --pia-glass-saturate: 1;
      --pia-detail-text: #334155;
    }
    body[data-theme='excel_light_green'] {
      --page-bg: #f3f8f5;
      --page-bg-top: #fbfdfb;
      --page-bg-bottom: #edf6ef;
      --glass: rgba(255, 255, 255, 0.86);
      --glass-strong: rgba(255, 255, 255, 0.96);
      --field: rgba(255, 255, 255, 0.95);
      --field-strong: #ffffff;
      --text: #13231b;
      --muted: #60766b;
      --muted-strong: #294837;
      --border: rgba(33, 115, 70, 0.22);
      --border-strong: rgba(33, 115, 70, 0.38);
      --accent: #217346;
      --accent-hover: #185c37;
      --accent-soft: rgba(33, 115, 70, 0.10);
      --accent-border: rgba(33, 115, 70, 0.30);
      --focus: 0 0 0 3px rgba(33, 115, 70, 0.16);
      --pia-primary: #69b98b;
      --pia-primary-strong: #4fa470;
      --pia-primary-hover: #217346;
      --pia-primary-border: rgba(82, 159, 111, 0.34);
      --pia-primary-border-hover: rgba(33, 115, 70, 0.42);
      --pia-focus: rgba(82, 159, 111, 0.16);
      --pia-shell-bg: rgba(255, 255, 255, 0.48);
      --pia-shell-border: rgba(82, 159, 111, 0.24);
      --pia-shell-inner: rgba(255, 255, 255, 0.68);
      --pia-shell-glow: rgba(82, 159, 111, 0.08);
      --pia-panel-bg: rgba(255, 255, 255, 0.90);
      --pia-panel-border: rgba(82, 159, 111, 0.22);
      --pia-panel-shadow: 0 12px 28px rgba(18, 84, 49, 0.10);
      --pia-input-bg: rgba(255, 255, 255, 0.96);
      --pia-log-bg: #f8fbf9;
      --pia-frame-border: rgba(82, 159, 111, 0.22);
      --pia-frame-border-strong: rgba(33, 115, 70, 0.34);
      --pia-log-border: rgba(82, 159, 111, 0.14);
      --pia-corner-accent: rgba(82, 159, 111, 0.36);
      --pia-corner-glow: rgba(82, 159, 111, 0.12);
      --pia-corner-opacity: 0.48;
      --pia-divider: rgba(82, 159, 111, 0.34);
      --pia-ambient-a: rgba(82, 159, 111, 0.12);
      --pia-ambient-b: rgba(92, 170, 118, 0.08);
      --pia-grid: rgba(82, 159, 111, 0.026);
      --pia-ready: #5eaf7d;
      --pia-ready-glow: rgba(82, 159, 111, 0.30);
      --pia-success: #5eaf7d;
      --pia-success-border: rgba(82, 159, 111, 0.34);
    }
    body[data-theme='excel_green'] {
      --page-bg: #f2f6f4;
      --page-bg-top: #ffffff;
      --page-bg-bottom: #e9f2ed;
      --glass: rgba(255, 255, 255, 0.88);
      --glass-strong: rgba(255, 255, 255, 0.97);
      --field: rgba(255, 255, 255, 0.96);
      --field-strong: #ffffff;
      --text: #102016;
      --muted: #536d5f;
      --muted-strong: #203f2d;
      --border: rgba(33, 115, 70, 0.30);
      --border-strong: rgba(33, 115, 70, 0.48);
      --accent: #217346;
      --accent-hover: #145c34;
      --accent-soft: rgba(33, 115, 70, 0.12);
      --accent-border: rgba(33, 115, 70, 0.40);
      --focus: 0 0 0 3px rgba(33, 115, 70, 0.18);
      --pia-primary: #217346;
      --pia-primary-strong: #145c34;
      --pia-primary-hover: #145c34;
      --pia-primary-border: rgba(33, 115, 70, 0.52);
      --pia-primary-border-hover: rgba(20, 92, 52, 0.68);
      --pia-focus: rgba(33, 115, 70, 0.18);
      --pia-shell-bg: linear-gradient(180deg, rgba(33, 115, 70, 0.055), rgba(255, 255, 255, 0.44));
      --pia-shell-border: rgba(33, 115, 70, 0.52);
      --pia-shell-inner: rgba(255, 255, 255, 0.72);
      --pia-shell-glow: rgba(33, 115, 70, 0.14);
      --pia-panel-bg: rgba(255, 255, 255, 0.92);
      --pia-panel-border: rgba(33, 115, 70, 0.34);
      --pia-panel-shadow: 0 13px 30px rgba(18, 84, 49, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.97);
      --pia-log-bg: #f8fbf9;
      --pia-frame-border: rgba(33, 115, 70, 0.32);
      --pia-frame-border-strong: rgba(33, 115, 70, 0.54);
      --pia-log-border: rgba(33, 115, 70, 0.18);
      --pia-corner-accent: rgba(33, 115, 70, 0.76);
      --pia-corner-glow: rgba(33, 115, 70, 0.18);
      --pia-corner-opacity: 0.86;
      --pia-divider: rgba(33, 115, 70, 0.46);
      --pia-ambient-a: rgba(33, 115, 70, 0.16);
      --pia-ambient-b: rgba(33, 115, 70, 0.08);
      --pia-grid: rgba(33, 115, 70, 0.034);
      --pia-ready: #217346;
      --pia-ready-glow: rgba(33, 115, 70, 0.40);
      --pia-success: #217346;
      --pia-success-border: rgba(33, 115, 70, 0.44);
    }
    body[data-theme='glass_clear'] {
      --page-bg: rgba(238, 247, 255, 0.72);
      --page-bg-top: #fbfdff;
      --page-bg-bottom: #e8f4fb;
      --glass: rgba(255, 255, 255, 0.52);
      --glass-strong: rgba(255, 255, 255, 0.68);
      --field: rgba(255, 255, 255, 0.66);
      --field-strong: rgba(255, 255, 255, 0.82);
      --text: #102033;
      --muted: #5f7288;
      --muted-strong: #24384d;
      --border: rgba(86, 124, 158, 0.22);
      --border-strong: rgba(86, 124, 158, 0.36);
      --accent: #2f7bbd;
      --accent-hover: #1e5f94;
      --accent-soft: rgba(47, 123, 189, 0.12);
      --accent-border: rgba(47, 123, 189, 0.30);
      --focus: 0 0 0 3px rgba(47, 123, 189, 0.16);
      --pia-primary: #2f7bbd;
      --pia-primary-strong: #1f669d;
      --pia-primary-hover: #1e5f94;
      --pia-primary-border: rgba(47, 123, 189, 0.34);
      --pia-primary-border-hover: rgba(31, 102, 157, 0.50);
      --pia-focus: rgba(47, 123, 189, 0.16);
      --pia-shell-bg: linear-gradient(180deg, rgba(255,255,255,0.34), rgba(255,255,255,0.18));
      --pia-shell-border: rgba(86, 124, 158, 0.30);
      --pia-shell-inner: rgba(255, 255, 255, 0.56);
      --pia-shell-glow: rgba(47, 123, 189, 0.10);
      --pia-panel-bg: rgba(255, 255, 255, 0.48);
      --pia-panel-border: rgba(86, 124, 158, 0.24);
      --pia-panel-shadow: 0 16px 34px rgba(40, 72, 105, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.62);
      --pia-log-bg: rgba(255, 255, 255, 0.36);
      --pia-frame-border: rgba(86, 124, 158, 0.26);
      --pia-frame-border-strong: rgba(47, 123, 189, 0.42);
      --pia-log-border: rgba(86, 124, 158, 0.16);
      --pia-corner-accent: rgba(47, 123, 189, 0.44);
      --pia-corner-glow: rgba(47, 123, 189, 0.18);
      --pia-corner-opacity: 0.58;
      --pia-divider: rgba(47, 123, 189, 0.36);
      --pia-ambient-a: rgba(47, 123, 189, 0.16);
      --pia-ambient-b: rgba(20, 184, 166, 0.12);
      --pia-grid: rgba(47, 123, 189, 0.030);
      --pia-ready: #2f7bbd;
      --pia-ready-glow: rgba(47, 123, 189, 0.36);
      --pia-success: #2f7bbd;
      --pia-success-border: rgba(47, 123, 189, 0.36);
      --pia-glass-blur: 18px;
      --pia-glass-saturate: 1.35;
      --pia-detail-text: #26394d;
    }
    body[data-theme='glass_silver'] {
      --page-bg: #f0f4f8;
      --page-bg-top: #ffffff;
      --page-bg-bottom: #e7edf3;
      --glass: rgba(255, 255, 255, 0.58);
      --glass-strong: rgba(255, 255, 255, 0.76);
      --field: rgba(255, 255, 255, 0.74);
      --field-strong: rgba(255, 255, 255, 0.88);
      --text: #172033;
      --muted: #667386;
      --muted-strong: #344256;
      --border: rgba(116, 130, 150, 0.24);
      --border-strong: rgba(87, 102, 124, 0.38);
      --accent: #64748b;
      --accent-hover: #475569;
      --accent-soft: rgba(100, 116, 139, 0.12);
      --accent-border: rgba(100, 116, 139, 0.32);
      --focus: 0 0 0 3px rgba(100, 116, 139, 0.16);
      --pia-primary: #64748b;
      --pia-primary-strong: #475569;
      --pia-primary-hover: #334155;
      --pia-primary-border: rgba(100, 116, 139, 0.36);
      --pia-primary-border-hover: rgba(71, 85, 105, 0.52);
      --pia-focus: rgba(100, 116, 139, 0.16);
      --pia-shell-bg: linear-gradient(180deg, rgba(255,255,255,0.50), rgba(236,242,248,0.26));
      --pia-shell-border: rgba(116, 130, 150, 0.32);
      --pia-shell-inner: rgba(255, 255, 255, 0.62);
      --pia-shell-glow: rgba(100, 116, 139, 0.08);
      --pia-panel-bg: rgba(255, 255, 255, 0.56);
      --pia-panel-border: rgba(116, 130, 150, 0.28);
      --pia-panel-shadow: 0 16px 36px rgba(38, 54, 72, 0.12);
      --pia-input-bg: rgba(255, 255, 255, 0.72);
      --pia-log-bg: rgba(255, 255, 255, 0.44);
      --pia-frame-border: rgba(116, 130, 150, 0.30);
      --pia-frame-border-strong: rgba(71, 85, 105, 0.44);
      --pia-log-border: rgba(116, 130, 150, 0.18);
      --pia-corner-accent: rgba(100, 116, 139, 0.52);
      --pia-corner-glow: rgba(100, 116, 139, 0.14);
      --pia-corner-opacity: 0.64;
      --pia-divider: rgba(100, 116, 139, 0.38);
      --pia-ambient-a: rgba(148, 163, 184, 0.16);
      --pia-ambient-b: rgba(14, 165, 233, 0.08);
      --pia-grid: rgba(100, 116, 139, 0.026);
      --pia-ready: #64748b;
      --pia-ready-glow: rgba(100, 116, 139, 0.34);
      --pia-success: #64748b;
      --pia-success-border: rgba(100, 116, 139, 0.38);
      --pia-glass-blur: 16px;
      --pia-glass-saturate: 1.25;
      --pia-detail-text: #334155;
    }
    body[data-theme='glass_dark'] {
      --page-bg: #101820;
      --page-bg-top: #172330;
      --page-bg-bottom: #0b1118;
      --glass: rgba(18, 27, 38, 0.62);
      --glass-strong: rgba(20, 30, 42, 0.78);
      --field: rgba(20, 30, 42, 0.72);
      --field-strong: rgba(23, 34, 48, 0.86);
      --text: #e6eef7;
      --muted: #a5b4c7;
      --muted-strong: #d2deeb;
      --border: rgba(148, 163, 184, 0.22);
      --border-strong: rgba(148, 163, 184, 0.36);
      --accent: #5ab1ff;
      --accent-hover: #8bc7ff;
      --accent-soft: rgba(90, 177, 255, 0.15);
      --accent-border: rgba(90, 177, 255, 0.34);
      --focus: 0 0 0 3px rgba(90, 177, 255, 0.18);
      --pia-primary: #5ab1ff;
      --pia-primary-strong: #337fbd;
      --pia-primary-hover: #8bc7ff;
      --pia-primary-border: rgba(90, 177, 255, 0.42);
      --pia-primary-border-hover: rgba(139, 199, 255, 0.62);
      --pia-focus: rgba(90, 177, 255, 0.18);
      --pia-shell-bg: linear-gradient(180deg, rgba(35,48,65,0.46), rgba(13,20,29,0.50));
      --pia-shell-border: rgba(90, 177, 255, 0.28);
      --pia-shell-inner: rgba(255, 255, 255, 0.08);
      --pia-shell-glow: rgba(90, 177, 255, 0.14);
      --pia-panel-bg: rgba(18, 27, 38, 0.58);
      --pia-panel-border: rgba(90, 177, 255, 0.20);
      --pia-panel-shadow: 0 18px 40px rgba(0, 0, 0, 0.28);
      --pia-input-bg: rgba(12, 18, 26, 0.62);
      --pia-log-bg: rgba(12, 18, 26, 0.44);
      --pia-frame-border: rgba(148, 163, 184, 0.24);
      --pia-frame-border-strong: rgba(90, 177, 255, 0.40);
      --pia-log-border: rgba(148, 163, 184, 0.14);
      --pia-corner-accent: rgba(90, 177, 255, 0.62);
      --pia-corner-glow: rgba(90, 177, 255, 0.20);
      --pia-corner-opacity: 0.72;
      --pia-divider: rgba(90, 177, 255, 0.34);
      --pia-ambient-a: rgba(90, 177, 255, 0.16);
      --pia-ambient-b: rgba(34, 197, 94, 0.08);
      --pia-grid: rgba(148, 163, 184, 0.030);
      --pia-ready: #5ab1ff;
      --pia-ready-glow: rgba(90, 177, 255, 0.38);
      --pia-success: #5ab1ff;
      --pia-success-border: rgba(90, 177, 255, 0.40);
      --pia-glass-blur: 16px;
      --pia-glass-saturate: 1.20;
      --pia-detail-text: #c8d6e6;
    }
    body[data-theme='deep_red'] {
      --page-bg: #f8f1f1;
      --page-bg-top: #fffafa;
      --page-bg-bottom: #f2e4e4;
      --text: #251313;
      --muted: #7b6161;
      --muted-strong: #4b2525;
      --accent: #b4232f;
      --accent-hover: #8f1d28;
      --accent-soft: rgba(180, 35, 47, 0.12);
      --accent-border: rgba(180, 35, 47, 0.36);
      --pia-primary: #b4232f;
      --pia-primary-strong: #8f1d28;
      --pia-primary-hover: #7a1722;
      --pia-primary-border: rgba(180, 35, 47, 0.46);
      --pia-primary-border-hover: rgba(143, 29, 40, 0.64);
      --pia-focus: rgba(180, 35, 47, 0.17);
      --pia-shell-bg: linear-gradient(180deg, rgba(180, 35, 47, 0.055), rgba(255, 255, 255, 0.46));
      --pia-shell-border: rgba(180, 35, 47, 0.38);
      --pia-shell-inner: rgba(255,255,255,0.72);
      --pia-shell-glow: rgba(180, 35, 47, 0.14);
      --pia-panel-bg: rgba(255, 255, 255, 0.91);
      --pia-panel-border: rgba(180, 35, 47, 0.28);
      --pia-panel-shadow: 0 13px 30px rgba(94, 21, 29, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.96);
      --pia-log-bg: #fff8f8;
      --pia-frame-border: rgba(180, 35, 47, 0.27);
      --pia-frame-border-strong: rgba(180, 35, 47, 0.48);
      --pia-log-border: rgba(180, 35, 47, 0.16);
      --pia-corner-accent: rgba(180, 35, 47, 0.70);
      --pia-corner-glow: rgba(180, 35, 47, 0.18);
      --pia-corner-opacity: 0.78;
      --pia-divider: rgba(180, 35, 47, 0.42);
      --pia-ambient-a: rgba(180, 35, 47, 0.14);
      --pia-ambient-b: rgba(244, 63, 94, 0.08);
      --pia-grid: rgba(180, 35, 47, 0.030);
      --pia-ready: #b4232f;
      --pia-ready-glow: rgba(180, 35, 47, 0.36);
      --pia-success: #b4232f;
      --pia-success-border: rgba(180, 35, 47, 0.40);
      --pia-detail-text: #4b2525;
    }
    body[data-theme='deep_orange'] {
      --page-bg: #faf3ec;
      --page-bg-top: #fffaf5;
      --page-bg-bottom: #f3e7d9;
      --text: #27190d;
      --muted: #765e49;
      --muted-strong: #513219;
      --accent: #c05621;
      --accent-hover: #9a4318;
      --accent-soft: rgba(192, 86, 33, 0.13);
      --accent-border: rgba(192, 86, 33, 0.36);
      --pia-primary: #c05621;
      --pia-primary-strong: #9a4318;
      --pia-primary-hover: #7f3512;
      --pia-primary-border: rgba(192, 86, 33, 0.44);
      --pia-primary-border-hover: rgba(154, 67, 24, 0.62);
      --pia-focus: rgba(192, 86, 33, 0.17);
      --pia-shell-bg: linear-gradient(180deg, rgba(192, 86, 33, 0.060), rgba(255, 255, 255, 0.48));
      --pia-shell-border: rgba(192, 86, 33, 0.36);
      --pia-shell-inner: rgba(255,255,255,0.72);
      --pia-shell-glow: rgba(192, 86, 33, 0.14);
      --pia-panel-bg: rgba(255, 255, 255, 0.91);
      --pia-panel-border: rgba(192, 86, 33, 0.27);
      --pia-panel-shadow: 0 13px 30px rgba(98, 52, 18, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.96);
      --pia-log-bg: #fffaf4;
      --pia-frame-border: rgba(192, 86, 33, 0.27);
      --pia-frame-border-strong: rgba(192, 86, 33, 0.46);
      --pia-log-border: rgba(192, 86, 33, 0.16);
      --pia-corner-accent: rgba(192, 86, 33, 0.70);
      --pia-corner-glow: rgba(192, 86, 33, 0.18);
      --pia-corner-opacity: 0.78;
      --pia-divider: rgba(192, 86, 33, 0.42);
      --pia-ambient-a: rgba(192, 86, 33, 0.14);
      --pia-ambient-b: rgba(245, 158, 11, 0.08);
      --pia-grid: rgba(192, 86, 33, 0.030);
      --pia-ready: #c05621;
      --pia-ready-glow: rgba(192, 86, 33, 0.36);
      --pia-success: #c05621;
      --pia-success-border: rgba(192, 86, 33, 0.40);
      --pia-detail-text: #513219;
    }
    body[data-theme='deep_yellow'] {
      --page-bg: #faf6e8;
      --page-bg-top: #fffdf5;
      --page-bg-bottom: #f2ead0;
      --text: #241c0b;
      --muted: #746646;
      --muted-strong: #4f3f17;
      --accent: #b8860b;
      --accent-hover: #946a08;
      --accent-soft: rgba(184, 134, 11, 0.14);
      --accent-border: rgba(184, 134, 11, 0.38);
      --pia-primary: #b8860b;
      --pia-primary-strong: #946a08;
      --pia-primary-hover: #765307;
      --pia-primary-border: rgba(184, 134, 11, 0.46);
      --pia-primary-border-hover: rgba(148, 106, 8, 0.64);
      --pia-focus: rgba(184, 134, 11, 0.18);
      --pia-shell-bg: linear-gradient(180deg, rgba(184, 134, 11, 0.065), rgba(255, 255, 255, 0.48));
      --pia-shell-border: rgba(184, 134, 11, 0.38);
      --pia-shell-inner: rgba(255,255,255,0.72);
      --pia-shell-glow: rgba(184, 134, 11, 0.15);
      --pia-panel-bg: rgba(255, 255, 255, 0.91);
      --pia-panel-border: rgba(184, 134, 11, 0.28);
      --pia-panel-shadow: 0 13px 30px rgba(96, 74, 18, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.96);
      --pia-log-bg: #fffdf5;
      --pia-frame-border: rgba(184, 134, 11, 0.28);
      --pia-frame-border-strong: rgba(184, 134, 11, 0.48);
      --pia-log-border: rgba(184, 134, 11, 0.16);
      --pia-corner-accent: rgba(184, 134, 11, 0.72);
      --pia-corner-glow: rgba(184, 134, 11, 0.18);
      --pia-corner-opacity: 0.80;
      --pia-divider: rgba(184, 134, 11, 0.44);
      --pia-ambient-a: rgba(184, 134, 11, 0.14);
      --pia-ambient-b: rgba(234, 179, 8, 0.08);
      --pia-grid: rgba(184, 134, 11, 0.030);
      --pia-ready: #b8860b;
      --pia-ready-glow: rgba(184, 134, 11, 0.36);
      --pia-success: #b8860b;
      --pia-success-border: rgba(184, 134, 11, 0.40);
      --pia-detail-text: #4f3f17;
    }
    body[data-theme='deep_blue'] {
      --page-bg: #eef4fb;
      --page-bg-top: #fbfdff;
      --page-bg-bottom: #e2edf8;
      --text: #102033;
      --muted: #5c7087;
      --muted-strong: #203d5a;
      --accent: #1f5f9f;
      --accent-hover: #174a7e;
      --accent-soft: rgba(31, 95, 159, 0.12);
      --accent-border: rgba(31, 95, 159, 0.36);
      --pia-primary: #1f5f9f;
      --pia-primary-strong: #174a7e;
      --pia-primary-hover: #123c66;
      --pia-primary-border: rgba(31, 95, 159, 0.46);
      --pia-primary-border-hover: rgba(23, 74, 126, 0.64);
      --pia-focus: rgba(31, 95, 159, 0.17);
      --pia-shell-bg: linear-gradient(180deg, rgba(31, 95, 159, 0.055), rgba(255, 255, 255, 0.48));
      --pia-shell-border: rgba(31, 95, 159, 0.38);
      --pia-shell-inner: rgba(255,255,255,0.72);
      --pia-shell-glow: rgba(31, 95, 159, 0.14);
      --pia-panel-bg: rgba(255, 255, 255, 0.91);
      --pia-panel-border: rgba(31, 95, 159, 0.28);
      --pia-panel-shadow: 0 13px 30px rgba(20, 59, 96, 0.13);
      --pia-input-bg: rgba(255, 255, 255, 0.96);
      --pia-log-bg: #f7fbff;
      --pia-frame-border: rgba(31, 95, 159, 0.28);
      --pia-frame-border-strong: rgba(31, 95, 159, 0.48);
      --pia-log-border: rgba(31, 95, 159, 0.16);
      --pia-corner-accent: rgba(31, 95, 159, 0.72);
      --pia-corner-glow: rgba(31, 95, 159, 0.18);
      --pia-corner-opacity: 0.80;
      --pia-divider: rgba(31, 95, 159, 0.44);
      --pia-ambient-a: rgba(31, 95, 159, 0.14);
      --pia-ambient-b: rgba(14, 165, 233, 0.08);
      --pia-grid: rgba(31, 95, 159, 0.030);
      --pia-ready: #1f5f9f;
      --pia-ready-glow: rgba(31, 95, 159, 0.36);
      --pia-success: #1f5f9f;
      --pia-success-border: rgba(31, 95, 159, 0.40);
      --pia-detail-text: #203d5a;
    }
    html,
    body {
      background: var(--page-bg) !important;
      color: var(--text);
    }
    body {
      background:
        radial-gradient(circle at 12% -8%, var(--pia-ambient-a), transparent 34%),
        radial-gradient(circle at 96% 6%, var(--pia-ambient-b), transparent 30%),
        linear-gradient(180deg, var(--page-bg-top) 0%, var(--page-bg) 46%, var(--page-bg-bottom) 100%) !important;
      color: var(--text);
    }
    body::before {
      background:
        linear-gradient(90deg, var(--pia-grid) 1px, transparent 1px) 0 0 / 28px 28px,
        linear-gradient(180deg, var(--pia-grid) 1px, transparent 1px) 0 0 / 28px 28px;
    }
    .shell {
      position: relative;
      border: 1px solid var(--pia-shell-border);
      border-radius: 8px;
      background: var(--pia-shell-bg);
      box-shadow: inset 0 0 0 1px var(--pia-shell-inner), 0 0 0 1px var(--pia-shell-glow);
    }
    .sourceWrap,
    .taskActivityPane,
    .promptSection {
      border-color: var(--pia-panel-border);
      background: var(--pia-panel-bg);
      box-shadow: var(--pia-panel-shadow);
      -webkit-backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
      backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
    }
    #source,
    #prompt,
    .logList,
    .taskActivityList,
    .historySearch,
    #runTimeoutSeconds,
    #aiApiTimeoutSeconds,
    #temperature,
    #modelTestSelect,
    .modelTestTextArea {
      background: var(--pia-input-bg) !important;
      color: var(--text);
      -webkit-text-fill-color: var(--text);
      border-color: var(--pia-frame-border);
    }
    .logList,
    .taskActivityList {
      background: var(--pia-log-bg) !important;
    }
    .shell::after,
    .taskActivityPane::after {
      content: '';
      position: absolute;
      right: 6px;
      bottom: 6px;
      width: 34px;
      height: 34px;
      border-right: 2px solid var(--pia-corner-accent);
      border-bottom: 2px solid var(--pia-corner-accent);
      border-radius: 0 0 6px 0;
      opacity: var(--pia-corner-opacity);
      pointer-events: none;
      filter: drop-shadow(0 0 8px var(--pia-corner-glow));
      transition: border-color 140ms ease, filter 140ms ease, opacity 140ms ease;
    }
    .taskActivityPane::after {
      right: 8px;
      bottom: 8px;
      z-index: 1;
    }
    select {
      border-color: var(--pia-frame-border);
      background-color: var(--field-strong);
      background-image:
        linear-gradient(180deg, rgba(255,255,255,0.98), rgba(246,248,251,0.92)),
        linear-gradient(45deg, transparent 50%, var(--muted-strong) 50%),
        linear-gradient(135deg, var(--muted-strong) 50%, transparent 50%);
      color: var(--text);
      -webkit-text-fill-color: var(--text);
    }
    select option,
    select optgroup {
      background: #ffffff;
      color: var(--text);
    }
    body[data-theme='glass_dark'] select option,
    body[data-theme='glass_dark'] select optgroup {
      background: #121b26;
      color: var(--text);
    }
    button {
      border-color: var(--pia-frame-border);
      background: linear-gradient(180deg, rgba(255,255,255,0.98), rgba(242,246,250,0.92));
      color: var(--muted-strong);
    }
    button:hover:enabled,
    button.iconGhost:hover:enabled,
    button.tiny:hover:enabled,
    .mini:hover:enabled {
      background: #ffffff;
      border-color: var(--pia-primary-border-hover);
      color: var(--pia-primary-hover);
    }
    button.iconPrimary {
      background: linear-gradient(180deg, var(--pia-primary), var(--pia-primary-strong));
      border-color: var(--pia-primary-border);
      color: #ffffff;
    }
    button.iconPrimary:hover:enabled {
      background: linear-gradient(180deg, var(--pia-primary-hover), var(--pia-primary-strong));
      border-color: var(--pia-primary-border-hover);
      color: #ffffff;
    }
    button.iconGhost,
    #historyToggle,
    .mini {
      background: rgba(255, 255, 255, 0.90);
      border-color: var(--pia-frame-border);
      color: var(--muted-strong);
    }
    body[data-theme='glass_dark'] select,
    body[data-theme='glass_dark'] button,
    body[data-theme='glass_dark'] button.iconGhost,
    body[data-theme='glass_dark'] #historyToggle,
    body[data-theme='glass_dark'] .mini,
    body[data-theme='glass_dark'] #speechHoldButton {
      background: linear-gradient(180deg, rgba(31, 42, 57, 0.76), rgba(12, 18, 26, 0.68));
      border-color: var(--pia-frame-border);
      color: var(--text);
      -webkit-text-fill-color: var(--text);
    }
    body[data-theme='glass_dark'] select {
      background-image:
        linear-gradient(180deg, rgba(31,42,57,0.84), rgba(12,18,26,0.76)),
        linear-gradient(45deg, transparent 50%, var(--text) 50%),
        linear-gradient(135deg, var(--text) 50%, transparent 50%);
      background-repeat: no-repeat;
      background-position:
        center center,
        calc(100% - 15px) 12px,
        calc(100% - 10px) 12px;
      background-size:
        auto,
        5px 5px,
        5px 5px;
    }
    body[data-theme='glass_dark'] button:hover:enabled,
    body[data-theme='glass_dark'] button.iconGhost:hover:enabled,
    body[data-theme='glass_dark'] button.tiny:hover:enabled,
    body[data-theme='glass_dark'] .mini:hover:enabled {
      background: linear-gradient(180deg, rgba(43, 60, 80, 0.84), rgba(20, 30, 42, 0.76));
      border-color: var(--pia-primary-border-hover);
      color: var(--pia-primary-hover);
      -webkit-text-fill-color: var(--pia-primary-hover);
    }
    body[data-theme='glass_dark'] button.iconPrimary {
      background: linear-gradient(180deg, var(--pia-primary), var(--pia-primary-strong));
      border-color: var(--pia-primary-border);
      color: #ffffff;
      -webkit-text-fill-color: #ffffff;
    }
    body[data-theme='glass_dark'] button.iconPrimary:hover:enabled {
      background: linear-gradient(180deg, var(--pia-primary-hover), var(--pia-primary));
      border-color: var(--pia-primary-border-hover);
      color: #0b1118;
      -webkit-text-fill-color: #0b1118;
    }
    #speechHoldButton {
      background: linear-gradient(160deg, #ffffff 0%, var(--accent-soft) 100%);
      border-color: var(--pia-primary-border);
      color: var(--pia-primary-hover);
    }
    #speechHoldButton:hover:not(:disabled) {
      border-color: var(--pia-primary-border-hover);
      box-shadow: 0 0 0 3px var(--pia-focus), var(--shadow-soft);
    }
    body[data-theme='excel_light_green'] button.iconPrimary {
      background: linear-gradient(180deg, #f1fbf5, #dff4e8);
      border-color: rgba(82, 159, 111, 0.40);
      color: #217346;
      box-shadow: 0 8px 16px rgba(82, 159, 111, 0.14);
    }
    body[data-theme='excel_light_green'] button.iconPrimary:hover:enabled {
      background: linear-gradient(180deg, #e8f8ef, #cfebdb);
      border-color: rgba(33, 115, 70, 0.46);
      color: #185c37;
    }
    body[data-theme='excel_light_green'] #speechHoldButton,
    body[data-theme='excel_light_green'] button.iconGhost,
    body[data-theme='excel_light_green'] #historyToggle,
    body[data-theme='excel_light_green'] .mini {
      background: linear-gradient(180deg, #ffffff, #f1fbf5);
      border-color: rgba(82, 159, 111, 0.28);
      color: #3d8b61;
    }
    body[data-theme='excel_green'] button.iconGhost,
    body[data-theme='excel_green'] #historyToggle,
    body[data-theme='excel_green'] .mini {
      border-color: rgba(33, 115, 70, 0.34);
      color: #217346;
    }
    .themeHoverZone {
      position: absolute;
      top: 6px;
      right: 6px;
      z-index: 20;
      width: 248px;
      height: 56px;
      display: flex;
      align-items: flex-start;
      justify-content: flex-end;
      pointer-events: auto;
    }
    .themeHoverZone::before {
      content: '';
      width: 12px;
      height: 12px;
      margin-top: 5px;
      margin-right: 5px;
      border-radius: 50%;
      background: var(--pia-primary);
      border: 1px solid rgba(255,255,255,0.84);
      box-shadow: 0 0 0 2px var(--pia-focus), 0 4px 10px rgba(28, 46, 72, 0.10);
      opacity: 0.46;
      transition: opacity 140ms ease, transform 140ms ease;
    }
    .themeHoverZone:hover::before,
    .themeHoverZone:focus-within::before {
      opacity: 0;
      transform: scale(0.72);
    }
    .themeSwatches {
      position: absolute;
      top: 0;
      right: 0;
      height: 28px;
      min-width: 216px;
      padding: 0 5px;
      display: inline-flex;
      align-items: center;
      justify-content: center;
      gap: 5px;
      border: 1px solid var(--pia-frame-border);
      border-radius: 999px;
      background: rgba(255, 255, 255, 0.88);
      box-shadow: 0 1px 0 rgba(255,255,255,0.78), 0 10px 22px rgba(28, 46, 72, 0.12);
      -webkit-backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
      backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
      opacity: 0;
      pointer-events: none;
      transform: translateY(-2px) scale(0.96);
      transform-origin: top right;
      transition: opacity 140ms ease, transform 140ms ease, border-color 140ms ease, box-shadow 140ms ease;
    }
    .themeHoverZone:hover .themeSwatches,
    .themeHoverZone:focus-within .themeSwatches {
      opacity: 1;
      pointer-events: auto;
      transform: translateY(0) scale(1);
    }
    body[data-theme='glass_dark'] .themeSwatches {
      background: rgba(18, 27, 38, 0.78);
      border-color: var(--pia-frame-border);
      box-shadow: 0 10px 24px rgba(0,0,0,0.34);
    }
    .themeDot {
      position: relative;
      width: 15px;
      min-width: 15px;
      height: 15px;
      padding: 0;
      border-radius: 50%;
      border: 1px solid rgba(100, 116, 139, 0.28);
      background: #2563eb;
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.55);
      transform: none;
    }
    .themeDot[data-theme-value='simple'] {
      background: linear-gradient(135deg, #ffffff 0%, #dbeafe 48%, #2563eb 100%);
    }
    .themeDot[data-theme-value='excel_light_green'] {
      background: linear-gradient(135deg, #ffffff 0%, #dff4e8 50%, #69b98b 100%);
    }
    .themeDot[data-theme-value='excel_green'] {
      background: linear-gradient(135deg, #ffffff 0%, #bfe2cd 42%, #217346 100%);
    }
    .themeDot[data-theme-value='glass_clear'] {
      background: linear-gradient(135deg, rgba(255,255,255,0.96) 0%, rgba(191,226,255,0.72) 48%, #2f7bbd 100%);
    }
    .themeDot[data-theme-value='glass_silver'] {
      background: linear-gradient(135deg, #ffffff 0%, #e2e8f0 48%, #64748b 100%);
    }
    .themeDot[data-theme-value='glass_dark'] {
      background: linear-gradient(135deg, #dbeafe 0%, #334155 46%, #0b1118 100%);
    }
    .themeDot[data-theme-value='deep_red'] {
      background: linear-gradient(135deg, #fff1f2 0%, #fb7185 44%, #b4232f 100%);
    }
    .themeDot[data-theme-value='deep_orange'] {
      background: linear-gradient(135deg, #fff7ed 0%, #fb923c 44%, #c05621 100%);
    }
    .themeDot[data-theme-value='deep_yellow'] {
      background: linear-gradient(135deg, #fefce8 0%, #facc15 44%, #b8860b 100%);
    }
    .themeDot[data-theme-value='deep_blue'] {
      background: linear-gradient(135deg, #eff6ff 0%, #60a5fa 44%, #1f5f9f 100%);
    }
    .themeDot::before,
    .themeDot::after {
      position: absolute;
      left: 50%;
      opacity: 0;
      pointer-events: none;
      transition: opacity 120ms ease, transform 120ms ease;
      z-index: 30;
    }
    .themeDot::before {
      content: '';
      top: 22px;
      width: 8px;
      height: 8px;
      background: rgba(18, 27, 38, 0.92);
      border-left: 1px solid rgba(255,255,255,0.18);
      border-top: 1px solid rgba(255,255,255,0.18);
      transform: translateX(-50%) translateY(-3px) rotate(45deg);
    }
    .themeDot::after {
      content: attr(data-theme-label) '\A' attr(data-theme-desc);
      top: 26px;
      min-width: 92px;
      max-width: 128px;
      padding: 6px 8px;
      border-radius: 6px;
      background: rgba(18, 27, 38, 0.94);
      border: 1px solid rgba(255,255,255,0.16);
      box-shadow: 0 10px 22px rgba(15, 23, 42, 0.22);
      color: #ffffff;
      font-size: 11px;
      line-height: 1.35;
      font-weight: 600;
      white-space: pre;
      text-align: center;
      transform: translateX(-50%) translateY(-4px);
    }
    .themeDot:hover::before,
    .themeDot:focus-visible::before,
    .themeDot:hover::after,
    .themeDot:focus-visible::after {
      opacity: 1;
      transform: translateX(-50%) translateY(0) rotate(45deg);
    }
    .themeDot:hover::after,
    .themeDot:focus-visible::after {
      transform: translateX(-50%) translateY(0);
    }
    .themeDot:hover:enabled {
      border-color: var(--pia-primary-border-hover);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.68), 0 0 0 3px var(--pia-focus);
      transform: none;
    }
    .themeDot.active {
      border-color: var(--pia-primary);
      box-shadow: inset 0 1px 0 rgba(255,255,255,0.68), 0 0 0 2px #ffffff, 0 0 0 4px var(--pia-primary-border);
    }
    textarea,
    .logList,
    .settingsModal {
      border-color: var(--pia-frame-border);
    }
    .logItem {
      border-bottom-color: var(--pia-log-border);
    }
    .logItem.logItemElapsed {
      color: color-mix(in srgb, var(--muted) 82%, transparent);
      background: transparent;
      opacity: 0.72;
    }
    .logItem.logItemElapsed .logHead,
    .logItem.logItemElapsed .detail {
      color: color-mix(in srgb, var(--muted) 86%, transparent);
      font-size: 11px;
      font-weight: 400;
    }
    select:focus,
    textarea:focus,
    #runTimeoutSeconds:focus,
    #aiApiTimeoutSeconds:focus,
    #temperature:focus {
      border-color: var(--pia-primary-border);
      box-shadow: 0 0 0 3px var(--pia-focus);
    }
    .splitter::before,
    .promptResizeHandle::before {
      background: var(--pia-divider);
    }
    .promptResizeHandle:hover::before,
    body.promptResizing .promptResizeHandle::before,
    .splitter:hover::before {
      background: var(--pia-primary);
    }
    .settingsModal,
    .historyPanel {
      border-color: var(--pia-panel-border);
      background: var(--glass-strong);
      -webkit-backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
      backdrop-filter: blur(var(--pia-glass-blur)) saturate(var(--pia-glass-saturate));
    }
    .settingsModal {
      grid-template-rows: auto;
      grid-auto-rows: auto;
    }
    .settingsModal.modelTestModal {
      grid-template-rows: auto minmax(0, 1fr) auto;
    }
    .settingsTitle,
    .settingsFieldLabel,
    .historyPrompt,
    .logHead {
      color: var(--muted-strong);
    }
    .status,
    .time,
    .historyTime,
    .historyEmpty {
      color: var(--muted);
    }
    .logItem {
      color: var(--text);
    }
    .detail,
    .detailIntro,
    .logSectionContent {
      color: var(--pia-detail-text);
    }
    body[data-theme='excel_light_green'] .level.info,
    body[data-theme='excel_green'] .level.info,
    body[data-theme='excel_light_green'] .logSection summary::before,
    body[data-theme='excel_green'] .logSection summary::before,
    body[data-theme='excel_light_green'] .scopeOptionNumber,
    body[data-theme='excel_green'] .scopeOptionNumber,
    body[data-theme='excel_light_green'] .scopeConfirmRisk,
    body[data-theme='excel_green'] .scopeConfirmRisk,
    body[data-theme='excel_light_green'] .scopeOptionBadge,
    body[data-theme='excel_green'] .scopeOptionBadge {
      color: var(--pia-primary);
    }
    body[data-theme='excel_light_green'] .scopeOption,
    body[data-theme='excel_green'] .scopeOption,
    body[data-theme='excel_light_green'] .scopeOptionBadge,
    body[data-theme='excel_green'] .scopeOptionBadge,
    body[data-theme='excel_light_green'] .scopeConfirmRisk,
    body[data-theme='excel_green'] .scopeConfirmRisk,
    body[data-theme='excel_light_green'] .businessSummaryBlock,
    body[data-theme='excel_green'] .businessSummaryBlock {
      border-color: var(--accent-border);
    }
    body[data-theme='excel_light_green'] .scopeOptionNumber,
    body[data-theme='excel_green'] .scopeOptionNumber,
    body[data-theme='excel_light_green'] .scopeOptionBadge,
    body[data-theme='excel_green'] .scopeOptionBadge,
    body[data-theme='excel_light_green'] .scopeConfirmRisk,
    body[data-theme='excel_green'] .scopeConfirmRisk {
      background: rgba(226, 246, 235, 0.86);
    }
    body[data-theme='excel_light_green'] .businessSummaryBlock,
    body[data-theme='excel_green'] .businessSummaryBlock {
      border-left-color: rgba(33, 115, 70, 0.58);
      background: linear-gradient(180deg, #ffffff, #f7fbf8);
    }
    body[data-theme='excel_light_green'] .scopeOption:hover:enabled,
    body[data-theme='excel_green'] .scopeOption:hover:enabled,
    body[data-theme='excel_light_green'] .historyItem:hover:enabled,
    body[data-theme='excel_green'] .historyItem:hover:enabled,
    body[data-theme='excel_light_green'] .historyItem.selected,
    body[data-theme='excel_green'] .historyItem.selected {
      background: var(--accent-soft);
      border-color: var(--pia-primary-border-hover);
    }
    body[data-theme='excel_light_green'] .splitter:hover,
    body[data-theme='excel_green'] .splitter:hover {
      background: rgba(33, 115, 70, 0.10);
    }
    body[data-theme='excel_light_green'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='excel_green'] *::-webkit-scrollbar-thumb:hover {
      background: rgba(33, 115, 70, 0.48);
    }
    body[data-theme='glass_clear'] .level.info,
    body[data-theme='glass_silver'] .level.info,
    body[data-theme='glass_dark'] .level.info,
    body[data-theme='glass_clear'] .logSection summary::before,
    body[data-theme='glass_silver'] .logSection summary::before,
    body[data-theme='glass_dark'] .logSection summary::before,
    body[data-theme='glass_clear'] .scopeOptionNumber,
    body[data-theme='glass_silver'] .scopeOptionNumber,
    body[data-theme='glass_dark'] .scopeOptionNumber,
    body[data-theme='glass_clear'] .scopeConfirmRisk,
    body[data-theme='glass_silver'] .scopeConfirmRisk,
    body[data-theme='glass_dark'] .scopeConfirmRisk,
    body[data-theme='glass_clear'] .scopeOptionBadge,
    body[data-theme='glass_silver'] .scopeOptionBadge,
    body[data-theme='glass_dark'] .scopeOptionBadge {
      color: var(--pia-primary);
    }
    body[data-theme='glass_clear'] .scopeOption,
    body[data-theme='glass_silver'] .scopeOption,
    body[data-theme='glass_dark'] .scopeOption,
    body[data-theme='glass_clear'] .scopeOptionBadge,
    body[data-theme='glass_silver'] .scopeOptionBadge,
    body[data-theme='glass_dark'] .scopeOptionBadge,
    body[data-theme='glass_clear'] .scopeConfirmRisk,
    body[data-theme='glass_silver'] .scopeConfirmRisk,
    body[data-theme='glass_dark'] .scopeConfirmRisk,
    body[data-theme='glass_clear'] .businessSummaryBlock,
    body[data-theme='glass_silver'] .businessSummaryBlock,
    body[data-theme='glass_dark'] .businessSummaryBlock {
      border-color: var(--accent-border);
    }
    body[data-theme='glass_clear'] .scopeOptionNumber,
    body[data-theme='glass_silver'] .scopeOptionNumber,
    body[data-theme='glass_dark'] .scopeOptionNumber,
    body[data-theme='glass_clear'] .scopeOptionBadge,
    body[data-theme='glass_silver'] .scopeOptionBadge,
    body[data-theme='glass_dark'] .scopeOptionBadge,
    body[data-theme='glass_clear'] .scopeConfirmRisk,
    body[data-theme='glass_silver'] .scopeConfirmRisk,
    body[data-theme='glass_dark'] .scopeConfirmRisk {
      background: var(--accent-soft);
    }
    body[data-theme='glass_clear'] .businessSummaryBlock,
    body[data-theme='glass_silver'] .businessSummaryBlock {
      border-left-color: var(--pia-primary-border-hover);
      background: rgba(255, 255, 255, 0.54);
    }
    body[data-theme='glass_dark'] .businessSummaryBlock {
      border-left-color: var(--pia-primary-border-hover);
      background: rgba(12, 18, 26, 0.48);
    }
    body[data-theme='glass_clear'] .scopeOption:hover:enabled,
    body[data-theme='glass_silver'] .scopeOption:hover:enabled,
    body[data-theme='glass_dark'] .scopeOption:hover:enabled,
    body[data-theme='glass_clear'] .historyItem:hover:enabled,
    body[data-theme='glass_silver'] .historyItem:hover:enabled,
    body[data-theme='glass_dark'] .historyItem:hover:enabled,
    body[data-theme='glass_clear'] .historyItem.selected,
    body[data-theme='glass_silver'] .historyItem.selected,
    body[data-theme='glass_dark'] .historyItem.selected {
      background: var(--accent-soft);
      border-color: var(--pia-primary-border-hover);
    }
    body[data-theme='glass_clear'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='glass_silver'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='glass_dark'] *::-webkit-scrollbar-thumb:hover {
      background: var(--pia-primary-border-hover);
    }
    body[data-theme='deep_red'] .level.info,
    body[data-theme='deep_orange'] .level.info,
    body[data-theme='deep_yellow'] .level.info,
    body[data-theme='deep_blue'] .level.info,
    body[data-theme='deep_red'] .logSection summary::before,
    body[data-theme='deep_orange'] .logSection summary::before,
    body[data-theme='deep_yellow'] .logSection summary::before,
    body[data-theme='deep_blue'] .logSection summary::before,
    body[data-theme='deep_red'] .scopeOptionNumber,
    body[data-theme='deep_orange'] .scopeOptionNumber,
    body[data-theme='deep_yellow'] .scopeOptionNumber,
    body[data-theme='deep_blue'] .scopeOptionNumber,
    body[data-theme='deep_red'] .scopeConfirmRisk,
    body[data-theme='deep_orange'] .scopeConfirmRisk,
    body[data-theme='deep_yellow'] .scopeConfirmRisk,
    body[data-theme='deep_blue'] .scopeConfirmRisk,
    body[data-theme='deep_red'] .scopeOptionBadge,
    body[data-theme='deep_orange'] .scopeOptionBadge,
    body[data-theme='deep_yellow'] .scopeOptionBadge,
    body[data-theme='deep_blue'] .scopeOptionBadge {
      color: var(--pia-primary);
    }
    body[data-theme='deep_red'] .scopeOption,
    body[data-theme='deep_orange'] .scopeOption,
    body[data-theme='deep_yellow'] .scopeOption,
    body[data-theme='deep_blue'] .scopeOption,
    body[data-theme='deep_red'] .scopeOptionBadge,
    body[data-theme='deep_orange'] .scopeOptionBadge,
    body[data-theme='deep_yellow'] .scopeOptionBadge,
    body[data-theme='deep_blue'] .scopeOptionBadge,
    body[data-theme='deep_red'] .scopeConfirmRisk,
    body[data-theme='deep_orange'] .scopeConfirmRisk,
    body[data-theme='deep_yellow'] .scopeConfirmRisk,
    body[data-theme='deep_blue'] .scopeConfirmRisk,
    body[data-theme='deep_red'] .businessSummaryBlock,
    body[data-theme='deep_orange'] .businessSummaryBlock,
    body[data-theme='deep_yellow'] .businessSummaryBlock,
    body[data-theme='deep_blue'] .businessSummaryBlock {
      border-color: var(--accent-border);
    }
    body[data-theme='deep_red'] .scopeOptionNumber,
    body[data-theme='deep_orange'] .scopeOptionNumber,
    body[data-theme='deep_yellow'] .scopeOptionNumber,
    body[data-theme='deep_blue'] .scopeOptionNumber,
    body[data-theme='deep_red'] .scopeOptionBadge,
    body[data-theme='deep_orange'] .scopeOptionBadge,
    body[data-theme='deep_yellow'] .scopeOptionBadge,
    body[data-theme='deep_blue'] .scopeOptionBadge,
    body[data-theme='deep_red'] .scopeConfirmRisk,
    body[data-theme='deep_orange'] .scopeConfirmRisk,
    body[data-theme='deep_yellow'] .scopeConfirmRisk,
    body[data-theme='deep_blue'] .scopeConfirmRisk {
      background: var(--accent-soft);
    }
    body[data-theme='deep_red'] .businessSummaryBlock,
    body[data-theme='deep_orange'] .businessSummaryBlock,
    body[data-theme='deep_yellow'] .businessSummaryBlock,
    body[data-theme='deep_blue'] .businessSummaryBlock {
      border-left-color: var(--pia-primary-border-hover);
      background: rgba(255, 255, 255, 0.82);
    }
    body[data-theme='deep_red'] .scopeOption:hover:enabled,
    body[data-theme='deep_orange'] .scopeOption:hover:enabled,
    body[data-theme='deep_yellow'] .scopeOption:hover:enabled,
    body[data-theme='deep_blue'] .scopeOption:hover:enabled,
    body[data-theme='deep_red'] .historyItem:hover:enabled,
    body[data-theme='deep_orange'] .historyItem:hover:enabled,
    body[data-theme='deep_yellow'] .historyItem:hover:enabled,
    body[data-theme='deep_blue'] .historyItem:hover:enabled,
    body[data-theme='deep_red'] .historyItem.selected,
    body[data-theme='deep_orange'] .historyItem.selected,
    body[data-theme='deep_yellow'] .historyItem.selected,
    body[data-theme='deep_blue'] .historyItem.selected {
      background: var(--accent-soft);
      border-color: var(--pia-primary-border-hover);
    }
    body[data-theme='deep_red'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='deep_orange'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='deep_yellow'] *::-webkit-scrollbar-thumb:hover,
    body[data-theme='deep_blue'] *::-webkit-scrollbar-thumb:hover {
      background: var(--pia-primary-border-hover);
    }
    #piaPageTheme {
      min-width: 180px;
    }
    .sourceStatusDot.active {
      background: var(--pia-success);
      border-color: var(--pia-success-border);
      box-shadow: 0 0 8px var(--pia-success), 0 0 0 1px rgba(12, 18, 26, 0.75);
    }
    #speechHoldButton.speechReady::after {
      background: var(--pia-ready);
      box-shadow: 0 0 0 1px rgba(9, 14, 20, 0.78), 0 0 8px var(--pia-ready-glow);
    }";
        }
   
    }
}
