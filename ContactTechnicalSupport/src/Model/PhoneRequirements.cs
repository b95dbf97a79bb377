/*
 * Four requirement levels; None is the default value, zero.
 */
namespace ContactTechnicalSupport.Model
{
   public enum PhoneRequirements{None,Mandatory,Optional,NotPresent}

}
