namespace Renmeza.Torridon.StandardModules
{
    public class CommandResponse
    {
        public CommandResponse_Status Status;
        public int ErrorCode;
        public string Message;
        public bool TotalSuccess
        {
            get
            {
                return this.Status == CommandResponse_Status.Success;
            }
        }
        public CommandResponse()
        {
            this.Status = CommandResponse_Status.Success;
            this.ErrorCode = 0;
            this.Message = "";
        }
    }
}
