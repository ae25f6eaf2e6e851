/*
 * Exercises three checks that share OperationalRiskLevel. ScriptSafetyChecker scores script text,
 * AgentPlanValidator parses a JSON plan and checks each step against a WorkbookContext, and
 * RiskScorer folds plan checks and workbook state into an optional baseline assessment. Context
 * builds an inventory with one workbook at a fixed path that holds only Sheet1, so the workbook
 * and sheet names in the steps can be resolved. PlanWith wraps one or more step objects in a
 * version-1 plan.
 */
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Safety;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class SafetyTests
    {
        private const string WorkbookPath = "/data/sales.xlsx";

        private static WorkbookContext Context(string path = WorkbookPath)
        {
            var workbook = new WorkbookProfile { Name = "sales.xlsx", FullName = path };
            workbook.Sheets.Add(new SheetProfile { SheetName = "Sheet1" });
            var context = new WorkbookContext { WorkbookName = "sales.xlsx", WorkbookPath = path, ActiveSheetName = "Sheet1" };
            context.Inventory.Workbooks.Add(workbook);
            return context;
        }

        private static string PlanWith(string step)
        {
            return "{\"PlanVersion\":\"1\",\"Steps\":[" + step + "]}";
        }

        [Fact]
        public void ScriptCheckerRanksBlockedDeleteAndSavePatterns()
        {
            var checker = new ScriptSafetyChecker();

            // Substrings alone do not trigger: isDeleted and SaveAs2 contain delete and save
            // words, yet the script stays Low with no triggers. A bare Save() call, by contrast,
            // needs confirmation.
            var plain = checker.Validate("ws.Range[\"A1\"].Value2 = 1; bool isDeleted = false; wb.SaveAs2(p);");
            Assert.Equal(OperationalRiskLevel.Low, plain.Level);
            Assert.False(plain.RequiresConfirmation);
            Assert.Empty(plain.Triggers);
            Assert.Equal(OperationalRiskLevel.Confirm, checker.Validate("wb.Save();").Level);
            Assert.Equal(OperationalRiskLevel.Critical, checker.Validate("rng.ClearContents();").Level);
            Assert.Equal(OperationalRiskLevel.Critical, checker.Validate("  ").Level);

            // A later, lower finding never lowers a blocked pattern's level.
            var blocked = checker.Validate("var f = OPEN(\"x\"); rng.Delete(); wb.Save();");
            Assert.Equal(OperationalRiskLevel.Danger, blocked.Level);
            // Each of the three matches records its own trigger, and the level stays at Danger.
            Assert.Equal(3, blocked.Triggers.Count);
        }

        [Fact]
        public void PlanValidatorAcceptsAWriteStepAndNamesTheWorkbookToBackUp()
        {
            var json = PlanWith(
                "{\"Action\":\"ReadRange\",\"SheetName\":\"Sheet1\",\"RangeAddress\":\"A1:C10\"},"
                + "{\"Action\":\"writerange\",\"WorkbookName\":\"sales.xlsx\",\"SheetName\":\"Sheet1\",\"TargetRangeAddress\":\"E1:E10\"}");

            var result = new AgentPlanValidator().Validate(json, Context());

            Assert.True(result.IsValid);
            Assert.Equal(OperationalRiskLevel.Confirm, result.RiskLevel);
            Assert.True(result.RequiresConfirmation);
            // The write step's WorkbookName is resolved through the inventory to the workbook's
            // full path, and that path is the only backup target.
            Assert.Equal(new[] { WorkbookPath }, result.BackupTargets);
        }

        [Fact]
        public void PlanValidatorRefusesPlansItCannotRunSafely()
        {
            var validator = new AgentPlanValidator();
            var context = Context();
            // In order: malformed JSON, an empty step list, an unsupported action, a Format step
            // with no range, an unknown sheet, a question back to the user, and an intent that
            // still lacks information.
            var refused = new[]
            {
                validator.Validate("{not json", context),
                validator.Validate("{\"Steps\":[]}", context),
                validator.Validate(PlanWith("{\"Action\":\"DeleteSheet\"}"), context),
                validator.Validate(PlanWith("{\"Action\":\"Format\",\"SheetName\":\"Sheet1\"}"), context),
                validator.Validate(PlanWith("{\"Action\":\"ReadRange\",\"WorkbookName\":\"sales.xlsx\",\"SheetName\":\"Sheet9\",\"RangeAddress\":\"A1\"}"), context),
                validator.Validate(PlanWith("{\"Action\":\"AskUser\",\"Description\":\"哪一列是金额？\"}"), context),
                validator.Validate("{\"Intent\":{\"MissingInformation\":[\"目标表\"]},\"Steps\":[{\"Action\":\"Discover\"}]}", context)
            };

            Assert.All(refused, x =>
            {
                Assert.False(x.IsValid);
                Assert.Equal(OperationalRiskLevel.Critical, x.RiskLevel);
                Assert.True(x.RequiresConfirmation);
            });
            // The two refusals that ask for input pass the question text and the missing items
            // through to MissingContext.
            Assert.Contains("哪一列是金额？", refused[5].MissingContext);
            Assert.Contains("目标表", refused[6].MissingContext);

            // A whole-sheet target is allowed but raised to Critical.
            var wholeSheet = validator.Validate(PlanWith("{\"Action\":\"WriteRange\",\"RangeAddress\":\"A1:XFD1048576\"}"), context);
            Assert.True(wholeSheet.IsValid);
            Assert.Equal(OperationalRiskLevel.Critical, wholeSheet.RiskLevel);
        }

        [Fact]
        public void RiskScorerFoldsPlanChecksAndWorkbookStateIntoTheBaseline()
        {
            var scorer = new RiskScorer();
            var baseline = new RiskAssessment { Level = OperationalRiskLevel.Confirm };
            baseline.Triggers.Add("baseline");

            var result = scorer.Score(PlanWith("{\"Action\":\"Transform\",\"RangeAddress\":\"A1:B2\"}"), Context(), baseline);
            // Score updates the baseline object in place and returns it. Earlier triggers keep
            // their position, and the Transform step raises Confirm to Critical.
            Assert.Same(baseline, result);
            Assert.Equal(OperationalRiskLevel.Critical, result.Level);
            Assert.True(result.RequiresConfirmation);
            Assert.Equal("baseline", result.Triggers[0]);
            Assert.Contains(result.Triggers, x => x.StartsWith("Transform"));

            // An empty workbook path alone raises a harmless script to Critical with a single
            // trigger; a null context is also Critical.
            var unsaved = scorer.Score("ws.Range[\"A1\"].Value2 = 1;", Context(""), null);
            Assert.Equal(OperationalRiskLevel.Critical, unsaved.Level);
            Assert.Single(unsaved.Triggers);
            Assert.Equal(OperationalRiskLevel.Critical, scorer.Score("x", null, null).Level);
        }

        [Fact]
        public void RiskScorerNeverLowersTheBaselineAndFlagsOverlongScripts()
        {
            var scorer = new RiskScorer();

            // The length limit is 8000 characters. At 8001, exactly one trigger is added but the
            // Danger baseline is not changed, while a script of 8000 scores Low with nothing
            // flagged.
            var danger = scorer.Score(new string('x', 8001), Context(), new RiskAssessment { Level = OperationalRiskLevel.Danger });
            Assert.Equal(OperationalRiskLevel.Danger, danger.Level);
            Assert.Single(danger.Triggers);

            var calm = scorer.Score(new string('x', 8000), Context(), null);
            Assert.Equal(OperationalRiskLevel.Low, calm.Level);
            Assert.Empty(calm.Triggers);
        }
    }
}
