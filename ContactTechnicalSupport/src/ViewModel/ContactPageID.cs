/*
 * Page identifiers numbered implicitly, from NONE at zero through END at eight.
 */
using IXVEVO.SupportFramework.Common.AppProperties;
using System.Windows;
using System.Windows.Threading;

namespace ContactTechnicalSupport.ViewModel
{  
   public enum ContactPageID {NONE,STEP_1,STEP_2,STEP_3,CHAT,EXCEPTION,CCLS_QUERY,OUTSIDE_WORKING_HOURS,END}		
}
