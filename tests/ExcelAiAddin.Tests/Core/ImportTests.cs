/*
 * Feeds small XML documents as UTF-8 bytes to XmlTabularImportPlanner and checks the plan it
 * returns. The tests cover which logical tables it finds, how nested tables link back to their
 * parents, which type each column gets, when it falls back to a flat path/value table, and when it
 * refuses the input. Plan uses the same file name for every call. TypeOf fetches one column's
 * final type and fails the test through Single when that column is missing or appears twice.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ExcelAiAddin.Core.Import;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class ImportTests
    {
        private static XmlImportPlan Plan(string xml)
        {
            return new XmlTabularImportPlanner().Plan(Encoding.UTF8.GetBytes(xml), "data.xml");
        }

        private static string TypeOf(XmlImportTable table, string column)
        {
            return table.ColumnSchemas.Single(x => x.ColumnName == column).FinalType;
        }

        [Fact]
        public void RepeatedNodesBecomeLinkedTablesWithTypedColumns()
        {
            var plan = Plan(
                "<orders>"
                + "<order id=\"A1\"><date>2024-01-02</date><customer>Li</customer>"
                + "<item sku=\"S-1\"><qty>2</qty><amount>10.50</amount></item>"
                + "<item sku=\"S-2\"><qty>1</qty><amount>3</amount></item></order>"
                + "<order id=\"A2\"><date>2024-02-03</date><customer>Wang</customer>"
                + "<item sku=\"S-3\"><qty>5</qty><amount>7.25</amount></item></order>"
                + "</orders>");

            // Tables follow document order, outer repeated element first; the root element occurs
            // once and yields no table.
            Assert.Equal(new[] { "order", "item" }, plan.Tables.Select(x => x.Name));
            var order = plan.Tables[0];
            var item = plan.Tables[1];
            Assert.Equal(new[] { "A1", "A2" }, order.Rows.Select(x => x["@id"]));
            // The nested table's data stays in its own rows, linked back by parent row id.
            Assert.DoesNotContain("item/qty", order.Columns);
            Assert.Equal("order", item.ParentTableName);
            // A parent row id is the parent table name plus a 1-based row number: both items of
            // the first order point at order_1, and the single item of the second points at
            // order_2.
            Assert.Equal(new[] { "order_1", "order_1", "order_2" }, item.Rows.Select(x => x["_xml_parent_row_id"]));
            Assert.Equal("Identifier", TypeOf(order, "@id"));
            Assert.Equal("Date", TypeOf(order, "date"));
            Assert.Equal("Integer", TypeOf(item, "qty"));
            Assert.Equal("CurrencyAmount", TypeOf(item, "amount"));
            Assert.Contains(plan.Warnings, x => x.Contains("2 个逻辑表"));
        }

        [Fact]
        public void LeadingZerosStayTextAndDuplicateNamesGetTheirParentsName()
        {
            var zips = Plan("<rows><row><zip>007</zip><n>1</n></row><row><zip>120</zip><n>2</n></row></rows>");
            var zip = zips.Tables.Single().ColumnSchemas.Single(x => x.ColumnName == "zip");
            // One value with leading zeros (007) makes the whole column an identifier kept as text
            // with Excel's "@" text format, even though 120 alone would read as a number.
            Assert.Equal("Identifier", zip.FinalType);
            Assert.True(zip.ShouldKeepAsText);
            Assert.Equal("@", zip.ExcelNumberFormat);

            // item repeats under two different parents, so each table name is prefixed with its
            // parent's name rather than both being called item.
            var twoItems = Plan("<doc><order><item n=\"1\"/><item n=\"2\"/></order><invoice><item n=\"3\"/><item n=\"4\"/></invoice></doc>");
            Assert.Contains("order_item", twoItems.Tables.Select(x => x.Name));
            Assert.Contains("invoice_item", twoItems.Tables.Select(x => x.Name));
        }

        [Fact]
        public void FlatDocumentsFallBackToPathValueRows()
        {
            // No element repeats here, so no logical table forms; each leaf becomes one row of the
            // single XmlValues table with its absolute path and text, and one warning is added.
            var plan = Plan("<config><name>demo</name><version>2</version></config>");

            var table = Assert.Single(plan.Tables);
            Assert.Equal("XmlValues", table.Name);
            Assert.Equal(new[] { "/config/name", "/config/version" }, table.Rows.Select(x => x["Path"]));
            Assert.Equal(new[] { "demo", "2" }, table.Rows.Select(x => x["Value"]));
            Assert.Single(plan.Warnings);
        }

        [Fact]
        public void EmptyInputAndDocumentTypeDeclarationsAreRefused()
        {
            Assert.Throws<InvalidDataException>(() => new XmlTabularImportPlanner().Plan(new byte[0], "x.xml"));
            // A DOCTYPE that declares an internal entity is rejected rather than expanded;
            // ThrowsAny also accepts subclasses of XmlException.
            Assert.ThrowsAny<XmlException>(() => Plan("<!DOCTYPE r [<!ENTITY e \"boom\">]><r>&e;</r>"));
        }
    }
}
