namespace Quavavo.Britetix.Tasks
{
    public sealed class TaskResult
    {
        /// <summary>
        /// Ok always returns this one shared instance. Its Message is never shown, because ToString
        /// prints "Ok" and AddToLog writes nothing for ok results.
        /// </summary>
        private static readonly TaskResult OkInstance = new TaskResult("", null, false, false);

        // Der Log-Text
        private string Message { get; }

        // Die Nachricht für den Anwender
        public string UserMessage { get; }
        
        // true wenn die Aktion eine Warnung ausgelöst hat
        public bool IsWarning { get; }

        // true wenn die Aktion fehlgeschlagen ist
        public bool IsError { get; }

        // true wenn die Aktion sich wie erwartet beendet hat
        public bool IsOk => !IsWarning && !IsError;

        // Privater Konstruktor
        private TaskResult(string message, string userMessage, bool isWarning, bool isError)
        {
            this.Message = message;
            this.UserMessage = userMessage;
            this.IsWarning = isWarning;
            this.IsError = isError;
        }

        public static TaskResult Ok()
        {
            return TaskResult.OkInstance;
        }

        public static TaskResult Error(string message, string userMessage)
        {
            return new TaskResult(message, userMessage, false, true);
        }

        public override string ToString()
        {
            if (!this.IsOk)
            {
                return (this.IsError ? "Fehler: " : "Warnung: ") + this.Message;
            }

            return "Ok";
        }

        /// <summary>
        /// Returns itself so that a result can be logged and passed on in one expression.
        /// </summary>
        public TaskResult AddToLog()
        {
            if (this.IsError)
            {
                Log.Error(this.Message);
            }
            if (this.IsWarning)
            {
                Log.Warning(this.Message);
            }

            return this;
        }
    }
}
