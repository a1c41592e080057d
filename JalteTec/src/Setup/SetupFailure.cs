/*
 * Turns setup step failures, child process exit codes and folder swap results into user-facing
 * failure records: a kind tag, a Russian title and message, and optionally a status line about the
 * previous installation. FromChild splits a child's code into a Windows code or a plain exit code.
 * From then classifies it by those codes and the step name. FromSwap starts from that
 * classification and overrides it for swap cases. Every record is built through New.
 */
namespace JalteTec.Setup {
	internal sealed class SetupFailure {
		internal string Title;
		internal string Message;
		internal string Kind;
		internal string StatusTitle;
		internal string StatusMessage;
		/// <summary>
		/// The final-process-check operation replaces any code-based choice. After that, at most
		/// one status pair is set, checked in the order PreviousUnchanged, Restored,
		/// BackupRetained.
		/// </summary>
		internal static SetupFailure FromSwap(SwapResult result) {
			// "move-files" matches no step-specific rule in From, so only the native code decides
			// here. Codes 225, 226, 2 and 3 keep From's record.
			SetupFailure failure = From("move-files", result.NativeCode, null);
			if (result.NativeCode == 32 || result.NativeCode == 33) failure = New("busy", "Не удалось заменить файлы", "Windows сообщает, что папку или файл использует другой процесс.\nВыйди из PRIME через значок в трее и повтори установку.");
			else if (result.NativeCode == 5) failure = New("access", "Не удалось заменить файлы", "Windows отказала в доступе к папке PRIME.\nПричина отказа ещё не определена. Сохрани отчёт для поддержки.");
			else if (failure.Kind == "unknown") failure = New("unknown", "Не удалось заменить файлы", "Ошибка произошла при замене установки PRIME. Причину определить не удалось.\nСохрани отчёт и передай его в поддержку.");
			if (result.Operation == "final-process-check") {
				failure = New(result.InspectionIncomplete ? "unknown" : "busy", "Обновление приостановлено", result.InspectionIncomplete ? "Не удалось подтвердить завершение компонентов PRIME. Файлы не менялись. Сохрани отчёт для поддержки." : "Перед заменой снова обнаружен работающий компонент или игра. Заверши игру и выйди из PRIME, затем повтори проверку.");
			}
			// If none of the three flags is set, StatusTitle and StatusMessage stay null.
			if (result.PreviousUnchanged) { failure.StatusTitle = "Предыдущие файлы остались на месте"; failure.StatusMessage = "Замена папки не началась. Сохрани отчёт: в нём операция и код Windows."; }
			else if (result.Restored) { failure.StatusTitle = "Предыдущая установка возвращена"; failure.StatusMessage = "Новую папку установить не удалось. Предыдущая возвращена на место. Сохрани отчёт для поддержки."; }
			else if (result.BackupRetained) { failure.StatusTitle = "Не удалось вернуть предыдущую установку"; failure.StatusMessage = "Резервная папка сохранена. Её путь есть в отчёте. Передай отчёт в поддержку для восстановления."; }
			return failure;
		}
		internal static SetupFailure FromChild(string step, int code) {
			// Codes from 40000 through 40000+0xffff carry a Windows code offset by 40000. For
			// example, 40005 gives native code 5, so the kind is "access". Other codes are treated
			// as plain exit codes.
			if (code >= 40000 && code <= 40000 + 0xffff) return From(step, code - 40000, null);
			return From(step, null, code);
		}
		/// <summary>
		/// The first matching rule wins. For example, step "close" with native code 5 gives
		/// "access", not "busy".
		/// </summary>
		internal static SetupFailure From(string step, int? nativeCode = null, int? exitCode = null) {
			if (nativeCode == 225 || nativeCode == 226) return New("blocked", "Windows заблокировала файл", "Защита не разрешила запустить компонент JALTETEC.\nУстановка остановлена. Передай сведения об ошибке в поддержку.");
			if (nativeCode == 2 || nativeCode == 3 || exitCode == 2) return New("missing", "Не найден компонент установки", "Нужный файл отсутствует. Проверь журнал защиты Windows\nи передай отчёт в поддержку PRIME.");
			if (nativeCode == 5) return New("access", "Windows отказала в доступе", "Установщику не удалось получить доступ к файлу.\nСохрани отчёт и передай его в поддержку PRIME.");
			if (nativeCode == 32 || nativeCode == 33 || (step == "close" && exitCode == 1)) return New("busy", "Приложение ещё работает", "Выйди из JALTETEC через меню в трее.\nЕсли ошибка повторяется, сохрани отчёт для поддержки.");
			if ((step == "verify" || step == "verify-final") && exitCode == 3) return New("integrity", "Проверка файлов не пройдена", "Пакет неполный или изменён. Установка остановлена.\nСохрани отчёт и проверь журнал защиты Windows.");
			return New("unknown", "Установка не завершена", "Компонент установки завершился с ошибкой.\nСохрани сведения и передай их в поддержку PRIME.");
		}
		private static SetupFailure New(string kind, string title, string message) { return new SetupFailure { Kind = kind, Title = title, Message = message }; }
	}
}
