/*
 * Runs one managed install or update as a fixed sequence of steps, reporting each step name
 * through the phase callback and handing all real work to IInstallOperations. The package check
 * and closing the running app run the staged copy. After ops.Swap, the copy at target is
 * configured, verified and registered. Cancellation is checked only up to BeginRecovery; after
 * that, a failed step goes to Recover, which asks ops.Restore to bring back the previous version.
 * Each outcome becomes an InstallResult, and RetryAllowed marks the cases the user may simply try
 * again.
 */
using System;

namespace JalteTec.Setup
{
    sealed class InstallWorkflow
    {
        readonly IInstallOperations ops;
        readonly Action<string> phase;
        readonly string stage, target;

        internal InstallWorkflow(IInstallOperations ops, Action<string> phase, string stage, string target)
        {
            this.ops = ops; this.phase = phase; this.stage = stage; this.target = target;
        }

        /// <summary>
        /// Exit code 0 is the only success for every Run call; any other code ends the sequence.
        /// Retry is offered only for a close step that exits with 1, a busy or unknown shutdown,
        /// and a swap that fails at final-process-check.
        /// </summary>
        internal InstallResult Execute(Func<bool> cancelled)
        {
            phase("verify");
            var code = ops.Run(stage, "--verify-package --setup-managed", "verify");
            if (code != 0) { return Failed(SetupFailure.FromChild("verify", code)); }
            if (cancelled()) { return new InstallResult { Cancelled = true }; }
            phase("close");
            code = ops.Run(stage, "--close-running --setup-managed", "close");
            if (code != 0) { return Failed(SetupFailure.FromChild("close", code), code == 1); }
            phase("wait");
            var shutdown = ops.WaitForExit(cancelled);
            if (shutdown == ShutdownOutcome.Cancelled || cancelled()) { return new InstallResult { Cancelled = true }; }
            // Only the enum's default value lets the install go on. Busy and every other
            // non-default outcome stop it before any file is moved.
            if (shutdown != default(ShutdownOutcome))
            {
                var busy = shutdown == ShutdownOutcome.Busy;
                return Failed(new SetupFailure
                {
                    Kind = busy ? "busy" : "unknown",
                    Title = busy ? "Обновление приостановлено" : "Не удалось проверить завершение PRIME",
                    Message = busy ? "Заверши игру и выйди из PRIME через меню в трее. Затем повтори проверку." : "Не удалось получить сведения обо всех компонентах PRIME. Файлы текущей версии не менялись. Сохрани отчёт для поддержки.",
                    StatusTitle = "Предыдущие файлы остались на месте"
                }, true);
            }
            phase("move-files");
            if (cancelled()) { return new InstallResult { Cancelled = true }; }
            // From here on cancellation is no longer checked: the steps run through to success or
            // to a rollback.
            ops.BeginRecovery();
            // current names the step in progress, so an exception thrown inside Swap is reported
            // as move-files and one thrown by Register as register.
            var current = "move-files";
            try
            {
                var swap = ops.Swap();
                if (!swap.Ok)
                {
                    // These swap outcomes leave nothing to roll back, so recovery is closed with
                    // Complete instead of Restore. Every other swap failure goes through Recover.
                    if (swap.PreviousUnchanged || swap.Restored || swap.Operation == "final-process-check")
                    {
                        ops.Complete();
                        return Failed(SetupFailure.FromSwap(swap), swap.Operation == "final-process-check");
                    }
                    return Recover(SetupFailure.FromSwap(swap));
                }
                current = "configure";
                phase(current);
                code = ops.Run(target, "--wait -Install --setup-managed", current);
                if (code != 0) { return Recover(SetupFailure.FromChild(current, code)); }
                current = "verify-final";
                phase(current);
                code = ops.Run(target, "--verify-package --setup-managed", current);
                if (code != 0) { return Recover(SetupFailure.FromChild(current, code)); }
                current = "register";
                phase(current);
                ops.Register();
                ops.Complete();
                phase("complete");
                return new InstallResult { Ok = true };
            }
            catch (Exception ex)
            {
                return Recover(SetupFailure.From(current, InstallSwap.NativeCode(ex)));
            }
        }

        /// <summary>
        /// Any exception from Restore is swallowed and counts as not restored, and restored needs
        /// both Ok and PreviousAvailable. For example, configure exiting with 3 and then a clean
        /// Restore gives Kind restored, while a Restore that throws gives recovery-required. In
        /// both cases the original cause's title and message go into StatusMessage, and
        /// RetryAllowed stays false.
        /// </summary>
        InstallResult Recover(SetupFailure cause)
        {
            RecoveryResult result = null;
            try
            {
                phase("rollback");
                result = ops.Restore();
            }
            catch { }
            var restored = result != null && result.Ok && result.PreviousAvailable;
            return new InstallResult
            {
                PreviousRestored = restored,
                Failure = new SetupFailure
                {
                    Kind = restored ? "restored" : "recovery-required",
                    Title = restored ? "Предыдущая версия возвращена" : "Нужна помощь с восстановлением",
                    Message = restored ? "Обновление не завершилось. Прежний PRIME снова доступен; настройки и ветка сохранены." : "Обновление не завершилось. Автоматическое восстановление не подтверждено. Не запускаем непроверенные файлы — сохрани отчёт для поддержки.",
                    StatusTitle = restored ? "Прежние файлы и регистрация проверены" : "Файлы восстановления и журнал сохранены",
                    StatusMessage = cause.Title + ". " + cause.Message
                }
            };
        }

        static InstallResult Failed(SetupFailure failure, bool retry = false)
        {
            return new InstallResult { Failure = failure, RetryAllowed = retry };
        }
    }
}
