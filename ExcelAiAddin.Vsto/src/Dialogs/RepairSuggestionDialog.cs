/*
 * Shows a read-only dialog after a run fails, listing suggested repair actions followed by the raw
 * error text. The constructor builds the text once. BuildRepairActions chooses one of two fixed
 * action lists, depending on whether IsNetworkOrTlsFailure finds a connection or certificate
 * marker in the error.
 */
using System;
using System.Windows.Forms;

namespace ExcelAiAddin.Vsto.Dialogs;

/// <summary>
/// 执行失败修复建议弹窗。
/// 用于在运行异常后给用户一个可执行的修复动作列表。
/// </summary>
public sealed partial class RepairSuggestionDialog : Form
{
    public RepairSuggestionDialog(string error)
    {
        InitializeComponent();

        // A null error becomes empty, which leaves the detail section blank and selects the
        // general, non-network action list.
        var safeError = error ?? string.Empty;
        _messageBox.Text =
            "执行失败。建议动作：\r\n"
            + BuildRepairActions(safeError)
            + "\r\n\r\n错误详情：\r\n"
            + safeError;
    }

    private static string BuildRepairActions(string errorDetail)
    {
        if (IsNetworkOrTlsFailure(errorDetail))
        {
            return
                "1. 先在“模型测试”页签验证当前 BaseUrl / Model / ApiKey 是否可连通。\r\n"
                + "2. 检查 Windows 时间是否准确，并更新系统根证书后重试。\r\n"
                + "3. 如在公司网络/代理环境下，确认代理与 HTTPS 证书链已被系统信任。\r\n"
                + "4. 若持续出现“身份验证失败/远程方关闭传输流”，请切换可直连网络后再测。";
        }

        return
            "1. 检查模型返回脚本是否包含禁用语句（网络/文件/子进程）。\r\n"
            + "2. 缩小操作范围，仅处理当前选区。\r\n"
            + "3. 先运行预览，再执行写入。\r\n"
            + "4. 如涉及跨工作簿，请先确认目标工作簿已打开。";
    }

    private static bool IsNetworkOrTlsFailure(string errorDetail)
    {
        if (string.IsNullOrWhiteSpace(errorDetail))
        {
            return false;
        }

        var markers = new[]
        {
            "HttpRequestException",
            "WebException",
            "基础连接已经关闭",
            "远程方已关闭传输流",
            "身份验证失败",
            "SSL",
            "TLS",
            "certificate",
            "证书"
        };

        foreach (var marker in markers)
        {
            // This is a case-insensitive substring match, so text such as "ssl" or "Certificate"
            // anywhere in the message counts. The first matching marker returns true.
            if (errorDetail.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
