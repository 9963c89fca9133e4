namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Log Line for the Modules.Connection logging system.
    /// </summary>
    public class CommsLogLine {
        /// <summary>Log text</summary>
        public string Text;
        /// <summary>Log type</summary>
        public CommsLogLine_Type Type;

        /// <summary>
        /// Class constructor  ...
        /// </summary>
        /// <param name="Type">Log type</param>
        /// <param name="Text">Log text</param>
        public CommsLogLine(CommsLogLine_Type Type, string Text) {
            // Both values are stored as given. Text may be null.
            this.Text = Text;
            this.Type = Type;
        }
    }
}
