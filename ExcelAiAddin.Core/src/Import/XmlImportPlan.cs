/*
 * Data classes that describe an XML import: a plan holds its tables and warnings, and each table
 * holds its column names, a schema per column, and its rows as column-to-value dictionaries.
 * AddRow is the only method with logic; it grows a table's column list from the keys of each row
 * it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelAiAddin.Core.Import
{
    public sealed class XmlImportPlan
    {
        public string SourceFileName { get; set; } = string.Empty;
        public string SourceRootName { get; set; } = string.Empty;
        /// <summary>
        /// A null Tables list counts as zero tables, so a plan is multi-table only when it holds
        /// two or more tables.
        /// </summary>
        public bool IsMultiTable => (Tables?.Count ?? 0) > 1;
        public List<XmlImportTable> Tables { get; set; } = new List<XmlImportTable>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class XmlImportColumnSchema
    {
        public string ColumnName { get; set; } = string.Empty;
        /// <summary>
        /// A new schema starts as text: both types are "Text", the number format is Excel's text
        /// format "@", and ShouldKeepAsText is true, until something sets them otherwise.
        /// </summary>
        public string SuggestedType { get; set; } = "Text";
        public string FinalType { get; set; } = "Text";
        public string ExcelNumberFormat { get; set; } = "@";
        public string Reason { get; set; } = string.Empty;
        public double Confidence { get; set; }
        public bool ShouldKeepAsText { get; set; } = true;
        public int NonEmptyCount { get; set; }
        public int UniqueValueCount { get; set; }
        public List<string> SampleValues { get; set; } = new List<string>();
        public string AiSuggestedType { get; set; } = string.Empty;
        public double? AiConfidence { get; set; }
        public string AiReason { get; set; } = string.Empty;
    }

    public sealed class XmlImportTable
    {
        public string Name { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string ParentTableName { get; set; } = string.Empty;
        public string RelationshipKey { get; set; } = string.Empty;
        public List<string> Columns { get; set; } = new List<string>();
        public List<XmlImportColumnSchema> ColumnSchemas { get; set; } = new List<XmlImportColumnSchema>();
        /// <summary>
        /// Rows are not padded, so a row may lack keys for columns that only other rows supplied.
        /// </summary>
        public List<Dictionary<string, string>> Rows { get; set; } = new List<Dictionary<string, string>>();

        /// <summary>
        /// A null row is stored as an empty case-insensitive dictionary, so it still counts as a
        /// row.
        /// </summary>
        internal void AddRow(Dictionary<string, string> row)
        {
            row = row ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // New keys are appended in first-seen order and matched case-insensitively; if one row
            // has "Id" and a later row has "ID", Columns keeps only "Id". The row's own keys are
            // stored unchanged.
            foreach (var column in row.Keys)
            {
                if (!Columns.Any(existing => string.Equals(existing, column, StringComparison.OrdinalIgnoreCase)))
                {
                    Columns.Add(column);
                }
            }
            Rows.Add(row);
        }
    }
}
