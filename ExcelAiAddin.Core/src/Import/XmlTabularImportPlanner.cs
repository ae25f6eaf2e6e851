/*
 * Turns an XML byte payload into a plan of one or more flat tables, with an inferred type for each
 * column, ready to be written to worksheets. Plan loads the document and gives every element a
 * slash path of local names. It then picks table paths: repeated complex siblings, plus single
 * elements that hold scalar data and sit outside any table. A depth-first walk emits one row per
 * table element, flattening non-table descendants into relative-path columns and linking each row
 * to its nearest table ancestor by row id. When nothing yields rows, a single Path/Attribute/Value
 * table is built instead. Column schemas are inferred last, once all rows exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ExcelAiAddin.Core.Import
{
    /// <summary>
    /// Keeps no instance state: every helper is static, and the path and table maps are passed in
    /// per Plan call, so one instance can serve repeated calls.
    /// </summary>
    public sealed class XmlTabularImportPlanner
    {
        /// <summary>
        /// Four bookkeeping columns placed first in every detected table. Inference treats the row
        /// id, parent row id and path columns as identifiers and the index column as an integer.
        /// </summary>
        private const string RowIdColumn = "_xml_row_id";
        private const string ParentRowIdColumn = "_xml_parent_row_id";
        private const string PathColumn = "_xml_path";
        private const string IndexColumn = "_xml_index";

        public XmlImportPlan Plan(byte[] bytes, string fileName)
        {
            // Null or empty input is rejected with InvalidDataException before any parsing;
            // malformed XML surfaces as the XmlException raised while loading.
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidDataException("XML 内容为空。");
            }

            XDocument document = LoadDocument(bytes);
            if (document.Root == null)
            {
                throw new InvalidDataException("XML 未包含根节点。");
            }

            var plan = new XmlImportPlan
            {
                SourceFileName = fileName ?? string.Empty,
                SourceRootName = document.Root.Name.LocalName ?? string.Empty
            };
            // Paths are built once and shared by detection, table creation and row building, so
            // every step sees the same path string for the same element.
            Dictionary<XElement, string> paths = BuildElementPaths(document.Root);
            List<string> tablePaths = DetectTablePaths(document.Root, paths);

            // A document with no candidate tables goes straight to the fallback table, e.g. a root
            // holding only leaf elements that each appear once.
            if (tablePaths.Count == 0)
            {
                BuildFallbackPathValueTable(document.Root, paths, plan);
                ApplyColumnSchemas(plan);
                return plan;
            }

            Dictionary<string, XmlImportTable> tableByPath = CreateTables(tablePaths, document.Root, paths);
            // Starts with no parent, so rows of top-level tables get an empty parent row id.
            TraverseAndBuildRows(document.Root, paths, tableByPath, null, null);

            // Only tables that received at least one row are kept, in the order given by
            // tablePaths.
            plan.Tables = tablePaths
                .Select(path => tableByPath[path])
                .Where(table => table.Rows.Count > 0)
                .ToList();

            // If no table got rows, the plan falls back as when nothing was detected. The fallback
            // adds its own plan warnings, so AddPlanWarnings is not called again on this path.
            if (plan.Tables.Count == 0)
            {
                BuildFallbackPathValueTable(document.Root, paths, plan);
                ApplyColumnSchemas(plan);
                return plan;
            }

            AddPlanWarnings(plan);
            ApplyColumnSchemas(plan);
            return plan;
        }

        /// <summary>
        /// DTD processing is prohibited, so input with a DOCTYPE fails with an XmlException instead
        /// of loading. With no resolver nothing external is fetched. Comments and processing
        /// instructions never reach the tree, so they add no text nodes.
        /// </summary>
        private static XDocument LoadDocument(byte[] bytes)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };

            using (var stream = new MemoryStream(bytes))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader, LoadOptions.None);
            }
        }

        /// <summary>
        /// Maps each element to '/' plus the local names from the root down, e.g.
        /// &lt;a&gt;&lt;b/&gt;&lt;b/&gt;&lt;/a&gt; gives '/a', and '/a/b' for both b elements.
        /// Namespaces are dropped, so same-named elements in different namespaces share a path.
        /// </summary>
        private static Dictionary<XElement, string> BuildElementPaths(XElement root)
        {
            var paths = new Dictionary<XElement, string>();
            AssignPath(root, "/" + root.Name.LocalName, paths);
            return paths;
        }

        private static void AssignPath(XElement element, string path, Dictionary<XElement, string> paths)
        {
            paths[element] = path;
            foreach (XElement child in element.Elements())
            {
                AssignPath(child, path + "/" + child.Name.LocalName, paths);
            }
        }

        /// <summary>
        /// Picks the element paths that become tables in two passes over one shared set, then
        /// reorders them by first appearance in the document. Comparison ignores case, so '/a/Item'
        /// and '/a/item' count as one table. The root is never a candidate because only descendants
        /// are scanned.
        /// </summary>
        private static List<string> DetectTablePaths(
            XElement root,
            Dictionary<XElement, string> paths)
        {
            var tablePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<string>();

            // First pass, per parent: a local name occurring more than once among the children
            // (ignoring case) marks a table when at least one of those siblings has attributes or
            // child elements and holds an attribute or text somewhere inside. Repeated plain
            // leaves such as <tag>x</tag><tag>y</tag> do not qualify.
            foreach (IGrouping<XElement, XElement> parentGroup in root.Descendants().GroupBy(element => element.Parent))
            {
                foreach (IGrouping<string, XElement> nameGroup in parentGroup.GroupBy(
                    element => element.Name.LocalName,
                    StringComparer.OrdinalIgnoreCase))
                {
                    List<XElement> siblings = nameGroup.ToList();
                    if (siblings.Count <= 1)
                    {
                        continue;
                    }

                    if (siblings.Any(IsComplexElementWithScalarData))
                    {
                        AddTablePath(paths[siblings[0]], tablePaths, ordered);
                    }
                }
            }

            // Second pass, in document order: an element with child elements and some data becomes
            // a table by itself unless its path is already a table, an ancestor is already a table
            // (its data then flattens into that ancestor's row), or it only wraps tables below and
            // has no scalar data of its own. Parents are visited before children, so a promoted
            // element also blocks its descendants.
            foreach (XElement element in root.Descendants())
            {
                string path = paths[element];
                if (tablePaths.Contains(path) || !IsSingletonTableCandidate(element))
                {
                    continue;
                }

                bool hasTableAncestor = element.Ancestors().Any(
                    ancestor => paths.ContainsKey(ancestor) && tablePaths.Contains(paths[ancestor]));
                if (hasTableAncestor)
                {
                    continue;
                }

                // E.g. <orders> holding several <order> children: orders has a table below it and
                // no attributes, direct text or leaf children, so it stays a plain container.
                bool hasTableDescendant = element.Descendants().Any(
                    descendant => paths.ContainsKey(descendant) && tablePaths.Contains(paths[descendant]));
                if (hasTableDescendant && !HasOwnScalarData(element))
                {
                    continue;
                }

                AddTablePath(path, tablePaths, ordered);
            }

            // Rebuilds the list by first document appearance, so a path promoted in the second
            // pass can come before one found in the first. For paths differing only in case, the
            // first spelling seen is kept.
            var inDocumentOrder = new List<string>();
            foreach (XElement element in root.Descendants())
            {
                string path = paths[element];
                if (tablePaths.Contains(path) && !inDocumentOrder.Any(
                    existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
                {
                    inDocumentOrder.Add(path);
                }
            }

            return inDocumentOrder.Count > 0 ? inDocumentOrder : ordered;
        }

        /// <summary>
        /// Keeps the set and the ordered list in step; a path already present, in any casing, is
        /// not appended again.
        /// </summary>
        private static void AddTablePath(string path, HashSet<string> tablePaths, List<string> ordered)
        {
            if (tablePaths.Add(path))
            {
                ordered.Add(path);
            }
        }

        /// <summary>
        /// True for an element with attributes or children that holds an attribute or non-blank
        /// direct text on itself or at any depth. An empty &lt;x/&gt;, or an element whose children
        /// are all empty, fails.
        /// </summary>
        private static bool IsComplexElementWithScalarData(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            return (element.HasElements || element.HasAttributes) && HasAnyScalarOrAttributeData(element);
        }

        /// <summary>
        /// Unlike the repeated-sibling test, attributes alone are not enough here: the element must
        /// have child elements.
        /// </summary>
        private static bool IsSingletonTableCandidate(XElement element)
        {
            if (element == null || !element.HasElements)
            {
                return false;
            }

            return HasAnyScalarOrAttributeData(element);
        }

        /// <summary>
        /// Looks only one level down: attributes or direct text on the element, or a leaf child
        /// with an attribute or a non-blank value. Data nested deeper does not count.
        /// </summary>
        private static bool HasOwnScalarData(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            if (element.Attributes().Any())
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(GetDirectText(element)))
            {
                return true;
            }

            return element.Elements().Any(child => !child.HasElements && (child.Attributes().Any() || !string.IsNullOrWhiteSpace(child.Value)));
        }

        /// <summary>
        /// Searches the whole subtree, unlike HasOwnScalarData.
        /// </summary>
        private static bool HasAnyScalarOrAttributeData(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            if (element.Attributes().Any() || !string.IsNullOrWhiteSpace(GetDirectText(element)))
            {
                return true;
            }

            return element.Descendants().Any(descendant =>
                descendant.Attributes().Any() || !string.IsNullOrWhiteSpace(GetDirectText(descendant)));
        }

        /// <summary>
        /// Names each table after the first element found on its path. When two table paths end in
        /// the same local name (ignoring case), the parent's local name is prefixed, e.g.
        /// '/r/customer/address' and '/r/supplier/address' become 'customer_address' and
        /// 'supplier_address'. Any clash still left is resolved by CreateUniqueTableName.
        /// </summary>
        private static Dictionary<string, XmlImportTable> CreateTables(
            List<string> tablePaths,
            XElement root,
            Dictionary<XElement, string> paths)
        {
            var firstElementByPath = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement element in root.Descendants())
            {
                string path = paths[element];
                if (!firstElementByPath.ContainsKey(path))
                {
                    firstElementByPath[path] = element;
                }
            }

            Dictionary<string, int> pathCountByName = tablePaths
                .Select(path => firstElementByPath[path].Name.LocalName)
                .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tableByPath = new Dictionary<string, XmlImportTable>(StringComparer.OrdinalIgnoreCase);

            foreach (string path in tablePaths)
            {
                XElement firstElement = firstElementByPath[path];
                string elementName = firstElement.Name.LocalName;
                string desiredName = elementName;
                if (pathCountByName.ContainsKey(elementName) &&
                    pathCountByName[elementName] > 1 &&
                    firstElement.Parent != null)
                {
                    desiredName = firstElement.Parent.Name.LocalName + "_" + elementName;
                }

                // Every table starts with the four bookkeeping columns in this fixed order.
                var table = new XmlImportTable
                {
                    Name = CreateUniqueTableName(desiredName, usedNames),
                    SourcePath = path,
                    Columns = new List<string>
                    {
                        RowIdColumn,
                        ParentRowIdColumn,
                        PathColumn,
                        IndexColumn
                    }
                };
                tableByPath[path] = table;
            }

            return tableByPath;
        }

        /// <summary>
        /// Depth-first walk in document order. An element on a table path gets a row whose id is
        /// the table name plus a running number, e.g. the third 'item' row is 'item_3', and that id
        /// becomes the parent id for everything beneath it. Elements off table paths pass the
        /// inherited table name and row id straight through, so a table nested in plain wrappers
        /// still links to its nearest table ancestor.
        /// </summary>
        private static void TraverseAndBuildRows(
            XElement element,
            Dictionary<XElement, string> paths,
            Dictionary<string, XmlImportTable> tableByPath,
            string parentTableName,
            string parentRowId)
        {
            if (element == null)
            {
                return;
            }

            string currentTableName = parentTableName;
            string currentRowId = parentRowId;
            string path = paths[element];
            XmlImportTable table;

            if (tableByPath.TryGetValue(path, out table))
            {
                string rowId = table.Name + "_" + (table.Rows.Count + 1).ToString(CultureInfo.InvariantCulture);
                Dictionary<string, string> row = FlattenTableElement(element, paths, tableByPath, rowId, parentRowId);

                // Rows of top-level tables have no parent. ParentTableName is set by the first row
                // that has one, so if a table shows up under different parent tables, later rows
                // keep that first name while their parent row id column holds the real parent.
                if (!string.IsNullOrWhiteSpace(parentTableName) && !string.IsNullOrWhiteSpace(parentRowId))
                {
                    if (string.IsNullOrWhiteSpace(table.ParentTableName))
                    {
                        table.ParentTableName = parentTableName;
                    }

                    table.RelationshipKey = ParentRowIdColumn;
                }

                table.AddRow(row);
                currentTableName = table.Name;
                currentRowId = rowId;
            }

            // Children are visited even inside table elements so that nested tables get their own
            // rows; CollectFlattenedValues skips those same subtrees so their data is not copied
            // into the parent row.
            foreach (XElement child in element.Elements())
            {
                TraverseAndBuildRows(child, paths, tableByPath, currentTableName, currentRowId);
            }
        }

        private static Dictionary<string, string> FlattenTableElement(
            XElement element,
            Dictionary<XElement, string> paths,
            Dictionary<string, XmlImportTable> tableByPath,
            string rowId,
            string parentRowId)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [RowIdColumn] = rowId ?? string.Empty,
                [ParentRowIdColumn] = parentRowId ?? string.Empty,
                [PathColumn] = paths[element],
                [IndexColumn] = GetSiblingIndex(element).ToString(CultureInfo.InvariantCulture)
            };

            foreach (XAttribute attribute in element.Attributes())
            {
                AddValue(row, "@" + attribute.Name.LocalName, attribute.Value);
            }

            string text = GetDirectText(element);
            if (!element.HasElements && !string.IsNullOrWhiteSpace(text))
            {
                AddValue(row, "Value", text);
            }
            else if (element.HasElements && !string.IsNullOrWhiteSpace(text))
            {
                AddValue(row, "#text", text);
            }

            foreach (XElement child in element.Elements())
            {
                // Each child starts its relative path at its own local name.
                CollectFlattenedValues(child, child.Name.LocalName, row, paths, tableByPath);
            }

            return row;
        }

        /// <summary>
        /// Stops at any element whose path is a table, leaving it to its own rows. A leaf writes
        /// its text under the relative path and returns; an element with children writes any mixed
        /// text under '/#text' and recurses with the child's name appended. Repeated non-table
        /// children with the same relative path, e.g. two &lt;tag&gt; leaves, merge into one cell
        /// through AddValue.
        /// </summary>
        private static void CollectFlattenedValues(
            XElement element,
            string relativePath,
            Dictionary<string, string> row,
            Dictionary<XElement, string> paths,
            Dictionary<string, XmlImportTable> tableByPath)
        {
            if (tableByPath.ContainsKey(paths[element]))
            {
                return;
            }

            foreach (XAttribute attribute in element.Attributes())
            {
                AddValue(row, relativePath + "/@" + attribute.Name.LocalName, attribute.Value);
            }

            string text = GetDirectText(element);
            if (!element.HasElements && !string.IsNullOrWhiteSpace(text))
            {
                AddValue(row, relativePath, text);
                return;
            }

            if (element.HasElements && !string.IsNullOrWhiteSpace(text))
            {
                AddValue(row, relativePath + "/#text", text);
            }

            foreach (XElement child in element.Elements())
            {
                CollectFlattenedValues(child, relativePath + "/" + child.Name.LocalName, row, paths, tableByPath);
            }
        }

        /// <summary>
        /// Trims the value and ignores blanks, so they never create or overwrite a column. A second
        /// value for a column already filled is appended with '; ', e.g. 'red' then 'blue' gives
        /// 'red; blue'.
        /// </summary>
        private static void AddValue(Dictionary<string, string> row, string column, string value)
        {
            string cleanValue = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanValue))
            {
                return;
            }

            if (row.ContainsKey(column) && !string.IsNullOrWhiteSpace(row[column]))
            {
                row[column] = row[column] + "; " + cleanValue;
                return;
            }

            row[column] = cleanValue;
        }

        private static void BuildFallbackPathValueTable(
            XElement root,
            Dictionary<XElement, string> paths,
            XmlImportPlan plan)
        {
            var table = new XmlImportTable
            {
                Name = "XmlValues",
                SourcePath = paths[root],
                Columns = new List<string> { "Path", "Attribute", "Value" }
            };

            foreach (XElement element in root.DescendantsAndSelf())
            {
                foreach (XAttribute attribute in element.Attributes())
                {
                    table.AddRow(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Path"] = paths[element],
                        ["Attribute"] = "@" + attribute.Name.LocalName,
                        ["Value"] = attribute.Value
                    });
                }

                string text = GetDirectText(element);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    table.AddRow(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Path"] = paths[element],
                        ["Attribute"] = string.Empty,
                        ["Value"] = text
                    });
                }
            }

            if (table.Rows.Count == 0)
            {
                plan.Warnings.Add("XML 未检测到可导入的标量值。");
            }
            else
            {
                plan.Warnings.Add("未检测到重复复杂节点，已回退为 Path/Attribute/Value 单表。");
            }

            plan.Tables = new List<XmlImportTable> { table };
            AddPlanWarnings(plan);
        }

        /// <summary>
        /// Only adds warnings: for more than one table, for more than 20 tables, and for each table
        /// with more than 200 columns. Nothing is changed or rejected.
        /// </summary>
        private static void AddPlanWarnings(XmlImportPlan plan)
        {
            if (plan.Tables.Count > 1)
            {
                plan.Warnings.Add("检测到 " + plan.Tables.Count.ToString(CultureInfo.InvariantCulture) + " 个逻辑表，将分别写入多个工作表。");
            }

            if (plan.Tables.Count > 20)
            {
                plan.Warnings.Add("检测到的逻辑表数量较多，请在确认导入前检查表名和父子关系。");
            }

            foreach (XmlImportTable table in plan.Tables)
            {
                if (table.Columns.Count > 200)
                {
                    plan.Warnings.Add("表 " + table.Name + " 字段数较多（" + table.Columns.Count.ToString(CultureInfo.InvariantCulture) + " 列），导入后可能需要进一步整理。");
                }
            }
        }

        /// <summary>
        /// Tolerates a null plan, null Tables, null table entries and a null Columns list. Blank
        /// column names get no schema, so ColumnSchemas can be shorter than Columns.
        /// </summary>
        private static void ApplyColumnSchemas(XmlImportPlan plan)
        {
            if (plan == null || plan.Tables == null)
            {
                return;
            }

            foreach (XmlImportTable table in plan.Tables)
            {
                if (table == null)
                {
                    continue;
                }

                List<string> columns = (table.Columns ?? new List<string>())
                    .Where(column => !string.IsNullOrWhiteSpace(column))
                    .ToList();
                table.ColumnSchemas = columns.Select(column => InferColumnSchema(table, column)).ToList();
            }
        }

        /// <summary>
        /// Rules run in a fixed order and the first match wins, so reordering them changes results.
        /// Identifier and currency-code rules come before the numeric ones, so an 'orderId' column
        /// holding '1001' and '1002' stays Identifier rather than Integer. Counts and the up to
        /// five samples use trimmed non-blank values, compared ignoring case.
        /// </summary>
        private static XmlImportColumnSchema InferColumnSchema(XmlImportTable table, string column)
        {
            List<string> values = GetColumnValues(table, column);
            var schema = new XmlImportColumnSchema
            {
                ColumnName = column ?? string.Empty,
                NonEmptyCount = values.Count,
                UniqueValueCount = values.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                SampleValues = values.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList()
            };

            // A column with no values gets low-confidence Text, e.g. the parent row id column of a
            // top-level table, which is empty on every row.
            if (values.Count == 0)
            {
                SetColumnType(schema, "Text", 0.40, "No non-empty values were found.", true);
                return schema;
            }

            // The sibling index column is always integral, so its values are not inspected.
            if (string.Equals(column, IndexColumn, StringComparison.OrdinalIgnoreCase))
            {
                SetColumnType(schema, "Integer", 0.99, "Internal XML sibling index.", false);
                return schema;
            }

            // Identifier when the column is a bookkeeping or fallback Path/Attribute column, when
            // its name suggests a key, or when any value would lose leading zeros or precision as
            // a number.
            if (IsInternalTextColumn(column) || IsIdentifierColumn(column, values))
            {
                SetColumnType(schema, "Identifier", 0.98, "Identifier-like field names or values must remain text.", true);
                return schema;
            }

            if (IsCurrencyCodeColumn(column))
            {
                SetColumnType(schema, "Text", 0.98, "Currency code fields should remain text.", true);
                return schema;
            }

            // Accepts only true, false, yes and no, in any case; '1' and '0' fall through to the
            // numeric rules.
            if (IsBooleanColumn(values))
            {
                SetColumnType(schema, "Boolean", 0.90, "All sampled values are boolean-like.", false);
                return schema;
            }

            // A date type needs every value to match the yyyy-mm-dd pattern, with optional time
            // and offset, and also to parse; 'Date' is chosen only when no value carries a time
            // part.
            bool allDateLike = values.All(LooksLikeDateTimeValue) && values.All(TryParseDateTimeValue);
            if ((LooksLikeDateColumn(column) || allDateLike) && allDateLike)
            {
                string type = values.All(LooksLikeDateOnlyValue) ? "Date" : "DateTime";
                SetColumnType(schema, type, 0.94, "Values match date/time format.", false);
                return schema;
            }

            // Decimal parsing uses NumberStyles.Number with the invariant culture, so '1,234.50'
            // counts as numeric while '1.234,50' does not.
            bool allNumeric = values.All(TryParseDecimalValue);
            // An amount column needs a normalized name ending in 'amount' or a matching
            // '<column>/@currency' column in the same table, e.g. 'price' next to
            // 'price/@currency'.
            if (IsCurrencyAmountColumn(table, column) && allNumeric)
            {
                SetColumnType(schema, "CurrencyAmount", 0.95, "Amount field with numeric values.", false);
                return schema;
            }

            // Integer wins over Decimal when every value fits a long. Confidence is higher when
            // the name hints at a quantity, count or index.
            if (values.All(TryParseLongValue) && !HasTextPreservingNumericRisk(values))
            {
                SetColumnType(schema, "Integer", LooksLikeIntegerColumn(column) ? 0.94 : 0.86, "All values are safe integers.", false);
                return schema;
            }

            if (allNumeric && !HasTextPreservingNumericRisk(values))
            {
                SetColumnType(schema, "Decimal", 0.86, "All values are decimal numbers.", false);
                return schema;
            }

            SetColumnType(schema, "Text", 0.75, "Mixed or non-numeric values should remain text.", true);
            return schema;
        }

        /// <summary>
        /// FinalType starts out equal to the suggestion. ShouldKeepAsText is forced on for Text and
        /// Identifier whatever the flag says, and the number format follows the final type.
        /// </summary>
        private static void SetColumnType(XmlImportColumnSchema schema, string type, double confidence, string reason, bool keepAsText)
        {
            schema.SuggestedType = NormalizeColumnType(type);
            schema.FinalType = schema.SuggestedType;
            schema.Confidence = confidence;
            schema.Reason = reason ?? string.Empty;
            schema.ShouldKeepAsText = keepAsText || string.Equals(schema.FinalType, "Text", StringComparison.OrdinalIgnoreCase) || string.Equals(schema.FinalType, "Identifier", StringComparison.OrdinalIgnoreCase);
            schema.ExcelNumberFormat = GetDefaultExcelNumberFormat(schema.FinalType);
        }

        /// <summary>
        /// Public mapping of type names that ignores case and surrounding spaces and accepts the
        /// aliases 'Currency' and 'Id'. Anything unknown, null included, becomes 'Text'.
        /// </summary>
        public static string NormalizeColumnType(string type)
        {
            string cleanType = (type ?? string.Empty).Trim();
            if (string.Equals(cleanType, "Integer", StringComparison.OrdinalIgnoreCase)) return "Integer";
            if (string.Equals(cleanType, "Decimal", StringComparison.OrdinalIgnoreCase)) return "Decimal";
            if (string.Equals(cleanType, "Date", StringComparison.OrdinalIgnoreCase)) return "Date";
            if (string.Equals(cleanType, "DateTime", StringComparison.OrdinalIgnoreCase) || string.Equals(cleanType, "Datetime", StringComparison.OrdinalIgnoreCase)) return "DateTime";
            if (string.Equals(cleanType, "Boolean", StringComparison.OrdinalIgnoreCase)) return "Boolean";
            if (string.Equals(cleanType, "CurrencyAmount", StringComparison.OrdinalIgnoreCase) || string.Equals(cleanType, "Currency", StringComparison.OrdinalIgnoreCase)) return "CurrencyAmount";
            if (string.Equals(cleanType, "Identifier", StringComparison.OrdinalIgnoreCase) || string.Equals(cleanType, "Id", StringComparison.OrdinalIgnoreCase)) return "Identifier";
            return "Text";
        }

        /// <summary>
        /// Normalizes first, so aliases and unknown names get a format too. Text and Identifier
        /// both map to '@', Excel's text format, and Boolean maps to 'General'.
        /// </summary>
        public static string GetDefaultExcelNumberFormat(string type)
        {
            string cleanType = NormalizeColumnType(type);
            if (string.Equals(cleanType, "Integer", StringComparison.OrdinalIgnoreCase)) return "0";
            if (string.Equals(cleanType, "Decimal", StringComparison.OrdinalIgnoreCase)) return "0.00";
            if (string.Equals(cleanType, "CurrencyAmount", StringComparison.OrdinalIgnoreCase)) return "#,##0.00";
            if (string.Equals(cleanType, "Date", StringComparison.OrdinalIgnoreCase)) return "yyyy-mm-dd";
            if (string.Equals(cleanType, "DateTime", StringComparison.OrdinalIgnoreCase)) return "yyyy-mm-dd hh:mm:ss";
            if (string.Equals(cleanType, "Boolean", StringComparison.OrdinalIgnoreCase)) return "General";
            return "@";
        }

        /// <summary>
        /// Returns trimmed non-blank values only. Null rows and rows lacking the key are skipped,
        /// so the count can be lower than the row count.
        /// </summary>
        private static List<string> GetColumnValues(XmlImportTable table, string column)
        {
            if (table == null || table.Rows == null || string.IsNullOrWhiteSpace(column))
            {
                return new List<string>();
            }

            var values = new List<string>();
            foreach (Dictionary<string, string> row in table.Rows)
            {
                string value;
                if (row != null && row.TryGetValue(column, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    values.Add(value.Trim());
                }
            }
            return values;
        }

        /// <summary>
        /// Covers the bookkeeping columns and the fallback table's Path and Attribute columns,
        /// whatever their values look like.
        /// </summary>
        private static bool IsInternalTextColumn(string column)
        {
            return string.Equals(column, RowIdColumn, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, ParentRowIdColumn, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, PathColumn, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Path", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Attribute", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsIdentifierColumn(string column, List<string> values)
        {
            string normalized = NormalizeColumnNameForInference(column);
            if (normalized == "value")
            {
                return false;
            }

            if (normalized.EndsWith("id", StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("identifier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.EndsWith("code", StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("sku", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("asin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("upc", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("ean", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("isbn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("tracking", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (normalized.EndsWith("number", StringComparison.OrdinalIgnoreCase) &&
                 normalized.IndexOf("quantity", StringComparison.OrdinalIgnoreCase) < 0 &&
                 normalized.IndexOf("amount", StringComparison.OrdinalIgnoreCase) < 0))
            {
                return true;
            }

            return values.Any(HasTextPreservingNumericRisk);
        }

        private static bool IsCurrencyCodeColumn(string column)
        {
            string normalized = (column ?? string.Empty).Trim().ToLowerInvariant();
            return normalized.EndsWith("/@currency", StringComparison.OrdinalIgnoreCase) ||
                   normalized.EndsWith("@currency", StringComparison.OrdinalIgnoreCase) ||
                   normalized == "currency";
        }

        private static bool IsCurrencyAmountColumn(XmlImportTable table, string column)
        {
            string normalized = NormalizeColumnNameForInference(column);
            if (normalized == "amount" || normalized.EndsWith("amount", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string currencyColumn = (column ?? string.Empty) + "/@currency";
            return table != null && table.Columns != null && table.Columns.Any(existing =>
                string.Equals(existing, currencyColumn, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only raises Integer confidence; it never decides the type.
        /// </summary>
        private static bool LooksLikeIntegerColumn(string column)
        {
            string normalized = NormalizeColumnNameForInference(column);
            return normalized.IndexOf("quantity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.EndsWith("count", StringComparison.OrdinalIgnoreCase) ||
                   normalized.EndsWith("index", StringComparison.OrdinalIgnoreCase);
        }

        private static bool LooksLikeDateColumn(string column)
        {
            string normalized = NormalizeColumnNameForInference(column);
            return normalized.IndexOf("date", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalized.IndexOf("timestamp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeColumnNameForInference(string column)
        {
            return (column ?? string.Empty).Trim()
                .Replace("@", string.Empty)
                .Replace("/", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }

        private static bool IsBooleanColumn(List<string> values)
        {
            return values.Count > 0 && values.All(value =>
            {
                string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
                return normalized == "true" || normalized == "false" || normalized == "yes" || normalized == "no";
            });
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign but no separators
        /// or decimal point; values beyond the long range fail.
        /// </summary>
        private static bool TryParseLongValue(string value)
        {
            long result;
            return long.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        private static bool TryParseDecimalValue(string value)
        {
            decimal result;
            return decimal.TryParse((value ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// The pattern check rejects formats the parsers would otherwise accept, such as slashed
        /// dates, and parsing rejects impossible values that fit the pattern, such as month 13.
        /// DateTimeOffset is tried before DateTime.
        /// </summary>
        private static bool TryParseDateTimeValue(string value)
        {
            if (!LooksLikeDateTimeValue(value))
            {
                return false;
            }

            DateTimeOffset dateTimeOffset;
            if (DateTimeOffset.TryParse((value ?? string.Empty).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTimeOffset))
            {
                return true;
            }

            DateTime dateTime;
            return DateTime.TryParse((value ?? string.Empty).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime);
        }

        private static bool LooksLikeDateTimeValue(string value)
        {
            string cleanValue = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanValue))
            {
                return false;
            }

            // A date, then an optional time after 'T' or a space, an optional fraction, and an
            // optional 'Z' or offset with or without a colon.
            return Regex.IsMatch(cleanValue, @"^\d{4}-\d{2}-\d{2}([T\s]\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:?\d{2})?)?$");
        }

        private static bool LooksLikeDateOnlyValue(string value)
        {
            return Regex.IsMatch((value ?? string.Empty).Trim(), @"^\d{4}-\d{2}-\d{2}$");
        }

        private static bool HasTextPreservingNumericRisk(List<string> values)
        {
            return values.Any(HasTextPreservingNumericRisk);
        }

        /// <summary>
        /// True for all-digit values, after one optional sign, that a numeric cell would alter: a
        /// leading zero with more than one digit, e.g. '007', or more than 15 digits, beyond the 15
        /// significant digits Excel keeps. A lone '0' is not flagged.
        /// </summary>
        private static bool HasTextPreservingNumericRisk(string value)
        {
            string cleanValue = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanValue))
            {
                return false;
            }

            string digitsOnly = cleanValue.StartsWith("+", StringComparison.Ordinal) || cleanValue.StartsWith("-", StringComparison.Ordinal)
                ? cleanValue.Substring(1)
                : cleanValue;
            if (!digitsOnly.All(char.IsDigit))
            {
                return false;
            }

            return (digitsOnly.Length > 1 && digitsOnly.StartsWith("0", StringComparison.Ordinal)) ||
                   digitsOnly.Length > 15;
        }

        /// <summary>
        /// Joins only this element's own text nodes (CDATA included), not text from descendants,
        /// then collapses whitespace; e.g. &lt;a&gt; x &lt;b/&gt; y &lt;/a&gt; gives 'x y'.
        /// </summary>
        private static string GetDirectText(XElement element)
        {
            if (element == null)
            {
                return string.Empty;
            }

            return NormalizeWhitespace(string.Concat(
                element.Nodes().OfType<XText>().Select(node => node.Value)));
        }

        private static string NormalizeWhitespace(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Returns the 1-based position among siblings with the same full name, namespace included,
        /// matched by reference; the root gets 1.
        /// </summary>
        private static int GetSiblingIndex(XElement element)
        {
            if (element == null || element.Parent == null)
            {
                return 1;
            }

            int index = 1;
            foreach (XElement sibling in element.Parent.Elements(element.Name))
            {
                if (ReferenceEquals(sibling, element))
                {
                    return index;
                }
                index++;
            }

            return index;
        }

        /// <summary>
        /// Tries the base alone, then '_2' to '_999', shortening the base so the whole name fits
        /// Excel's 31-character sheet-name limit, e.g. a 31-character base used twice becomes its
        /// first 29 characters plus '_2'. Each name returned is recorded in usedNames, which
        /// ignores case.
        /// </summary>
        private static string CreateUniqueTableName(string desiredName, HashSet<string> usedNames)
        {
            string cleanBase = SanitizeTableName(desiredName);
            for (int suffix = 1; suffix <= 999; suffix++)
            {
                string suffixText = suffix == 1 ? string.Empty : "_" + suffix.ToString(CultureInfo.InvariantCulture);
                int maxBaseLength = Math.Max(1, 31 - suffixText.Length);
                string candidate = Truncate(cleanBase, maxBaseLength) + suffixText;
                if (usedNames.Add(candidate))
                {
                    return candidate;
                }
            }

            // After 999 clashes, a GUID-based name is used, cut to 31 characters.
            string fallback = Truncate("XmlTable_" + Guid.NewGuid().ToString("N"), 31);
            usedNames.Add(fallback);
            return fallback;
        }

        /// <summary>
        /// Replaces characters Excel forbids in sheet names, and control characters, with '_', then
        /// trims apostrophes and spaces from both ends. An empty result becomes 'XmlTable'.
        /// </summary>
        private static string SanitizeTableName(string name)
        {
            string cleanName = NormalizeWhitespace(name);
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                cleanName = "XmlTable";
            }

            foreach (char invalidChar in new[] { ':', '\\', '/', '?', '*', '[', ']' })
            {
                cleanName = cleanName.Replace(invalidChar, '_');
            }

            cleanName = Regex.Replace(cleanName, @"[\x00-\x1F]", "_").Trim('\'', ' ');
            return string.IsNullOrWhiteSpace(cleanName) ? "XmlTable" : Truncate(cleanName, 31);
        }

        /// <summary>
        /// Blank input becomes 'XmlTable', and at least one character is kept even when maxLength
        /// is below 1.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            string cleanValue = string.IsNullOrWhiteSpace(value) ? "XmlTable" : value.Trim();
            return cleanValue.Length <= maxLength ? cleanValue : cleanValue.Substring(0, Math.Max(1, maxLength));
        }
    }
}
