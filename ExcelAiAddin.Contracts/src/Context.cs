/*
 * Data shapes for open workbooks, for the context gathered for a model call, and for the outcome
 * of one tool step. WorkbookInventory holds WorkbookProfile entries, each with its own sheets and
 * warnings. ContextBundle pairs an inventory with the sheets kept as relevant, plus notes on what
 * was compressed or left missing. Every list and nested object starts empty rather than null.
 */
using System.Collections.Generic;

namespace ExcelAiAddin.Contracts
{
    public sealed class WorkbookInventory
    {
        public List<WorkbookProfile> Workbooks { get; set; } = new List<WorkbookProfile>();
    }

    public sealed class WorkbookProfile
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        /// <summary>
        /// IsActive, IsSaved and IsReadOnly all default to false, so a profile whose flags were
        /// never filled in reads as an inactive, unsaved, writable workbook.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsSaved { get; set; }
        public bool IsReadOnly { get; set; }
        public List<SheetProfile> Sheets { get; set; } = new List<SheetProfile>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class ContextBundle
    {
        /// <summary>
        /// A bundle carries its own inventory, separate from the Inventory on WorkbookContext, and
        /// both default to empty.
        /// </summary>
        public WorkbookInventory Inventory { get; set; } = new WorkbookInventory();
        public List<SheetProfile> RelevantSheets { get; set; } = new List<SheetProfile>();
        public List<string> CompressionNotes { get; set; } = new List<string>();
        public List<string> MissingContext { get; set; } = new List<string>();
    }

    public sealed class ToolResult
    {
        public string StepId { get; set; }
        public string Action { get; set; }
        public bool Success { get; set; }
        public int RowsAffected { get; set; }
        /// <summary>
        /// Both counts default to zero, so a result that never sets them reads as touching no
        /// cells.
        /// </summary>
        public int ColumnsAffected { get; set; }
        public string Observation { get; set; }
        public string Error { get; set; }
        public string NextSuggestion { get; set; }
    }
}
