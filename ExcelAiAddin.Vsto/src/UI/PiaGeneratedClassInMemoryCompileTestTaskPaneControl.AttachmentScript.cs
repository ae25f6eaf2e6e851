/*
 * Returns a JavaScript fragment, held in a C# verbatim string, that runs inside the task pane's
 * WebView2 page. The script handles the prompt-example panel and the attachment strip. It looks up
 * page elements by id and uses inert stub objects when an element is missing, so later property
 * writes and listener calls still run. Picked files are deduplicated, type-checked, size-limited
 * and hashed, then stored in two arrays that renderPiaImageAttachments draws and the submit
 * helpers serialize. Images over 2 MB are redrawn on a canvas as JPEG before they are stored.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using SystemDiagnostics = System.Diagnostics;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsTextBox = System.Windows.Forms.TextBox;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// Returns the same constant string on each call and reads no control state. The script
        /// expects promptBox, escapeHtml, updateButtons, busy, modelSelect and getModelOptionKey to
        /// already exist in the page scope it joins. Its limits are 3 images, 5 files and 5
        /// attachments in total. normalizePiaConfiguredFileMaxBytes turns a non-finite or
        /// non-positive value into 10 MB and clamps other values to 1–50 MB, so 0.5 MB becomes 1 MB
        /// and 80 MB becomes 50 MB. The base64 byte estimate subtracts padding: for example, an
        /// 8-character string ending in "==" gives 6 − 2 = 4 bytes.
        /// </summary>
        private static string BuildPiaImageAttachmentElementScript()
        {
            // Compression redraws the image up to ten times. Each pass shrinks the longest side
            // and lowers the JPEG quality: 1600/0.86, 1312/0.78, 1076/0.70, 882/0.62, 723/0.55,
            // then stays at 720/0.55. If the last result is still over 2 MB,
            // buildPiaImageAttachment rejects it. An oversized non-image file is kept and marked
            // localOnly only when its name or MIME type marks it as a spreadsheet, CSV, text, XML
            // or Word file. With the 10 MB limit, a 12 MB .xlsx is kept, but a 12 MB .pdf is
            // dropped. Duplicates are filtered twice: first by name|size|type|lastModified, and
            // after building by sha256, or by name|size|mime when no hash is available.
            return @"
    const piaImageAttachmentStrip = document.getElementById('piaImageAttachmentStrip') || { hidden: true, innerHTML: '', addEventListener: function(){} };
    const piaImageFileInput = document.getElementById('piaImageFileInput') || { value: '', files: [], click: function(){}, addEventListener: function(){} };
    const piaChooseImageButton = document.getElementById('piaChooseImage') || { disabled: false, addEventListener: function(){}, title: '' };
    const piaPromptComposer = document.getElementById('piaPromptComposer') || { addEventListener: function(){}, classList: { add: function(){}, remove: function(){} } };
    const piaPromptExampleToggle = document.getElementById('piaPromptExampleToggle') || { disabled: false, addEventListener: function(){}, setAttribute: function(){}, contains: function(){ return false; } };
    const piaPromptExamplesPanel = document.getElementById('piaPromptExamplesPanel') || { hidden: true, innerHTML: '', addEventListener: function(){}, contains: function(){ return false; } };
    const piaImageLightbox = document.getElementById('piaImageLightbox') || { hidden: true, addEventListener: function(){}, contains: function(){ return false; } };
    const piaImageLightboxImage = document.getElementById('piaImageLightboxImage') || { src: '', alt: '' };
    const piaImageLightboxClose = document.getElementById('piaImageLightboxClose') || { addEventListener: function(){} };
    const piaImageMaxCount = 3;
    const piaImageMaxBytes = 2 * 1024 * 1024;
    const piaFileMaxCount = 5;
    let piaFileMaxBytes = 10 * 1024 * 1024;
    const piaAttachmentMaxCount = 5;
    let piaImageAttachments = [];
    let piaFileAttachments = [];
    const piaSubmittedImagePreviewByKey = new Map();
    const piaPromptExampleGroups = [
      {
        key: 'common',
        label: '常用',
        items: [
          '在当前工作表中，将选中区域的空白单元格填充为 0，并保持原有格式。',
          '在当前工作表中，将第 1 行作为标题行设置为加粗和浅蓝底色。',
          '根据“订单明细”表，按客户名称汇总订单金额，并生成“客户销售汇总”新表。',
          '检查“订单明细”表中的负数数量、空客户名称和异常订单金额，并在备注列标记原因。'
        ]
      },
      {
        key: 'clean',
        label: '数据清洗',
        items: [
          '清洗“订单明细”表中的下单日期、订单金额和手机号格式，并输出到“清洗结果_订单明细”。',
          '去除“客户档案”表中客户名称、城市、区域字段前后的空格和不可见字符。',
          '在“订单明细”表中标记重复订单编号，保留原始记录，并新增“重复标记”列。',
          '扫描当前工作表的空值、重复值、文本数字和日期异常，并生成“数据质量报告”工作表。'
        ]
      },
      {
        key: 'import',
        label: '文件导入',
        items: [
          '将附件 Excel 文件中的“销售明细”工作表导入到当前工作簿的新工作表中。',
          '合并多个 CSV 附件中的订单数据，并生成“CSV订单汇总”工作表。',
          '将 Word 附件中的第一个表格导入到当前 Excel，并命名为“Word表格导入”。',
          '将 Excel 附件中的所有工作表导入当前工作簿，工作表名称前加“导入_”。'
        ]
      },
      {
        key: 'chart',
        label: '图表分析',
        items: [
          '根据“订单明细”表的下单日期和订单金额，生成按月份统计的销售趋势图。',
          '根据“订单明细”表，按客户名称汇总销售额，并按金额从高到低排序。',
          '基于“产品库”和“订单明细”表，生成产品类别销售分析报告并列出关键发现。',
          '对比“目标设定”和“订单明细”表，找出完成率最高和最低的销售人员。'
        ]
      }
    ];
    let piaPromptExampleActiveGroup = 'common';
    let piaPromptExamplesOpen = false;

    function getPiaPromptExampleGroup(key) {
      return piaPromptExampleGroups.find(group => group.key === key) || piaPromptExampleGroups[0];
    }

    function renderPiaPromptExamplesPanel() {
      const group = getPiaPromptExampleGroup(piaPromptExampleActiveGroup);
      piaPromptExampleActiveGroup = group.key;
      const tabs = piaPromptExampleGroups.map(item => {
        const active = item.key === group.key ? ' active' : '';
        return `<button class='piaPromptExampleTab${active}' type='button' data-prompt-example-tab='${escapeHtml(item.key)}'>${escapeHtml(item.label)}</button>`;
      }).join('');
      const examples = group.items.map(item =>
        `<button class='piaPromptExampleItem' type='button' data-prompt-example-text='${escapeHtml(item)}'>${escapeHtml(item)}</button>`
      ).join('');
      piaPromptExamplesPanel.innerHTML = `<div class='piaPromptExampleTabs'>${tabs}</div>
        <div class='piaPromptExampleList'>${examples}</div>
        <div class='piaPromptExampleFooter'><button class='piaPromptExampleClose' type='button' data-prompt-example-close='true'>关闭</button></div>`;
    }

    function togglePiaPromptExamplesPanel(open) {
      const nextOpen = typeof open === 'boolean' ? open : !piaPromptExamplesOpen;
      piaPromptExamplesOpen = !!nextOpen;
      if (piaPromptExamplesOpen) {
        renderPiaPromptExamplesPanel();
      }
      piaPromptExamplesPanel.hidden = !piaPromptExamplesOpen;
      piaPromptExampleToggle.setAttribute('aria-expanded', piaPromptExamplesOpen ? 'true' : 'false');
    }

    function insertPiaPromptExample(text) {
      const value = String(text || '').trim();
      if (!value) {
        return;
      }
      const current = String(promptBox.value || '');
      if (!current.trim()) {
        promptBox.value = value;
      } else {
        const start = typeof promptBox.selectionStart === 'number' ? promptBox.selectionStart : current.length;
        const end = typeof promptBox.selectionEnd === 'number' ? promptBox.selectionEnd : start;
        const before = current.slice(0, start);
        const after = current.slice(end);
        const prefix = before && !/\s$/.test(before) ? '\n' : '';
        const suffix = after && !/^\s/.test(after) ? '\n' : '';
        const nextValue = before + prefix + value + suffix + after;
        promptBox.value = nextValue;
        const cursor = (before + prefix + value).length;
        if (typeof promptBox.setSelectionRange === 'function') {
          promptBox.setSelectionRange(cursor, cursor);
        }
      }
      togglePiaPromptExamplesPanel(false);
      promptBox.focus();
      updateButtons();
    }

    function normalizePiaConfiguredFileMaxBytes(value) {
      const parsed = Number(value || 0);
      if (!Number.isFinite(parsed) || parsed <= 0) {
        return 10 * 1024 * 1024;
      }
      return Math.max(1024 * 1024, Math.min(50 * 1024 * 1024, Math.floor(parsed)));
    }

    function getPiaImageAttachmentCount() {
      return piaImageAttachments.length + piaFileAttachments.length;
    }

    function getPiaImageAttachmentsForSubmit() {
      return piaImageAttachments.map(item => {
        cachePiaSubmittedImagePreview(item);
        return {
          id: item.id,
          fileName: item.fileName,
          mimeType: item.mimeType,
          dataBase64: item.dataBase64,
          sizeBytes: item.sizeBytes,
          source: item.source,
          sha256: item.sha256 || ''
        };
      });
    }

    function getPiaFileAttachmentsForSubmit() {
      return piaFileAttachments.map(item => ({
        id: item.id,
        fileName: item.fileName,
        mimeType: item.mimeType,
        kind: item.kind || '',
        dataBase64: item.dataBase64 || '',
        extractedText: item.extractedText || '',
        sizeBytes: item.sizeBytes,
        source: item.source,
        sha256: item.sha256 || '',
        localOnly: !!item.localOnly
      }));
    }

    function clearPiaImageAttachments() {
      piaImageAttachments = [];
      piaFileAttachments = [];
      renderPiaImageAttachments();
    }

    function buildPiaImageDataUri(image) {
      if (!image) {
        return '';
      }
      const cachedPreviewUrl = getPiaSubmittedImagePreview(image);
      if (cachedPreviewUrl) {
        return cachedPreviewUrl;
      }
      const previewUrl = String(image.previewUrl || '');
      if (previewUrl) {
        return previewUrl;
      }
      const mimeType = String(image.mimeType || image.MimeType || 'image/png');
      const base64 = String(image.dataBase64 || image.base64Data || image.Base64Data || '');
      return base64 ? cachePiaSubmittedImagePreview(Object.assign({}, image, { dataBase64: base64, mimeType: mimeType })) : '';
    }

    function openPiaImageLightbox(src, title) {
      const imageSrc = String(src || '');
      if (!imageSrc) {
        return;
      }
      piaImageLightboxImage.src = imageSrc;
      piaImageLightboxImage.alt = String(title || '');
      piaImageLightbox.hidden = false;
    }

    function closePiaImageLightbox() {
      piaImageLightbox.hidden = true;
      piaImageLightboxImage.src = '';
      piaImageLightboxImage.alt = '';
    }

    function normalizePiaLogImages(item) {
      const images = item && (item.imageAttachments || item.ImageAttachments);
      return Array.isArray(images) ? images : [];
    }

    function renderPiaLogImages(item, logIndex) {
      const images = normalizePiaLogImages(item).filter(image => !!buildPiaImageDataUri(image));
      if (images.length === 0) {
        return '';
      }
      return `<div class='piaLogImageStrip'>${images.map((image, imageIndex) => {
        const src = buildPiaImageDataUri(image);
        const name = String(image.fileName || image.FileName || 'image');
        const mime = String(image.mimeType || image.MimeType || '');
        const size = String(image.sizeBytes || image.SizeBytes || '');
        const title = [name, mime, size ? (size + ' bytes') : ''].filter(Boolean).join('\n');
        return `<div class='piaLogImageItem'>
          <button class='piaLogImageButton' type='button' data-log-index='${logIndex}' data-log-image-index='${imageIndex}' title='${escapeHtml(title)}' aria-label='查看图片'>
            <img alt='' src='${escapeHtml(src)}' />
          </button>
        </div>`;
      }).join('')}</div>`;
    }

    function normalizePiaLogFiles(item) {
      const files = item && (item.fileAttachments || item.FileAttachments);
      return Array.isArray(files) ? files : [];
    }

    function renderPiaLogFiles(item) {
      const files = normalizePiaLogFiles(item);
      if (files.length === 0) {
        return '';
      }
      return `<div class='piaLogAttachmentStrip'>${files.map(file => {
        const name = String(file.fileName || file.FileName || 'attachment');
        const mime = String(file.mimeType || file.MimeType || '');
        const sizeBytes = Number(file.sizeBytes || file.SizeBytes || 0);
        const shortHash = String(file.sha256 || file.Sha256 || '').slice(0, 12);
        const title = [name, mime, sizeBytes ? (sizeBytes + ' bytes') : '', shortHash ? ('sha256=' + shortHash) : ''].filter(Boolean).join('\n');
        return `<div class='piaLogFileItem' title='${escapeHtml(title)}'>
          <span class='piaFileAttachmentIcon'>${escapeHtml(getPiaFileBadgeText(file))}</span>
          <span class='piaFileAttachmentText'>
            <span class='piaFileAttachmentName'>${escapeHtml(name)}</span>
            <span class='piaFileAttachmentMeta'>${escapeHtml(formatPiaAttachmentSize(sizeBytes))}</span>
          </span>
        </div>`;
      }).join('')}</div>`;
    }

    function isSupportedPiaImageMime(mimeType) {
      const normalized = String(mimeType || '').toLowerCase();
      return normalized === 'image/png' || normalized === 'image/jpeg' || normalized === 'image/jpg' || normalized === 'image/webp';
    }

    function normalizePiaImageMime(mimeType) {
      const normalized = String(mimeType || '').toLowerCase();
      return normalized === 'image/jpg' ? 'image/jpeg' : normalized;
    }

    function normalizePiaFileMime(mimeType, fileName) {
      const normalized = String(mimeType || '').toLowerCase();
      if (normalized) {
        return normalized === 'image/jpg' ? 'image/jpeg' : normalized;
      }
      const name = String(fileName || '').toLowerCase();
      if (name.endsWith('.txt') || name.endsWith('.md')) return 'text/plain';
      if (name.endsWith('.csv')) return 'text/csv';
      if (name.endsWith('.json')) return 'application/json';
      if (name.endsWith('.xml')) return 'application/xml';
      if (name.endsWith('.png')) return 'image/png';
      if (name.endsWith('.jpg') || name.endsWith('.jpeg')) return 'image/jpeg';
      if (name.endsWith('.webp')) return 'image/webp';
      if (name.endsWith('.docx')) return 'application/vnd.openxmlformats-officedocument.wordprocessingml.document';
      if (name.endsWith('.xlsx')) return 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet';
      if (name.endsWith('.xls')) return 'application/vnd.ms-excel';
      if (name.endsWith('.xlsm')) return 'application/vnd.ms-excel.sheet.macroenabled.12';
      if (name.endsWith('.pdf')) return 'application/pdf';
      return 'application/octet-stream';
    }

    function isSupportedPiaFile(file) {
      if (!file) {
        return false;
      }
      if (isSupportedPiaImageMime(normalizePiaFileMime(file.type, file.name))) {
        return true;
      }
      const name = String(file.name || '').toLowerCase();
      const mime = normalizePiaFileMime(file.type, file.name);
      return mime.startsWith('text/') ||
        mime === 'application/json' ||
        mime === 'application/xml' ||
        mime === 'application/pdf' ||
        mime === 'application/vnd.openxmlformats-officedocument.wordprocessingml.document' ||
        mime === 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet' ||
        name.endsWith('.txt') ||
        name.endsWith('.md') ||
        name.endsWith('.csv') ||
        name.endsWith('.xls') ||
        name.endsWith('.xlsm') ||
        name.endsWith('.json') ||
        name.endsWith('.xml') ||
        name.endsWith('.docx') ||
        name.endsWith('.xlsx') ||
        name.endsWith('.pdf');
    }

    function getPiaRawFileKey(file) {
      if (!file) {
        return '';
      }
      return [
        String(file.name || '').toLowerCase(),
        String(file.size || 0),
        String(file.type || '').toLowerCase(),
        String(file.lastModified || 0)
      ].join('|');
    }

    function dedupePiaRawFiles(files) {
      const seen = new Set();
      const result = [];
      Array.from(files || []).forEach(file => {
        if (!isSupportedPiaFile(file)) {
          return;
        }
        const key = getPiaRawFileKey(file);
        if (key && seen.has(key)) {
          return;
        }
        if (key) {
          seen.add(key);
        }
        result.push(file);
      });
      return result;
    }

    function getPiaAttachmentKey(item) {
      if (!item) {
        return '';
      }
      const hash = String(item.sha256 || item.Sha256 || '').toLowerCase();
      if (hash) {
        return 'sha256|' + hash;
      }
      return [
        String(item.fileName || item.FileName || '').toLowerCase(),
        String(item.sizeBytes || item.SizeBytes || 0),
        String(item.mimeType || item.MimeType || '').toLowerCase()
      ].join('|');
    }

    function hasPiaAttachmentKey(key) {
      if (!key) {
        return false;
      }
      return piaImageAttachments.some(item => getPiaAttachmentKey(item) === key) ||
        piaFileAttachments.some(item => getPiaAttachmentKey(item) === key);
    }

    function isPiaLocalImportPromptText(prompt) {
      const text = String(prompt || '').trim().toLowerCase();
      if (!text) return false;
      const hasAction = ['导入', '导出到', '写入', '写到', '复制到', '放到', '加载', '读取文件到', '插入到', 'import', 'load', 'insert']
        .some(token => text.indexOf(token.toLowerCase()) >= 0);
      const hasTarget = ['文件', '附件', '当前excel', '当前 excel', '当前工作簿', '工作簿', '工作表', '新表', '表格', 'excel', 'workbook', 'worksheet', 'sheet']
        .some(token => text.indexOf(token.toLowerCase()) >= 0);
      return hasAction && hasTarget;
    }

    function isPiaLocalImportableAttachmentInfo(fileName, mimeType) {
      const name = String(fileName || '').toLowerCase();
      const mime = normalizePiaFileMime(mimeType, fileName);
      return name.endsWith('.xlsx') || name.endsWith('.xls') || name.endsWith('.xlsm') ||
        name.endsWith('.csv') || name.endsWith('.txt') || name.endsWith('.xml') || name.endsWith('.docx') || name.endsWith('.doc') ||
        mime === 'text/csv' ||
        mime === 'text/plain' ||
        mime === 'application/xml' ||
        mime === 'text/xml' ||
        mime === 'application/x-xml' ||
        mime === 'application/vnd.ms-excel' ||
        mime === 'application/vnd.ms-excel.sheet.macroenabled.12' ||
        mime === 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet' ||
        mime === 'application/vnd.openxmlformats-officedocument.wordprocessingml.document';
    }

    function shouldUsePiaLocalFileImport(prompt, files) {
      const list = Array.isArray(files) ? files : [];
      return isPiaLocalImportPromptText(prompt) &&
        list.some(item => isPiaLocalImportableAttachmentInfo(item && item.fileName, item && item.mimeType));
    }

    function resolvePiaFileKind(fileName, mimeType) {
      const name = String(fileName || '').toLowerCase();
      const mime = normalizePiaFileMime(mimeType, fileName);
      if (name.endsWith('.xlsx') || name.endsWith('.xls') || name.endsWith('.xlsm') || name.endsWith('.csv') || mime.indexOf('spreadsheet') >= 0 || mime === 'text/csv' || mime === 'application/vnd.ms-excel') return 'spreadsheet';
      if (name.endsWith('.docx') || name.endsWith('.doc') || mime.indexOf('wordprocessingml') >= 0) return 'document';
      if (name.endsWith('.pdf') || mime === 'application/pdf') return 'pdf';
      if (name.endsWith('.txt') || name.endsWith('.md') || mime.startsWith('text/') || mime.indexOf('json') >= 0 || mime.indexOf('xml') >= 0) return 'text';
      return 'unknown';
    }

    function piaAttachmentByteLengthFromBase64(base64) {
      return piaImageByteLengthFromBase64(base64);
    }

    function piaImageByteLengthFromBase64(base64) {
      const text = String(base64 || '');
      if (!text) {
        return 0;
      }
      const padding = text.endsWith('==') ? 2 : (text.endsWith('=') ? 1 : 0);
      return Math.max(0, Math.floor(text.length * 3 / 4) - padding);
    }

    function piaImageDataUrlToBase64(dataUrl) {
      const value = String(dataUrl || '');
      const comma = value.indexOf(',');
      return comma >= 0 ? value.slice(comma + 1) : value;
    }

    function piaBase64ToBytes(base64) {
      const binary = atob(base64 || '');
      const bytes = new Uint8Array(binary.length);
      for (let i = 0; i < binary.length; i += 1) {
        bytes[i] = binary.charCodeAt(i);
      }
      return bytes;
    }

    function getPiaImageCacheKeys(image) {
      if (!image) {
        return [];
      }
      return [
        String(image.id || image.Id || '').trim(),
        String(image.sha256 || image.Sha256 || '').trim(),
        [image.fileName || image.FileName || '', image.sizeBytes || image.SizeBytes || '', image.mimeType || image.MimeType || ''].join('|')
      ].filter(Boolean);
    }

    function getPiaSubmittedImagePreview(image) {
      const keys = getPiaImageCacheKeys(image);
      for (let i = 0; i < keys.length; i += 1) {
        const cached = piaSubmittedImagePreviewByKey.get(keys[i]);
        if (cached) {
          return cached;
        }
      }
      return '';
    }

    function createPiaImageObjectUrl(base64, mimeType) {
      try {
        if (!window.URL || !URL.createObjectURL) {
          return '';
        }
        const bytes = piaBase64ToBytes(base64);
        const blob = new Blob([bytes], { type: mimeType || 'image/png' });
        return URL.createObjectURL(blob);
      } catch (_) {
        return '';
      }
    }

    function cachePiaSubmittedImagePreview(image) {
      if (!image) {
        return '';
      }
      const existing = getPiaSubmittedImagePreview(image);
      if (existing) {
        return existing;
      }
      const mimeType = String(image.mimeType || image.MimeType || 'image/png');
      const base64 = String(image.dataBase64 || image.base64Data || image.Base64Data || '');
      const previewUrl = String(image.previewUrl || '');
      const objectUrl = base64 ? createPiaImageObjectUrl(base64, mimeType) : '';
      const cachedUrl = objectUrl || previewUrl;
      if (!cachedUrl) {
        return '';
      }
      const keys = getPiaImageCacheKeys(image);
      keys.forEach(key => piaSubmittedImagePreviewByKey.set(key, cachedUrl));
      return cachedUrl;
    }

    async function sha256PiaImageBase64(base64) {
      try {
        if (!window.crypto || !window.crypto.subtle) {
          return '';
        }
        const hash = await window.crypto.subtle.digest('SHA-256', piaBase64ToBytes(base64));
        return Array.from(new Uint8Array(hash)).map(b => b.toString(16).padStart(2, '0')).join('');
      } catch (_) {
        return '';
      }
    }

    function readPiaImageFileAsDataUrl(file) {
      return new Promise((resolve, reject) => {
        const reader = new FileReader();
        reader.onerror = () => reject(reader.error || new Error('read failed'));
        reader.onload = () => resolve(String(reader.result || ''));
        reader.readAsDataURL(file);
      });
    }

    function loadPiaImage(dataUrl) {
      return new Promise((resolve, reject) => {
        const img = new Image();
        img.onload = () => resolve(img);
        img.onerror = () => reject(new Error('image load failed'));
        img.src = dataUrl;
      });
    }

    async function compressPiaImageFile(file) {
      const originalDataUrl = await readPiaImageFileAsDataUrl(file);
      const originalBase64 = piaImageDataUrlToBase64(originalDataUrl);
      const originalMime = normalizePiaImageMime(normalizePiaFileMime(file.type, file.name) || 'image/png');
      if (piaImageByteLengthFromBase64(originalBase64) <= piaImageMaxBytes) {
        return { dataBase64: originalBase64, mimeType: originalMime, previewUrl: originalDataUrl, sizeBytes: piaImageByteLengthFromBase64(originalBase64) };
      }

      const img = await loadPiaImage(originalDataUrl);
      const canvas = document.createElement('canvas');
      const ctx = canvas.getContext('2d');
      let maxSide = 1600;
      let quality = 0.86;
      let result = null;
      for (let attempt = 0; attempt < 10; attempt += 1) {
        const ratio = Math.min(1, maxSide / Math.max(img.width || 1, img.height || 1));
        canvas.width = Math.max(1, Math.round((img.width || 1) * ratio));
        canvas.height = Math.max(1, Math.round((img.height || 1) * ratio));
        ctx.clearRect(0, 0, canvas.width, canvas.height);
        ctx.drawImage(img, 0, 0, canvas.width, canvas.height);
        const dataUrl = canvas.toDataURL('image/jpeg', quality);
        const dataBase64 = piaImageDataUrlToBase64(dataUrl);
        const sizeBytes = piaImageByteLengthFromBase64(dataBase64);
        result = { dataBase64, mimeType: 'image/jpeg', previewUrl: dataUrl, sizeBytes };
        if (sizeBytes <= piaImageMaxBytes) {
          return result;
        }
        quality = Math.max(0.55, quality - 0.08);
        maxSide = Math.max(720, Math.round(maxSide * 0.82));
      }
      return result;
    }

    async function buildPiaImageAttachment(file, source) {
      if (!file || !isSupportedPiaImageMime(normalizePiaFileMime(file.type, file.name))) {
        return null;
      }
      const compressed = await compressPiaImageFile(file);
      if (!compressed || !compressed.dataBase64 || compressed.sizeBytes > piaImageMaxBytes) {
        return null;
      }
      const hash = await sha256PiaImageBase64(compressed.dataBase64);
      return {
        id: 'img_' + Date.now().toString(36) + '_' + Math.random().toString(36).slice(2, 8),
        fileName: file.name || ('clipboard-' + (piaImageAttachments.length + 1) + '.jpg'),
        mimeType: compressed.mimeType,
        dataBase64: compressed.dataBase64,
        sizeBytes: compressed.sizeBytes,
        source: source || '',
        sha256: hash,
        previewUrl: compressed.previewUrl
      };
    }

    function readPiaFileAsDataUrl(file) {
      return new Promise((resolve, reject) => {
        const reader = new FileReader();
        reader.onerror = () => reject(reader.error || new Error('read failed'));
        reader.onload = () => resolve(String(reader.result || ''));
        reader.readAsDataURL(file);
      });
    }

    function readPiaFileAsText(file) {
      return new Promise(resolve => {
        try {
          const reader = new FileReader();
          reader.onerror = () => resolve('');
          reader.onload = () => resolve(String(reader.result || ''));
          reader.readAsText(file);
        } catch (_) {
          resolve('');
        }
      });
    }

    async function buildPiaFileAttachment(file, source) {
      if (!file || !isSupportedPiaFile(file) || isSupportedPiaImageMime(file.type)) {
        return null;
      }
      const mimeType = normalizePiaFileMime(file.type, file.name);
      const kind = resolvePiaFileKind(file.name, mimeType);
      const localImportable = isPiaLocalImportableAttachmentInfo(file.name, mimeType);
      if (file.size > piaFileMaxBytes && !localImportable) {
        return null;
      }
      const dataUrl = await readPiaFileAsDataUrl(file);
      const dataBase64 = piaImageDataUrlToBase64(dataUrl);
      const sizeBytes = file.size || piaAttachmentByteLengthFromBase64(dataBase64);
      const localOnly = sizeBytes > piaFileMaxBytes && localImportable;
      if (sizeBytes > piaFileMaxBytes && !localOnly) {
        return null;
      }
      let extractedText = '';
      if (kind === 'text' || (kind === 'spreadsheet' && mimeType === 'text/csv')) {
        extractedText = await readPiaFileAsText(file);
      }
      const hash = await sha256PiaImageBase64(dataBase64);
      return {
        id: 'file_' + Date.now().toString(36) + '_' + Math.random().toString(36).slice(2, 8),
        fileName: file.name || ('attachment-' + (piaFileAttachments.length + 1)),
        mimeType,
        kind,
        dataBase64,
        extractedText,
        sizeBytes,
        source: source || '',
        sha256: hash,
        localOnly
      };
    }

    function formatPiaAttachmentSize(sizeBytes) {
      const size = Number(sizeBytes || 0);
      if (size >= 1024 * 1024) {
        return (size / 1024 / 1024).toFixed(1) + ' MB';
      }
      if (size >= 1024) {
        return Math.round(size / 1024) + ' KB';
      }
      return size + ' B';
    }

    function getPiaFileBadgeText(item) {
      const kind = String(item && item.kind || '').toUpperCase();
      if (kind === 'SPREADSHEET') return 'XLS';
      if (kind === 'DOCUMENT') return 'DOC';
      if (kind === 'PDF') return 'PDF';
      if (kind === 'TEXT') return 'TXT';
      return 'FILE';
    }

    function buildPiaModelCapabilityPrefix(option) {
      return '';
    }

    function buildPiaModelCapabilityTitle(option) {
      if (!option) {
        return '模型选择';
      }
      const lines = [];
      if (option.supportsImageInput) {
        lines.push('支持图片输入');
      }
      if (option.supportsNativeFileInput) {
        lines.push('支持文件输入');
      }
      return lines.join('\n');
    }

    function buildPiaModelCapabilitySuffix(option) {
      return '';
    }

    function updatePiaModelCapabilityStatus(option) {
      return;
    }

    function getCurrentPiaModelOption() {
      const options = Array.isArray(window.__piaModelOptions) ? window.__piaModelOptions : [];
      const selectedKey = String(modelSelect.value || '');
      return options.find(option => getModelOptionKey(option) === selectedKey) || null;
    }

    function doesCurrentPiaModelSupportImageInput() {
      const option = getCurrentPiaModelOption();
      return !!(option && option.supportsImageInput);
    }

    function doesCurrentPiaModelSupportNativeFileInput() {
      const option = getCurrentPiaModelOption();
      return !!(option && option.supportsNativeFileInput);
    }

    function renderPiaImageAttachments() {
      piaImageAttachmentStrip.hidden = piaImageAttachments.length === 0 && piaFileAttachments.length === 0;
      const imageHtml = piaImageAttachments.map(item => {
        const shortHash = item.sha256 ? item.sha256.slice(0, 12) : '';
        const title = [item.fileName, item.mimeType, item.sizeBytes + ' bytes', shortHash ? ('sha256=' + shortHash) : ''].filter(Boolean).join('\n');
        return `<div class='piaImageAttachmentItem' title='${escapeHtml(title)}'>
          <button class='piaImageAttachmentPreview' type='button' data-image-zoom-id='${escapeHtml(item.id)}' title='查看图片' aria-label='查看图片'>
            <img alt='' src='${item.previewUrl}' />
          </button>
          <button class='piaImageAttachmentRemove' type='button' data-image-id='${escapeHtml(item.id)}' title='删除图片' aria-label='删除图片'>×</button>
        </div>`;
      }).join('');
      const fileHtml = piaFileAttachments.map(item => {
        const shortHash = item.sha256 ? item.sha256.slice(0, 12) : '';
        const title = [item.fileName, item.mimeType, item.sizeBytes + ' bytes', shortHash ? ('sha256=' + shortHash) : ''].filter(Boolean).join('\n');
        const localOnlyTag = item.localOnly ? `<span class='piaFileAttachmentMeta'>本地导入</span>` : '';
        return `<div class='piaImageAttachmentItem file' title='${escapeHtml(title)}'>
          <span class='piaFileAttachmentIcon'>${escapeHtml(getPiaFileBadgeText(item))}</span>
          <span class='piaFileAttachmentText'>
            <span class='piaFileAttachmentName'>${escapeHtml(item.fileName || 'attachment')}</span>
            <span class='piaFileAttachmentMeta'>${escapeHtml(formatPiaAttachmentSize(item.sizeBytes))}</span>
            ${localOnlyTag}
          </span>
          <button class='piaImageAttachmentRemove' type='button' data-file-id='${escapeHtml(item.id)}' title='删除附件' aria-label='删除附件'>×</button>
        </div>`;
      }).join('');
      piaImageAttachmentStrip.innerHTML = imageHtml + fileHtml;
      piaChooseImageButton.disabled = busy || getPiaImageAttachmentCount() >= piaAttachmentMaxCount;
      if (typeof updateButtons === 'function') {
        updateButtons();
      }
    }

    async function addPiaImageFiles(files, source) {
      const selected = Array.from(files || []).filter(file => isSupportedPiaImageMime(file && file.type));
      for (const file of selected) {
        if (piaImageAttachments.length >= piaImageMaxCount || getPiaImageAttachmentCount() >= piaAttachmentMaxCount) {
          break;
        }
        const attachment = await buildPiaImageAttachment(file, source);
        if (attachment) {
          piaImageAttachments.push(attachment);
          renderPiaImageAttachments();
        }
      }
      renderPiaImageAttachments();
    }

    async function addPiaAttachmentFiles(files, source) {
      const selected = dedupePiaRawFiles(files);
      for (const file of selected) {
        if (getPiaImageAttachmentCount() >= piaAttachmentMaxCount) {
          break;
        }
        if (isSupportedPiaImageMime(normalizePiaFileMime(file && file.type, file && file.name))) {
          if (piaImageAttachments.length < piaImageMaxCount) {
            const imageAttachment = await buildPiaImageAttachment(file, source);
            if (imageAttachment) {
              const imageKey = getPiaAttachmentKey(imageAttachment);
              if (hasPiaAttachmentKey(imageKey)) {
                continue;
              }
              piaImageAttachments.push(imageAttachment);
              renderPiaImageAttachments();
            }
          }
          continue;
        }
        if (piaFileAttachments.length >= piaFileMaxCount) {
          break;
        }
        const fileAttachment = await buildPiaFileAttachment(file, source);
        if (fileAttachment) {
          const fileKey = getPiaAttachmentKey(fileAttachment);
          if (hasPiaAttachmentKey(fileKey)) {
            continue;
          }
          piaFileAttachments.push(fileAttachment);
          renderPiaImageAttachments();
        }
      }
      renderPiaImageAttachments();
    }";
        }
    }
}
