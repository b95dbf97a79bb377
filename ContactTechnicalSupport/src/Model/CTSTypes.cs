/*
 * Contact modes; MainWindow pins its height at 392 only for Call.
 */
using System.Security.Cryptography.X509Certificates;
using System.Web.UI.WebControls;

namespace ContactTechnicalSupport.Model
{
    public enum CTSTypes{NONE=0,LMIChat,LMIChatReboot,LMIChatCallback,CallMe,CallHP,Call}


}
