using System;
using System.Collections.Generic;
using System.Management;
using log4net;
using System.Reflection;
using System.Diagnostics.Eventing.Reader;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    /// <summary>
    /// Represents a query to get data from the agent's device.
    /// </summary>
    public class AgentDataQuery
    {
        #region Nested classes

        /// <summary>
        /// Provides the members of a property enumerable.
        /// </summary>
        private interface IPropertyEnumerable
        {
            /// <summary>
            /// Gets the value of the property <paramref name="propertyName"/>.
            /// </summary>
            object this[string propertyName] { get; }

            /// <summary>
            /// Advances the enumerator to the next element in the enumerable object (if any) and sets the current value with the properties of the next element.
            /// </summary>
            bool MoveNext();

            /// <summary>
            /// Invokes a method on the objects of the enumerable.
            /// </summary>
            object InvokeMethod(String methodName, String[] argList);
        }
        /// <summary>
        /// Abstration of a ManagementObject enumerator.
        /// </summary>
        private class ManagementProperties : IPropertyEnumerable
        {
            // The current WMI object we're enumerating on.
            private ManagementBaseObject _baseObject;

            // The result set, disposed with its enumerator once the enumeration ends.
            private ManagementObjectCollection _result;

            // The enumerator used to move forward in our result set.
            private ManagementObjectCollection.ManagementObjectEnumerator _enumerator;

            /// <summary>
            /// Instantiate a new ManagementProperties with <paramref name="query"/>.
            /// </summary>
            /// <param name="query">The query to run on the WMI server.</param>
            /// <param name="scope">Namespace.</param>
            public ManagementProperties(string query, string scope)
            {
                // With the searcher's default options, errors in the query may appear only while
                // iterating, which is why MoveNext catches them.
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope, query))
                {
                    _result = search.Get();
                }

                _enumerator = _result.GetEnumerator();
            }

            /// <summary>
            /// <see cref="List{T}.this[int]"/>
            /// </summary>
            public object this[string propertyName]
            {
                // Valid only after MoveNext has returned true; before that _baseObject is null and
                // this throws. An unknown property name throws instead of returning null.
                get { return _baseObject[propertyName]; }
            }

            /// <summary>
            /// <see cref="List{T}.Enumerator.MoveNext"/>
            /// </summary>
            public bool MoveNext()
            {
                try
                {
                    bool ret = _enumerator.MoveNext();
                    if( ret )
                    {
                        _baseObject = _enumerator.Current;
                    }
                    else
                    {
                        _enumerator.Dispose();
                        _result.Dispose();
                    }

                    return ret;
                }
                catch( Exception e )
                {
                    // Any failure ends the iteration as if the result set were exhausted, so a
                    // caller sees the same result for a failure and an empty set; the log tells
                    // them apart.
                    LOG.Warn( "Error while iterating on a WMI result set", e );
                    _enumerator.Dispose();
                    _result.Dispose();
                    return false;
                }
            }

            /// <summary>
            /// <see cref="ManagementObject.InvokeMethod"/>
            /// </summary>
            /// <param name="methodName">Name of the method to call</param>
            /// <param name="argList">Array of the method's arguments</param>
            public object InvokeMethod( string methodName, string[] argList )
            {
                // Acts on the object at the enumerator's current position, so MoveNext must have
                // returned true first.
                ManagementObject wmiObject = ( ManagementObject ) _enumerator.Current;
                return wmiObject.InvokeMethod( methodName, argList );
            }
        }

        /// <summary>
        /// Lets in-memory rows go through the same Read methods as query results. Each row is one
        /// dictionary keyed by property name.
        /// </summary>
        private class NativeDictionary : IPropertyEnumerable
        {
            private List<Dictionary<string, object>>.Enumerator _enumerator;
            private Dictionary<string, object> _currentDictionary;

            public NativeDictionary( List<Dictionary<string, object>> dictionaryList )
            {
                // The list enumerator is a struct kept in a mutable field, so MoveNext advances
                // this stored copy. Changing the list after construction makes MoveNext throw
                // InvalidOperationException.
                this._enumerator = dictionaryList.GetEnumerator();
            }

            public object this[ string propertyName ]
            {
                get
                {
                    // A missing key throws KeyNotFoundException; only a key present with a null
                    // value reads as null.
                    return this._currentDictionary[ propertyName ];
                }
            }

            public bool MoveNext()
            {
                bool ret = this._enumerator.MoveNext();
                if( ret )
                {
                    this._currentDictionary = this._enumerator.Current;
                }

                return ret;
            }

            public object InvokeMethod( string methodName, string[] argList )
            {
                throw new NotImplementedException();
            }
        }

        private class WindowsEventsLog : IPropertyEnumerable
        {
            // The WWindows Event browser
            private EventLogReader _eventLogReader;
            // The data for the current event
            private Dictionary<string, object> _currentEvent;
            // The Windows Event channel kind
            private string _channel;

            /// <summary>
            /// Builds an instance to read logs from the Windows Events Log.
            /// </summary>
            /// <param name="channel">Channel's name (System, Application)</param>
            /// <param name="xpathQuery">Query to select data.</param>
            public WindowsEventsLog( string channel, string xpathQuery )
            {
                EventLogQuery eventLogQuery = new EventLogQuery( channel, PathType.LogName, xpathQuery );
                this._eventLogReader = new EventLogReader( eventLogQuery );
                this._channel = channel;
            }

            /// <summary>
            /// Gets the property value from the current event read on <see cref="_eventLogReader"/>.
            /// </summary>
            /// <param name="propertyName">Name of the property to read.</param>
            public object this[ string propertyName ]
            {
                get
                {
                    return this._currentEvent[ propertyName ];
                }
            }

            /// <summary>
            /// Move to the next event from the <see cref="EventLogReader"/> and reads the current event properties to <see cref="_currentEvent"/>.
            /// </summary>
            public bool MoveNext()
            {
                // ReadEvent returns null once the query has no more matching events.
                EventRecord currentEvent = this._eventLogReader.ReadEvent();
                if( currentEvent == null )
                {
                    return false;
                }

                this._currentEvent = new Dictionary<string, object>();

                // Most fields are stored as strings and parsed back by the Read methods. Nullable
                // members without a value turn into an empty string.
                this._currentEvent[ "ProviderEventGuid" ] = currentEvent.ProviderId.ToString();
                this._currentEvent[ "Version" ] = currentEvent.Version.ToString();                
                this._currentEvent[ "Task" ] = currentEvent.Task.ToString();
                this._currentEvent[ "Opcode" ] = currentEvent.Opcode.ToString();
                this._currentEvent[ "Keywords" ] = currentEvent.Keywords.ToString();
                this._currentEvent[ "EventRecordId" ] = currentEvent.RecordId.ToString();
                this._currentEvent[ "CorrelationActivityId" ] = currentEvent.RelatedActivityId.ToString();
                this._currentEvent[ "ExecutionProcessId" ] = currentEvent.ProcessId.ToString();
                this._currentEvent[ "Channel" ] = this._channel;
                this._currentEvent[ "Level" ] = currentEvent.Level.ToString();
                this._currentEvent[ "ProviderName" ] = currentEvent.ProviderName;
                // Stored as an int, unlike the other fields.
                this._currentEvent[ "WinEventID" ] = currentEvent.Id;
                // Needs a creation time: Value throws InvalidOperationException when TimeCreated
                // is null.
                this._currentEvent[ "DateTime" ] = currentEvent.TimeCreated.Value;

                try
                {
                    // FormatDescription can throw. The event is still returned, with a placeholder
                    // message instead of the text.
                    _currentEvent[ "Message" ] = currentEvent.FormatDescription();
                }
                catch
                {
                    _currentEvent[ "Message" ] = "!WARNING: Unable to parse message format";
                }

                return true;
            }
            
            #region Not Implemented
            /// <summary>
            /// Throws an <see cref="NotImplementedException"/>.
            /// </summary>
            /// <exception cref="NotImplementedException"><see cref="InvokeMethod(string, string[])"/> is not implemented.</exception>
            public object InvokeMethod( string methodName, string[] argList )
            {
                throw new NotImplementedException();
            }
            #endregion Not Implemented
        }
        #endregion Nested classes

        /// <summary>
        /// Set once by the chosen constructor; it fixes which source every Read method pulls values
        /// from.
        /// </summary>
        private IPropertyEnumerable _propertyEnumerable;

        /// <summary>
        /// Defaults to the root\cimv2 namespace.
        /// </summary>
        public AgentDataQuery( string query )
            : this( query, @"root\cimv2" )
        { }

        /// <summary>
        /// Builds an instance to query the WMI server.
        /// </summary>
        /// <param name="query">The query to run.</param>
        /// <param name="scope">Namespace.</param>
        public AgentDataQuery( String query, string scope )
        {
            this._propertyEnumerable = new ManagementProperties( query, scope );
        }

        /// <summary>
        /// Create a new query to read the Windows Events Logging (System, Application, Security, etc).
        /// </summary>
        /// <param name="channel">The channel to read</param>
        /// <param name="levels">The logging levels to select</param>
        /// <param name="latestDate">The oldest date of the events we want to fetch</param>
        public AgentDataQuery( String channel, String levels, DateTime latestDate )
        {
            // Expects latestDate to hold a UTC time with Unspecified kind. The round-trip format
            // then has no zone suffix, and the appended Z marks the value as UTC.
            String date = latestDate.ToString( "o" ) + "Z";
            // levels goes in verbatim as a boolean XPath condition, e.g. "Level=1 or Level=2". The
            // parentheses keep its "or" from binding to the time test. Only events strictly newer
            // than the date match.
            String xpath = String.Format( "Event/System[({0}) and TimeCreated[@SystemTime > '{1}']]", levels, date );

            // The reader is built here, so a bad channel name or an invalid XPath throws from this
            // constructor rather than from MoveNext.
            this._propertyEnumerable = new WindowsEventsLog( channel, xpath );
        }

        public AgentDataQuery( List<Dictionary<string, object>> dictionaryList )
        {
            this._propertyEnumerable = new NativeDictionary( dictionaryList );
        }
        /// <summary>
        /// Must return true before any Read call; each true result replaces the current row.
        /// </summary>
        public bool MoveNext()
        {
            return this._propertyEnumerable.MoveNext();
        }

        /// <summary>
        /// Reads a string
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The string to read.</returns>
        public string ReadString( string propertyName )
        {
            // A null value gives null; otherwise the text is trimmed.
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            return baseValue.ToString().Trim();
        }

        /// <summary>
        /// Reads an Unsigned Short value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The Unsigned Short value to read.</returns>
        public UInt16 ReadUshort( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            // Conversion uses the current culture. Null reads as 0, non-numeric text throws
            // FormatException and values out of range throw OverflowException. The numeric readers
            // below follow the same rules.
            return Convert.ToUInt16( value );
        }

        /// <summary>
        /// Reads an integer value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The integer to read.</returns>
        public int ReadInt( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            return Convert.ToInt32( value );
        }

        /// <summary>
        /// Reads an Unsigned Integer value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The Unsigned Integer value to read.</returns>
        public uint ReadUint( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            return Convert.ToUInt32( value );
        }

        /// <summary>
        /// Reads an long integer value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The long integer value to read.</returns>
        public long ReadLong( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            return Convert.ToInt64( value );
        }

        /// <summary>
        /// Reads a boolean value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The boolean value to read.</returns>
        public bool ReadBool( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return false;
            }

            string value = baseValue.ToString().Trim();
            // Accepts only "True" or "False" in any case, after trimming; text such as "1" throws
            // FormatException.
            return Convert.ToBoolean( value );
        }

        /// <summary>
        /// Reads an unsigned long integer value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The unsigned long integer value to read.</returns>
        public ulong ReadUlong( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            return Convert.ToUInt64( value );
        }

        /// <summary>
        /// Reads an double value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The double value to read.</returns>
        public double ReadDouble( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            // Parsed with the current culture's separators. Under a culture using a decimal comma,
            // "1.5" reads as 15 because the dot is taken as a group separator.
            return Convert.ToDouble( value );
        }

        /// <summary>
        /// Reads an float value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The float value to read.</returns>
        public float ReadFloat( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return 0;
            }

            string value = baseValue.ToString().Trim();
            return Convert.ToSingle( value );
        }

        /// <summary>
        /// Reads an DateTime value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The DateTime value to read.</returns>
        public DateTime ReadDateTime( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return default( DateTime );
            }

            string value = baseValue.ToString();
            // Parsed with the current culture and without trimming. WMI DMTF strings need
            // ReadManagementDateTime instead.
            return Convert.ToDateTime( value, System.Globalization.CultureInfo.CurrentCulture );
        }

        /// <summary>
        /// Reads a nullable string
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The string to read.</returns>
        public string ReadNullableString( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            // Same behaviour as ReadString.
            return baseValue.ToString().Trim();
        }
        
        /// <summary>
        /// Unlike the non-nullable readers, text that fails to convert yields null instead of
        /// throwing, so null means either absent or unreadable.
        /// </summary>
        public int? ReadNullableInt( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                return new Nullable<int>( Convert.ToInt32( value ) );
            }
            catch
            {
            }

            return null;
        }

        public bool? ReadNullableBool( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                return new Nullable<bool>( Convert.ToBoolean( value ) );
            }
            catch
            {
            }

            return null;
        }

        public uint? ReadNullableUint( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                return new Nullable<uint>( Convert.ToUInt32( value ) );
            }
            catch
            {
            }

            return null;
        }

        public long? ReadNullableLong( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();
            try
            {
                return new Nullable<long>( Convert.ToInt64( value ) );
            }
            catch
            {
            }

            return null;
        }

        public ulong? ReadNullableUlong( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                return new Nullable<ulong>( Convert.ToUInt64( value ) );
            }
            catch
            {
            }

            return null;
        }

        public double? ReadNullableDouble( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                return new Nullable<Double>( Convert.ToDouble( value ) );
            }
            catch
            {
            }

            return null;
        }

        public DateTime? ReadNullableDateTime( string propertyName )
        {
            object baseValue = this._propertyEnumerable[ propertyName ];
            if( baseValue == null )
            {
                return null;
            }

            string value = baseValue.ToString().Trim();

            try
            {
                // Uses the current culture, the same as ReadDateTime.
                return new DateTime?( Convert.ToDateTime( value ) );
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads an WMI DateTime value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>The DateTime value to read.</returns>
        public DateTime ReadManagementDateTime( string propertyName )
        {
            object baseValue = this._propertyEnumerable[propertyName];
            if( baseValue == null )
            {
                return default( DateTime );
            }

            string value = baseValue.ToString().Trim();            
            // The converter applies the minute offset carried in the DMTF string and returns local
            // time. Converting to UTC makes the result independent of the machine's time zone.
            return ManagementDateTimeConverter.ToDateTime(value).ToUniversalTime();
        }

        /// <summary>
        /// Only the query-backed source supports this; the dictionary and event-log sources throw
        /// NotImplementedException.
        /// </summary>
        public object InvokeMethod( string methodName, string[] argList )
        {
            return this._propertyEnumerable.InvokeMethod( methodName, argList );
        }

        private static readonly ILog LOG = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
    }
}
