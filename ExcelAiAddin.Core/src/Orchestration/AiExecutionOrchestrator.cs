/*
 * Runs a Python script job in two calls. The first call logs the task, gets a script from the
 * model router, runs the safety checker on it and scores its risk. The second call runs the script
 * only when the caller has confirmed it. Before running, it snapshots either the targets of a
 * validated agent plan or the whole workbook, then records the snapshot ids on the result. Each
 * step is written to the audit log, and Rollback later restores one snapshot at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Providers;
using ExcelAiAddin.Core.Safety;

namespace ExcelAiAddin.Core.Orchestration
{
    public sealed class AiExecutionOrchestrator
    {
        private readonly ModelRouter _modelRouter;
        private readonly IScriptSafetyChecker _safetyChecker;
        private readonly RiskScorer _riskScorer;
        private readonly IExecutionGateway _executionGateway;
        private readonly IBackupService _backupService;
        private readonly IAuditLogService _auditLogService;

        public AiExecutionOrchestrator(ModelRouter modelRouter,
            IScriptSafetyChecker safetyChecker,
            RiskScorer riskScorer,
            IExecutionGateway executionGateway,
            IBackupService backupService,
            IAuditLogService auditLogService)
        {
            _modelRouter = modelRouter;
            _safetyChecker = safetyChecker;
            _riskScorer = riskScorer;
            _executionGateway = executionGateway;
            _backupService = backupService;
            _auditLogService = auditLogService;
        }

        public async Task<(PythonScriptGenerationResponse response, RiskAssessment risk)> GenerateScriptAsync(
            ChatTaskRequest request, CancellationToken cancellationToken)
        {
            // The task is logged before the model call, so if generation fails there is a task
            // entry but no risk entry.
            _auditLogService.AppendTask(request);
            var response = await _modelRouter.GenerateScriptAsync(request, cancellationToken, null).ConfigureAwait(false);
            // Safety findings only feed the risk score; the script is returned whatever the
            // findings, and the caller decides whether to confirm it.
            var safetyFindings = _safetyChecker.Validate(response.PythonScript);
            var risk = _riskScorer.Score(response.PythonScript, request.Context, safetyFindings);
            _auditLogService.AppendRisk(request.TaskId, risk);
            return (response, risk);
        }

        public async Task<(ExecutionResult result, IReadOnlyList<BackupSnapshot> snapshots)> ExecuteAsync(
            string taskId,
            string pythonScript,
            WorkbookContext context,
            bool confirmed,
            CancellationToken cancellationToken)
        {
            // Unconfirmed requests return before any backup, audit entry or execution; the
            // snapshots are null.
            if (!confirmed)
            {
                return (new ExecutionResult
                {
                    TaskId = taskId,
                    Success = false,
                    Error = "执行已取消：用户未完成确认或未通过风险确认策略。"
                }, null);
            }

            var snapshots = new List<BackupSnapshot>();
            // Only scripts that parse as an agent plan are validated and backed up per target.
            // Both outputs of the parse are discarded, and Validate works from the script text
            // again.
            if (AgentPlanValidator.TryParse(pythonScript, out var plan, out _))
            {
                var planValidation = new AgentPlanValidator().Validate(pythonScript, context);
                // An invalid plan is logged and returned without backup or execution, and the
                // snapshots are null. The error lists missing context before reasons, and Warnings
                // holds the same messages with duplicates removed.
                if (!planValidation.IsValid)
                {
                    var invalidPlanResult = new ExecutionResult
                    {
                        TaskId = taskId,
                        Success = false,
                        Error = "Agent 动作计划尚不能执行：" + string.Join("; ", planValidation.MissingContext.Concat(planValidation.Reasons)),
                        Summary = new ExecutionChangeSummary
                        {
                            Notes = "Agent plan requires clarification or valid targets before execution."
                        },
                        Warnings = planValidation.MissingContext.Concat(planValidation.Reasons).Distinct().ToList()
                    };
                    _auditLogService.AppendResult(taskId, invalidPlanResult);
                    return (invalidPlanResult, null);
                }

                // Targets are de-duplicated case-insensitively, so "Sheet1" and "sheet1" are
                // snapshotted once. Null snapshots are dropped.
                foreach (var target in planValidation.BackupTargets.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var targetSnapshot = _backupService.CreateSnapshot(target, taskId);
                    if (targetSnapshot != null)
                    {
                        snapshots.Add(targetSnapshot);
                    }
                }
            }

            // The whole workbook is snapshotted when the script is not a plan, or when the plan
            // produced no snapshots. If that snapshot is also null, execution still goes ahead
            // with an empty list, and this method leaves RollbackId unset.
            if (snapshots.Count == 0)
            {
                var snapshot = _backupService.CreateSnapshot(context.WorkbookPath, taskId);
                if (snapshot != null)
                {
                    snapshots.Add(snapshot);
                }
            }

            // Confirmed is always true here, since unconfirmed requests have already returned.
            var request = new ExecutionRequest
            {
                TaskId = taskId,
                PythonScript = pythonScript,
                Context = context,
                Confirmed = confirmed
            };

            var executionResult = await _executionGateway.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            // RollbackId joins every snapshot id, e.g. "s1, s2", and every snapshot is returned to
            // the caller; Rollback receives one snapshot at a time.
            if (snapshots.Count > 0)
            {
                executionResult.RollbackId = string.Join(", ", snapshots.Select(x => x.SnapshotId));
            }

            // RollbackId is set before the result is appended to the audit log.
            _auditLogService.AppendResult(taskId, executionResult);
            return (executionResult, snapshots);
        }

        /// <summary>
        /// Whether the restore succeeds, fails or throws, the outcome is audited. An exception
        /// becomes a false return: the caller's message carries only the exception message, while
        /// the audit entry gets the full exception text.
        /// </summary>
        public bool Rollback(BackupSnapshot snapshot, string taskId, out string message)
        {
            try
            {
                var ok = _backupService.Rollback(snapshot);
                message = ok ? "回滚成功。" : "回滚失败。";
                _auditLogService.AppendRollback(taskId, snapshot, ok, message);
                return ok;
            }
            catch (Exception ex)
            {
                message = "回滚失败：" + ex.Message;
                _auditLogService.AppendRollback(taskId, snapshot, false, ex.ToString());
                return false;
            }
        }
    }
}
