namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Response from a send shell / send script command ...
    /// </summary>
    public class CommandResponse {

        /// <summary>
        /// Status of the command - Invalid, Success, Failed, Fatal
        /// </summary>
        public CommandResponse_Status Status;

        /// <summary>
        /// Name Value Pair response from the module
        /// </summary>
        public string Message;

        /// <summary>
        /// Original command without newline
        /// </summary>
        public string Command;

        /// <summary>
        /// Error code of command (only valid if failed)
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// Class constructor ...
        /// </summary>
        public CommandResponse() {
            // Defaults to Failed so a response that is never filled in does not read as success.
            // ErrorCode starts at -1 and Command stays null.
            Status = CommandResponse_Status.Failed;
            Message = null;
            ErrorCode = -1;
        }

        /// <summary>
        /// Check the command to see if it really really worked ...
        /// </summary>
        public bool TotalSuccess {
            // Only Success counts. Invalid, Failed and Fatal all return false.
            get { return Status == CommandResponse_Status.Success; }
        }
    }
}
