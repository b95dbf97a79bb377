/*
 * Page indexes with explicit values spaced by five, 845 through 865.
 */
namespace ContactTechnicalSupport.ViewModel
{
    public enum CTSPageIndex{CCLSQuery=845,Step1=850,Step2=855,Step3=860,ChatWindow=865};
}
