using System;
using System.Collections;
using System.IO;
using System.Reflection;
using IXVEVO.SupportFramework.Common.Security;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Utility that allows to make calls to .Net assembly and its classes without referencing it in Visual Studio
    /// Class instances and loaded assemblies are kept in memory as long as the application is running.
    /// </summary>
    public class DynamicInvoke
    {
        private static int debugLogFlag = 0;
        private static Hashtable AssemblyReferences = new Hashtable();
        private static Hashtable ClassReferences = new Hashtable();
        private static Hashtable ClassInstanceReferences = new Hashtable();
        private static Hashtable MemberReferences = new Hashtable();
        /// <summary>
        /// This is a process-wide switch read on every store lookup, so it must be set before the
        /// first Invoke that reaches the store.
        /// </summary>
        public static bool GACFromMicrosoftNET = false; // set to true to look at C:\Windows\Microsoft.Net\assembly. This is when gacutil is run on CLR 4.0 asselby to create assembly in C:\Windows\Microsoft.Net\assembly with featurs

        #region api

        /// <summary>
        /// Returns the path of a library file in the shared library store, or an empty string when
        /// none is found or any lookup step throws. Lookup is case-insensitive because the name is
        /// lowered first.
        /// </summary>
        private static string GetGacFile(string assemblyName, string gacFolder = "GAC_MSIL", bool notUseLatestVersion = false)
        {
            string gacfile = string.Empty;
            try
            {
                assemblyName = assemblyName.ToLower();
                string winPath = Path.GetPathRoot(Environment.SystemDirectory) + "Windows";
                string gacBasePath = DynamicInvoke.GACFromMicrosoftNET ? winPath + "\\Microsoft.NET\\assembly\\" + gacFolder + "\\" : winPath + "\\assembly\\" + gacFolder + "\\";
                string gacpath = gacBasePath + assemblyName;

                string[] directories = null;
                if (Directory.Exists(gacpath))
                {
                    directories = Directory.GetDirectories(gacpath); // 5.1.0051__31bf3856ad364e35 {4.0.0.0__31bf3856ad364e35}
                }
                if (directories == null)
                {
                    // The store folder is named without the extension, so "name.dll" is retried as
                    // "name". If that folder does not exist either, GetDirectories throws and the
                    // catch returns an empty string.
                    if (assemblyName.EndsWith(".dll") || assemblyName.EndsWith(".exe"))
                    {
                        assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf("."));
                        gacpath = gacBasePath + assemblyName;
                        directories = Directory.GetDirectories(gacpath);
                    }
                }
                if (directories != null)
                {
                    Version searchVersion = new Version("0.0.0.0");
                    for (var i = 0; i < directories.Length; i++)
                    {
                        // Empty version folders are skipped, so a leftover directory never wins
                        // the highest-version comparison.
                        if (Directory.GetFiles(directories[i]).Length > 0)
                        {
                            string gacVersion = directories[i].Substring(directories[i].LastIndexOf("\\") + 1); // 5.1.0051__31bf3856ad364e35
                            // When the latest version is not wanted, the first non-empty folder in
                            // enumeration order is returned, even if it holds no matching file, in
                            // which case the result is empty.
                            if (notUseLatestVersion)
                            {
                                gacfile = gacpath + "\\" + gacVersion + "\\" + assemblyName + ".dll";
                                if (!File.Exists(gacfile))
                                {
                                    gacfile = gacpath + "\\" + gacVersion + "\\" + assemblyName + ".exe";
                                }
                                if (!File.Exists(gacfile))
                                {
                                    gacfile = String.Empty;
                                }
                                return gacfile;
                            }

                            Version gacPathVersion;
                            if (GACFromMicrosoftNET)
                            {
                                gacPathVersion = new Version(gacVersion.Substring(gacVersion.IndexOf('_') + 1, gacVersion.IndexOf("__") - gacVersion.IndexOf('_') - 1)); // 5.1.0051__31bf3856ad364e35
                            }
                            else
                            {
                                gacPathVersion = new Version(gacVersion.Substring(0, gacVersion.IndexOf("_"))); // 5.1.0051__31bf3856ad364e35
                            }
                            // Only a strictly higher version replaces the current choice. If the
                            // highest folder holds neither a .dll nor an .exe, the result becomes
                            // empty even when a lower version had a file.
                            if (gacPathVersion > searchVersion)
                            {
                                searchVersion = gacPathVersion;
                                gacfile = gacpath + "\\" + gacVersion + "\\" + assemblyName + ".dll";
                                if (!File.Exists(gacfile))
                                {
                                    gacfile = gacpath + "\\" + gacVersion + "\\" + assemblyName + ".exe";
                                }
                                if (!File.Exists(gacfile))
                                {
                                    gacfile = String.Empty;
                                }
                            }
                            gacPathVersion = null;
                        }
                    }

                    searchVersion = null;
                }
            }
            catch (Exception e)
            {
                if (debugLogFlag == 1)
                    DebugLog.LogDebugMessage("GetGacFile exception: " + e.Message, DebugLog.IndentType.None);
            }
            return gacfile;
        }

        /// <summary>
        /// Holds the parameter array built by the most recent Invoke call. It is shared static
        /// state and is overwritten on every call.
        /// </summary>
        public static object[] LastParameterSet { get; set; }

        /// <summary>
        ///Invoke .Net assembly and class
        /// </summary>
        /// <param name="assemblyName">
        /// Name of the .net assembly being invoked.
        /// If assembly file path is specified (e.g. c:\windows\assembly\myassembly.dll) then assembly will be loaded from this specified path
        /// If assebmly name is specified explecitly without .dll or .exe extension (e.g. "Microsoft.Win32.TaskScheduler") then assembly file will be loached from local workign directory. 
        /// If file is not present in working directory then function will attempt to find and load assembly from GAC_MSIL folder under C:\Windows\assembly. 
        /// The advantage of specifying assembly name explecitly is that it does not require to specify full file path, which is useful if file may be loaced from Microsft.Net or Assemblies folders. 
        /// It will attempt to load from working directory first and if not found, then from GAC folders.
        /// If neither are present, then the function quits.
        /// </param>
        /// <param name="className">Name of the .net class to be instantiated. If not specified (null) then the object is not instantiated and member is called from mentioned class</param>
        /// <param name="memberName">Name of the .net class member (property, field or method) for which to call get function. If  not specified or null, the constructor is invoked</param>
        /// <param name="args">Parameters to be used for constructor or method. This argument is ignored for propery or field</param>
        /// <param name="classObject">If class has been already instantiated it can be passed if for reuse. Otherwise framework create class instance internally when necessary</param>
        /// <param name="reuseInstance">internally keeps reference to instantiated classes and reuses class when invoking the same method again to retain variables and state of instantiated class. If false then object is instantiated
        /// /// each time</param>
        public static object Invoke(string assemblyName, string className, string memberName = null, object args = null, object classObject = null, bool reuseInstance = true, bool notUseLatestVersion = false)
        {
            // to enable debugging:
            // HKLM\Software [\Wow6432Node] \Hewlett-Calmelix\DORDALIOTest\DynamicInvoke\debug => true 
            try
            {
                if (debugLogFlag == 0)
                {
                    // The registry lookup runs only while the flag is 0; afterwards it stays 1
                    // (logging on) or -1 (off) for the rest of the process, so changing the
                    // registry value later has no effect until restart. The Wow6432Node segment is
                    // inserted only when a syswow64 regsvr32.exe exists, and a missing value falls
                    // back to "false".
                    debugLogFlag = (Convert.ToBoolean(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + (File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + "windows\\syswow64\\regsvr32.exe") ? @"Wow6432Node\" : "") + @"Velvito-Calmelix\DORDALIOTest\DynamicInvoke", "debug", "false"))) ? 1 : -1;
                }

                string calledFrom = "DynamicInvoke.Invoke: ";
                if (debugLogFlag == 1)
                    DebugLog.LogDebugMessage(calledFrom + " entered", DebugLog.IndentType.Indent);

                bool isField = false;
                bool isProperty = false;
                bool isMethodInvoked = false;
                bool isReflectionInvoked = false;
                bool isConstructor = false;

                Assembly assembly = null;
                Type type = null;
                FieldInfo theField = null;
                PropertyInfo theProperty = null;
                MethodInfo theMethod = null;

                string classKey = assemblyName + "_" + className;
                Type[] tparams = new Type[] { };

                if (args == null)
                {
                    LastParameterSet = new object[] { };
                }
                else
                {
                    // Only a real array is spread into separate parameters. Any other single
                    // value, including a string, is wrapped as one parameter.
                    if (args.GetType().BaseType.Name == "Array")
                    {
                        LastParameterSet = (object[])args;
                        tparams = new Type[LastParameterSet.Length];
                        for (int i = 0; i < tparams.Length; i++)
                        {
                            if (LastParameterSet[i] == null)
                            {
                                // A null argument has no runtime type, so it is given as Object&
                                // to keep the array length right. An exact overload match then
                                // usually fails, and the code falls back to GetMethod or
                                // GetProperty by name alone.
                                tparams[i] = typeof(object).MakeByRefType(); // This actully returns "Object&" as type
                            }
                            else
                            {
                                tparams[i] = LastParameterSet[i].GetType();
                            }
                        }
                    }
                    else
                    {
                        LastParameterSet = new object[] { args };
                    }
                }
                // The member cache key includes only the argument count, not the argument types.
                // Two overloads with the same name and count share one entry, and whichever is
                // resolved first is reused for later calls.
                string memberKey = assemblyName + "_" + className + "_" + memberName + "_" + tparams.Length; // For every overloaded memberName, get the definition that matches passed args
                if (ClassReferences.ContainsKey(classKey))
                {
                    type = (Type)ClassReferences[classKey];
                }
                else
                {
                    if (AssemblyReferences.ContainsKey(assemblyName))
                    {
                        assembly = (Assembly)AssemblyReferences[assemblyName];
                    }
                    else
                    {
                        if (debugLogFlag == 1)
                            DebugLog.LogDebugMessage(calledFrom + " attempting to load " + assemblyName + " from local path", DebugLog.IndentType.None);
                        // The name is tried first as given, then with .dll, then with .exe, all
                        // relative to the working directory, and only then in the store.
                        if (File.Exists(assemblyName))
                        {
                            // Every file path, whether local or from the store, is checked for a
                            // valid signature before LoadFrom. A failed check returns null at once
                            // without trying the other locations.
                            if (Validation.VerifyHPSignature(assemblyName))
                            {
                                assembly = Assembly.LoadFrom(assemblyName);
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(String.Format("load assembly {0} failed due to signature verification failure", assemblyName), DebugLog.IndentType.None);
                                return null;
                            }
                        }
                        else if (File.Exists(assemblyName + ".dll"))
                        {
                            if (Validation.VerifyHPSignature(assemblyName + ".dll"))
                            {
                                assembly = Assembly.LoadFrom(assemblyName + ".dll");
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(String.Format("load assembly {0}.dll failed due to signature verification failure", assemblyName), DebugLog.IndentType.None);
                                return null;
                            }
                        }
                        else if (File.Exists(assemblyName + ".exe"))
                        {
                            if (Validation.VerifyHPSignature(assemblyName + ".exe"))
                            {
                                assembly = Assembly.LoadFrom(assemblyName + ".exe");
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(String.Format("load assembly {0}.exe failed due to signature verification failure", assemblyName), DebugLog.IndentType.None);
                                return null;
                            }
                        }
                        else
                        {
                            if (debugLogFlag == 1)
                                DebugLog.LogDebugMessage(calledFrom + assemblyName + " not found at local path, attempting to load from GAC_MSIL", DebugLog.IndentType.None);
                            // The folders are tried in this order, and the first one that yields a
                            // loaded assembly stops the search. A signature failure in any folder
                            // ends the whole call with null rather than trying the next folder.
                            string[] gacFolders = new string[] { "GAC_MSIL", "GAC_64", "GAC_32" };
                            foreach (string gacFolder in gacFolders)
                            {
                                string gacFile = GetGacFile(assemblyName, gacFolder, notUseLatestVersion);
                                if (gacFile != string.Empty)
                                {
                                    try
                                    {
                                        if (Validation.VerifyHPSignature(gacFile))
                                        {
                                            assembly = Assembly.LoadFrom(gacFile);
                                        }
                                        else
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage(String.Format("load GAC assembly {0} failed due to signature verification failure", gacFile), DebugLog.IndentType.None);
                                            return null;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (assembly != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (assembly == null)
                    {
                        if (debugLogFlag == 1)
                            DebugLog.LogDebugMessage(calledFrom + assemblyName + " is not loaded. Returning null", DebugLog.IndentType.Outdent);
                        return null;
                    }
                    // Assemblies and types are cached only after a successful load. A failed
                    // lookup is not remembered, so the next call searches the disk again.
                    if (!AssemblyReferences.ContainsKey(assemblyName))
                    {
                        AssemblyReferences.Add(assemblyName, assembly);
                    }

                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + "Getting class type " + className, DebugLog.IndentType.None);
                    type = assembly.GetType(className, false);
                }
                if (type == null)
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + className + " is not present in " + assemblyName + ". Returning null", DebugLog.IndentType.Outdent);
                    return null;
                }
                if (!ClassReferences.ContainsKey(classKey))
                {
                    ClassReferences.Add(classKey, type);
                }

                if (MemberReferences.ContainsKey(memberKey))
                {
                    if (MemberReferences[memberKey].GetType().Name.Contains("FieldInfo"))
                    {
                        theField = (FieldInfo)MemberReferences[memberKey];
                        isField = true;
                    }
                    else if (MemberReferences[memberKey].GetType().Name.Contains("PropertyInfo"))
                    {
                        theProperty = (PropertyInfo)MemberReferences[memberKey];
                        isProperty = true;
                    }
                    else if (MemberReferences[memberKey].GetType().Name.Contains("MethodInfo"))
                    {
                        theMethod = (MethodInfo)MemberReferences[memberKey];
                        isMethodInvoked = true;
                    }
                }
                else if (String.IsNullOrEmpty(memberName) || (!String.IsNullOrEmpty(memberName) && memberName == className))
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + "Constructor is being called for class " + className, DebugLog.IndentType.None);

                    isConstructor = true;
                    isReflectionInvoked = true;
                }
                else
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + "Getting member " + memberName + " from " + className, DebugLog.IndentType.None);
                    MemberInfo[] members = type.GetMember(memberName);
                    if (members.Length > 0)
                    {
                        // Only the first match decides the member kind. If a name matches members
                        // of other kinds, such as nested types or events, nothing is resolved and
                        // the call returns null below.
                        switch (members[0].MemberType)
                        {
                            case System.Reflection.MemberTypes.Field:
                                theField = type.GetField(memberName);
                                isField = true;
                                // Add throws if the key is already present; that is reached only
                                // through the cache check above, which makes this lookup path run
                                // once per key.
                                MemberReferences.Add(memberKey, theField);
                                break;
                            case System.Reflection.MemberTypes.Property:
                                theProperty = type.GetProperty(memberName, tparams);
                                if (theProperty == null)
                                {
                                    theProperty = type.GetProperty(memberName);
                                }
                                isProperty = true;
                                MemberReferences.Add(memberKey, theProperty);
                                break;
                            case System.Reflection.MemberTypes.Method:
                                theMethod = type.GetMethod(memberName, tparams);
                                if (theMethod == null)
                                {
                                    theMethod = type.GetMethod(memberName);
                                }
                                isMethodInvoked = true;
                                MemberReferences.Add(memberKey, theMethod);
                                break;
                        }
                    }
                }

                if (theField == null && theProperty == null && theMethod == null && !isConstructor)
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + memberName + " is not present in " + className + ". Returning null", DebugLog.IndentType.Outdent);
                    return null;
                }
                if (!isConstructor)
                {
                    if (isField)
                    {
                        // Static members need no instance, so an object is created or reused only
                        // for instance members and constructors.
                        isReflectionInvoked = !theField.IsStatic;
                    }

                    else if (isProperty)
                    {
                        MethodInfo getProp = theProperty.GetGetMethod();
                        // A property without a getter is treated as an instance property.
                        if (getProp == null)
                        {
                            isReflectionInvoked = true;
                        }
                        else
                        {
                            isReflectionInvoked = !getProp.IsStatic;
                        }
                    }

                    else if (isMethodInvoked)
                    {
                        isReflectionInvoked = !theMethod.IsStatic;
                    }
                }
                if (isReflectionInvoked)
                {
                    // A caller-supplied object always takes precedence over the cached instance.
                    if (reuseInstance && (classObject == null) && ClassInstanceReferences.ContainsKey(classKey))
                    {
                        classObject = ClassInstanceReferences[classKey];
                    }
                    if (classObject == null)
                    {
                        if (debugLogFlag == 1)
                            DebugLog.LogDebugMessage(calledFrom + " instantiating " + className, DebugLog.IndentType.None);
                        // Constructor arguments are passed only when a constructor was requested
                        // and the type is no enum, whose argument is parsed below; for instance
                        // members a parameterless constructor is used.
                        classObject = Activator.CreateInstance(type, isConstructor && !type.IsEnum ? LastParameterSet : null);
                        // For enum types the string argument is parsed into an enum value instead
                        // of using the default instance; a non-string argument throws here and
                        // ends in the catch below.
                        if (args != null && type.BaseType.ToString() == "System.Enum")
                        {
                            classObject = Enum.Parse(type, (string)args);
                        }
                        if (classObject != null)
                        {
                            // With reuse off, the newly created object replaces the cached one, so
                            // a later reusing call gets this newest instance.
                            if (ClassInstanceReferences.ContainsKey(classKey) && !reuseInstance)
                            {
                                ClassInstanceReferences.Remove(classKey);
                            }
                            if (!ClassInstanceReferences.ContainsKey(classKey))
                            {
                                ClassInstanceReferences.Add(classKey, classObject);
                            }
                        }
                    }
                }

                if (isConstructor)
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + " returning instantiated " + className, DebugLog.IndentType.Outdent);
                    return classObject;
                }

                else if (isField)
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + " setting value for field " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    // A non-null argument is written first, and then the value read back is
                    // returned, so one call both sets and gets.
                    if (args != null)
                    {
                        theField.SetValue(classObject, args, BindingFlags.SetField, null, null);
                    }
                    return theField.GetValue(classObject);
                }

                else if (isProperty)
                {
                    if (debugLogFlag == 1)
                        DebugLog.LogDebugMessage(calledFrom + " setting value for property " + memberName + " and returning its value", DebugLog.IndentType.Outdent);
                    if (args != null)
                    {
                        theProperty.SetValue(classObject, args, BindingFlags.SetProperty, null, null, null);
                    }
                    return theProperty.GetValue(classObject, BindingFlags.GetProperty, null, null, null);
                }

                else if (isMethodInvoked)
                {
                    if (debugLogFlag == 1)
                    {
                        DebugLog.LogDebugMessage(calledFrom + " calling method " + memberName + " and returning", DebugLog.IndentType.Outdent);
                    }
                    // With no arguments, null is passed so that parameterless methods are invoked
                    // without a parameter array.
                    return theMethod.Invoke(classObject, BindingFlags.InvokeMethod, null, (args == null) ? null : LastParameterSet, null);
                }

                if (debugLogFlag == 1)
                    DebugLog.LogDebugMessage(calledFrom + " returning null", DebugLog.IndentType.Outdent);

                return null;
            }
            catch (Exception ex)
            {
                // Any exception, including failures inside the invoked member, is reduced to a
                // null result, which callers cannot tell apart from "not found".
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DynamicInvoke, The memver is: " + memberName + ", the details are:" + Environment.NewLine + ex.ToString(), DebugLog.IndentType.None);
                return null;
            }
        }

        ///<summary>
        ///Cleanup Class instance from cache. This functionality is useful for resetting the current state or value of the variables
        ///in class, so it can be used again.
        /// </summary>
        public static void Cleanup(string detectionAssembly, string classKey)
        {
            try
            {
                // The key must be built the way Invoke builds it, assemblyName + "_" + className;
                // the assembly argument is not used here. Only the cached instance is dropped, and
                // the assembly, type and member caches stay.
                if (ClassInstanceReferences.ContainsKey(classKey))
                {
                    ClassInstanceReferences.Remove(classKey);
                }
            }
            catch (Exception ex)
            {
                if (debugLogFlag == 1)
                    DebugLog.LogDebugMessage("DynamicInvoke.Cleanup:  exception: " + ex.Message, DebugLog.IndentType.None);
            }
        }
        #endregion api
    }
}
