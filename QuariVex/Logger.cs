using System;
using VersionConverter.Common;

namespace VersionConverter
{
    /// <summary>
    /// Журнал процесса импорта: события, на которые подписывается форма прогресса импорта
    /// </summary>
    public static class Logger
    {
        public delegate void LogEventHandler(string message);

        public delegate void MainOperationStartedHandler(string name, int operationsCount);

        public delegate void OperationStartedHandler(string name, OperationProgressType operationProgressType);

        public delegate void MainOperationEndedHandler();

        public delegate void MainOperationFailed(string message);

        /// <summary>
        /// Вид отображения хода выполнения дополнительной операции
        /// </summary>
        public enum OperationProgressType
        {
            Indeterminate,
            Determinate
        }

        public static event LogEventHandler OnNewMessage;

        public static event MainOperationStartedHandler OnMainOperationStarted;

        public static event OperationStartedHandler OnOperationStarted;

        public static event MainOperationEndedHandler OnMainOperationEnded;

        public static event MainOperationFailed OnMainOperationFailed;

        /// <summary>
        /// Writes one line to the log: the form appends the text as is, so the line break is added here.
        /// </summary>
        public static void WriteMessage(string message)
        {
            OnNewMessage?.Invoke(message + "\r\n");
        }

        public static void StartMainOperation(string name, int operationsCount)
        {
            OnMainOperationStarted?.Invoke(name, operationsCount);
        }

        public static void StartOperation(string name, OperationProgressType operationProgressType)
        {
            OnOperationStarted?.Invoke(name, operationProgressType);
        }

        public static void EndMainOperation()
        {
            OnMainOperationEnded?.Invoke();
        }

        public static void FailMainOperation(string message)
        {
            OnMainOperationFailed?.Invoke(message);
        }

        /// <summary>
        /// The root observer of an import. Every step reports through a NestedProgressObserver of
        /// weight 1, so the value that arrives here is the step's index plus its own share (0 to 1):
        /// the step index is floor(value). A step is announced on its first message, named by it;
        /// steps that reported no message are announced before it, so the count stays right.
        /// </summary>
        public class ProgressObserver : IProgressObserver
        {
            private const string NoMessageStepName = "(без сообщений)";

            private readonly int _operationsCount;
            private int _startedCount;

            public ProgressObserver(int operationsCount)
            {
                _operationsCount = operationsCount;
            }

            public void NotifyProgress(string message)
            {
                NotifyProgress(0, message);
            }

            public void NotifyProgress(double progress, string message)
            {
                var hasMessage = !string.IsNullOrEmpty(message);
                // Without a message the step is completing (FinallyNotify reports the step's end,
                // index + 1), so the step that ran is the one below the value.
                var step = hasMessage ? (int)Math.Floor(progress) : (int)Math.Ceiling(progress) - 1;
                // The form throws if more steps start than announced.
                step = Math.Min(step, _operationsCount - 1);
                while (_startedCount < step)
                {
                    _startedCount++;
                    StartOperation(NoMessageStepName, OperationProgressType.Determinate);
                }
                if (_startedCount == step)
                {
                    _startedCount++;
                    StartOperation(hasMessage ? message : NoMessageStepName, OperationProgressType.Determinate);
                }
                if (hasMessage)
                    WriteMessage(message);
            }
        }
    }
}
