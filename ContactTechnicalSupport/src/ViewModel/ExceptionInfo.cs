using ContactTechnicalSupport.Model;

namespace ContactTechnicalSupport.ViewModel
{
    /// <summary>
    /// What the exception overlay shows: the error, and the page its button leads to (END closes
    /// the program).
    /// </summary>
    public class ExceptionInfo
    {
        public ErrorInfo Error { get; private set; }
        public ContactPageID NextPageID { get; private set; }

        public ExceptionInfo(ErrorInfo error, ContactPageID nextPageID)
        {
            Error = error;
            NextPageID = nextPageID;
        }
    }
}
