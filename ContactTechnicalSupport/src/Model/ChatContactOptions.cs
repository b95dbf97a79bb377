/*
 * Holds the contact-options reply deserialized from JSON and answers questions about it. The Get
 * methods and IsOpen read only the first entry of ContactOptionsFull, and fall back to an empty
 * string, false or 0 when the list is null, empty or starts with a null entry. IsOpen and
 * GetRemainingOpenTime both count openStatus as open only when it equals "true" in any letter
 * case. IsInsideWorkingHours combines the remaining minutes with CCLSQueryTime, which the client
 * stamps when the reply arrives. FormatData, by contrast, walks every entry and replaces <br> tags
 * with newlines; the client calls it right after stamping the time.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ContactTechnicalSupport.Model
{
    /// <summary>
    /// No DataMember sets a Name, so member names are the JSON keys and must match exactly in case,
    /// for example "ContactOptionsFull" but "chatQueue".
    /// </summary>
    [DataContract]
    public class ChatContactOptions
    {
        [DataMember]
        public string Sequence
        {
            get;
            set;
        }

        [DataMember]
        public List<ChatContactOptionItem> ContactOptionsFull { get; set; }

        /// <summary>
        /// Returns the chatQueue of the first entry, or an empty string when that value or any
        /// level above it is missing.
        /// </summary>
        public string GetChannelName()
        {
            if (ContactOptionsFull == null)
            {
                return "";
            }
            if (ContactOptionsFull.Count == 0)
            {
                return "";
            }

            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return "";
            }

            if (serviceInfo.chatQueue != null)
            {
                return serviceInfo.chatQueue;
            }
            return "";
        }

        /// <summary>
        /// Same fallbacks as GetChannelName, applied to companyId.
        /// </summary>
        public string GetCompanyID()
        {
            if (ContactOptionsFull == null)
            {
                return "";
            }
            if (ContactOptionsFull.Count == 0)
            {
                return "";
            }

            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return "";
            }

            if (serviceInfo.companyId != null)
            {
                return serviceInfo.companyId;
            }
            return "";
        }

        /// <summary>
        /// Unlike GetChannelName, returns whDesc as stored, so the result can be null when the
        /// first entry lacks it. After FormatData it holds newlines where the reply had &lt;br&gt;
        /// tags.
        /// </summary>
        public string GetWorkingHours()
        {
            if (ContactOptionsFull == null)
            {
                return "";
            }
            if (ContactOptionsFull.Count == 0)
            {
                return "";
            }

            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return "";
            }
            return serviceInfo.whDesc;
        }

        /// <summary>
        /// "True" or "TRUE" gives true, while "yes", "1", null or an empty string give false.
        /// </summary>
        public bool IsOpen()
        {
            if (ContactOptionsFull == null)
            {
                return false;
            }
            if (ContactOptionsFull.Count == 0)
            {
                return false;
            }

            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(serviceInfo.openStatus))
            {
                return false;
            }
            if (serviceInfo.openStatus.ToLowerInvariant() == "true")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stays DateTime.MinValue until a reply is stamped; IsInsideWorkingHours reads that as
        /// never queried.
        /// </summary>
        private DateTime _cclsQueryTime = DateTime.MinValue;
        public DateTime CCLSQueryTime
        {
            get
            {
                return _cclsQueryTime;
            }
            set
            {
                _cclsQueryTime = value;
            }
        }

        /// <summary>
        /// Adds the remaining open minutes to the query time and compares the result with the
        /// current local time. If the service is open when queried at 10:00 with remainingOpenTime
        /// "45", the result is true until 10:45. A closed status gives 0 minutes, so the deadline
        /// equals the query time and the result is false from then on.
        /// </summary>
        public bool IsInsideWorkingHours()
        {
            if (_cclsQueryTime == DateTime.MinValue)
            {
                return false;
            }
            DateTime compareTime = CCLSQueryTime.AddMinutes(GetRemainingOpenTime());
            if (DateTime.Now < compareTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Minutes left, parsed from remainingOpenTime only while the status is open. A closed
        /// status or a null value gives 0, and so does unparsable or oversized text such as
        /// "45min", because the conversion exception is swallowed.
        /// </summary>
        public int GetRemainingOpenTime()
        {
            if (ContactOptionsFull == null)
            {
                return 0;
            }
            if (ContactOptionsFull.Count == 0)
            {
                return 0;
            }

            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return 0;
            }

            if (!string.IsNullOrEmpty(serviceInfo.openStatus) && serviceInfo.openStatus.ToLowerInvariant() == "true")
            {
                try
                {
                    return Convert.ToInt32(serviceInfo.remainingOpenTime);
                }
                catch (Exception)
                {
                }
            }

            return 0;
        }



        /// <summary>
        /// Like GetWorkingHours, returns whFee unchanged, so the result can be null.
        /// </summary>
        public string GetFee()
        {
            if (ContactOptionsFull == null)
            {
                return "";
            }
            if (ContactOptionsFull.Count == 0)
            {
                return "";
            }
            
            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];
            if (serviceInfo == null)
            {
                return "";
            }

            return serviceInfo.whFee;
        }

        /// <summary>
        /// Joins every phone group of the first entry as "Prefix Phone Suffix", one group per line.
        /// With groups ("Call", "123", "free") and ("Fax", "456", null), the result is "Call 123
        /// free", a newline, then "Fax 456 " with a trailing space, because a null part
        /// concatenates as an empty string.
        /// </summary>
        public string GetPhoneNumber()
        {
            if (ContactOptionsFull == null)
            {
                return "";
            }
            if (ContactOptionsFull.Count == 0)
            {
                return "";
            }
            
            ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[0];  
            if (serviceInfo == null)
            {
                return "";
            }

            if (serviceInfo.PhoneGroups == null)
            {
                return "";
            }

            StringBuilder strPhoneNumber = new StringBuilder();
            foreach (var phone in serviceInfo.PhoneGroups)
            {
                // A separator goes before every group but the first. The builder is never empty
                // after one group, because the two spaces are always appended.
                if (!string.IsNullOrEmpty(strPhoneNumber.ToString()))
                {
                    strPhoneNumber.Append(Environment.NewLine);
                }
                strPhoneNumber.Append(phone.Prefix+" "+ phone.Phone+" "+ phone.Suffix);
            }

            return strPhoneNumber.ToString();
        }

        /// <summary>
        /// Replaces &lt;br&gt;, &lt;br /&gt; and &lt;br/&gt; with Environment.NewLine in the phone
        /// parts and in the four description and fee fields of every entry, not just the first. A
        /// second run changes nothing, because no tags remain after the first pass.
        /// </summary>
        public void FormatData()
        {
            if (ContactOptionsFull == null)
            {
                return;
            }

            for (int i = 0; i < ContactOptionsFull.Count; i++)
            {
                ChatContactOptions.ChatContactOptionItem serviceInfo = ContactOptionsFull[i];

                // A null PhoneGroups list is skipped, and null or empty strings are left as they
                // are.
                if (serviceInfo.PhoneGroups != null)
                {
                    for (int j = 0; j < serviceInfo.PhoneGroups.Count; j++)
                    {
                        ChatContactOptions.ChatContactOptionItem.PhoneGroupsItem phoneGroup = serviceInfo.PhoneGroups[j];
                        if (!string.IsNullOrEmpty(phoneGroup.Prefix))
                        {
                            phoneGroup.Prefix = phoneGroup.Prefix.Replace("<br>", Environment.NewLine);
                            phoneGroup.Prefix = phoneGroup.Prefix.Replace("<br />", Environment.NewLine);
                            phoneGroup.Prefix = phoneGroup.Prefix.Replace("<br/>", Environment.NewLine);
                        }
                        if (!string.IsNullOrEmpty(phoneGroup.Phone))
                        {
                            phoneGroup.Phone = phoneGroup.Phone.Replace("<br>", Environment.NewLine);
                            phoneGroup.Phone = phoneGroup.Phone.Replace("<br />", Environment.NewLine);
                            phoneGroup.Phone = phoneGroup.Phone.Replace("<br/>", Environment.NewLine);
                        }
                        if (!string.IsNullOrEmpty(phoneGroup.Suffix))
                        {
                            phoneGroup.Suffix = phoneGroup.Suffix.Replace("<br>", Environment.NewLine);
                            phoneGroup.Suffix = phoneGroup.Suffix.Replace("<br />", Environment.NewLine);
                            phoneGroup.Suffix = phoneGroup.Suffix.Replace("<br/>", Environment.NewLine);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(serviceInfo.serviceDesc))
                {
                    serviceInfo.serviceDesc = serviceInfo.serviceDesc.Replace("<br>", Environment.NewLine);
                    serviceInfo.serviceDesc = serviceInfo.serviceDesc.Replace("<br />", Environment.NewLine);
                    serviceInfo.serviceDesc = serviceInfo.serviceDesc.Replace("<br/>", Environment.NewLine);
                }

                if (!string.IsNullOrEmpty(serviceInfo.countryServiceDesc))
                {
                    serviceInfo.countryServiceDesc = serviceInfo.countryServiceDesc.Replace("<br>", Environment.NewLine);
                    serviceInfo.countryServiceDesc = serviceInfo.countryServiceDesc.Replace("<br />", Environment.NewLine);
                    serviceInfo.countryServiceDesc = serviceInfo.countryServiceDesc.Replace("<br/>", Environment.NewLine);
                }

                if (!string.IsNullOrEmpty(serviceInfo.whFee))
                {
                    serviceInfo.whFee = serviceInfo.whFee.Replace("<br>", Environment.NewLine);
                    serviceInfo.whFee = serviceInfo.whFee.Replace("<br />", Environment.NewLine);
                    serviceInfo.whFee = serviceInfo.whFee.Replace("<br/>", Environment.NewLine);
                }

                if (!string.IsNullOrEmpty(serviceInfo.whDesc))
                {
                    serviceInfo.whDesc = serviceInfo.whDesc.Replace("<br>", Environment.NewLine);
                    serviceInfo.whDesc = serviceInfo.whDesc.Replace("<br />", Environment.NewLine);
                    serviceInfo.whDesc = serviceInfo.whDesc.Replace("<br/>", Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// One contact option as sent by the service. Every value, including openStatus and
        /// remainingOpenTime, arrives as a string and is interpreted by the outer class.
        /// </summary>
        [DataContract]
        public class ChatContactOptionItem
        {
            [DataMember]
            public string countryCd
            {
                get;
                set;
            }

            [DataMember]
            public string en
            {
                get;
                set;
            }

            [DataMember]
            public string timeZoneOffSet
            {
                get;
                set;
            }

            [DataMember]
            public string serviceType
            {
                get;
                set;
            }

            [DataMember]
            public string serviceDesc
            {
                get;
                set;
            }

            [DataMember]
            public string countryServiceDesc
            {
                get;
                set;
            }

            [DataMember]
            public string serviceUrl
            {
                get;
                set;
            }

            [DataMember]
            public string companyId
            {
                get;
                set;
            }

            [DataMember]
            public string chatQueue
            {
                get;
                set;
            }

            [DataMember]
            public string whDesc
            {
                get;
                set;
            }

            [DataMember]
            public string whFee
            {
                get;
                set;
            }

            [DataMember]
            public string whGroup
            {
                get;
                set;
            }

            [DataMember]
            public string whExceptions
            {
                get;
                set;
            }

            [DataMember]
            public string openStatus
            {
                get;
                set;
            }

            [DataMember]
            public string remainingOpenTime
            {
                get;
                set;
            }

            /// <summary>
            /// The phone lines that GetPhoneNumber joins and FormatData cleans of &lt;br&gt; tags.
            /// </summary>
            [DataMember]
            public List<PhoneGroupsItem> PhoneGroups { get; set; }

            [DataContract]
            public class PhoneGroupsItem
            {
                [DataMember]
                public string Prefix
                {
                    get;
                    set;
                }

                [DataMember]
                public string Phone
                {
                    get;
                    set;
                }

                [DataMember]
                public string Suffix
                {
                    get;
                    set;
                }
            }
        }
    }
}
