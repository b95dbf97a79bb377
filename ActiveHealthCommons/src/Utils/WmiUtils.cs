/*
 * Reads one property of the first instance of a WMI management class and returns it as a string. A
 * missing or null property raises an ArgumentException naming the property. No instances, or any
 * other WMI error, ends in an ArgumentException saying the path was not found, because the outer
 * catch swallows everything except ArgumentException.
 */
using System;
using System.Management;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class WmiUtils
    {


        public static String GetSingleWmiValue(String managementClassPath, String property)
        {
            using (var mgmtClass = new ManagementClass(managementClassPath))
            {
                try
                {
                    using (ManagementObjectCollection itemCollection = mgmtClass.GetInstances())
                    {
                        if (itemCollection.Count != 0)
                        {
                            foreach (ManagementObject instance in itemCollection)
                            {
                                try
                                {
                                    return instance[property].ToString();
                                }
                                catch (Exception )
                                {
                                    throw new ArgumentException(String.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                                }
                            }
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Rethrown so the property message is not replaced by the generic path message
                    // below.
                    throw;
                }
                catch (Exception )
                {

                }
            }
            throw new ArgumentException(String.Format("Management path '{0}' not found!", managementClassPath));
        }
    }
}
