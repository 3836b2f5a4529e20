/*
 * Outcome record shared by many responses: a success flag, an integer code taken from ResultCode
 * and a message. A new instance and SetSuccess both produce success with an empty message. Every
 * failure setter routes through SetServiceStatus, which looks up the text with
 * errorMsg_IT.GetMessage.
 */
namespace recapweb.Interfaces
{
    public class ServiceStatus
    {
        public bool executionStatus { get; set; }
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
        /// <summary>
        /// Starts as success, so a response holding this object reports success unless something
        /// changes it.
        /// </summary>
        public ServiceStatus()
        {
            executionStatus = true;
            errorCode = (int)ResultCode.Success;
            errorMessage = "";
        }
        public void SetSuccess()
        {
            executionStatus = true;
            errorCode = (int)ResultCode.Success;
            errorMessage = "";
        }
        public void SetBadParameters()
        {
            SetServiceStatus(false, ResultCode.BadParameters);
        }
        public void SetGenericException()
        {
            SetServiceStatus(false, ResultCode.GenericException);
        }
        public void SetOperationFailed()
        {
            SetServiceStatus(false, ResultCode.OperationFailed);
        }

        /// <summary>
        /// Failure with any ResultCode; SetBadParameters, SetGenericException and
        /// SetOperationFailed are fixed shortcuts for it.
        /// </summary>
        public void SetKoAction(ResultCode resultCode)
        {
            SetServiceStatus(false, resultCode);
        }

        public void SetServiceStatus(bool executionStatus, ResultCode resultCode)
        {
            this.executionStatus = executionStatus;
            this.errorCode = (int)resultCode;
            // The message always comes from the code, so errorMessage can't be set on its own
            // through these methods.
            this.errorMessage = errorMsg_IT.GetMessage(resultCode);
        }
    }
}
