using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.Smarttce.TransferInterface.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;
using EventLogUtils = IXVEVO.ActiveHealth.Commons.Utils.EventLogUtils;

namespace IXVEVO.ActiveHealth.API.Agents
{
    /// <summary>
    /// Loads Agent subclasses from signed DLLs in the Agents folder. It keeps one instance per
    /// concrete type's full name.
    /// </summary>
    public class DefaultAgentLoader : IAgentLoader
    {
        #region instance variables

        /// <summary>
        /// keep a list of all of the agents we manage to be able to
        /// pass them back to the package manager
        /// </summary>
        protected readonly List<Commons.Agent> _agents = new List<Commons.Agent>();

        #endregion

        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultAgentLoader));

        #region internal methods

        /// <summary>
        /// a helper method to get the full path
        /// of the Agent DLL directory
        /// 
        /// this enables lazy loading of ActiveHealthConstants
        /// since we could fail in the static initializer if there's some
        /// ActiveHealthConstants values causing an issue.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetAgentDirPath()
        {
            // The path is built from ActiveHealthConstants on each call, not in a static field.
            // That keeps a failing constants initializer from breaking this type's load.
            // Don't delete string.format, it's used by unit tests
            return string.Format("{0}\\Agents", ActiveHealthConstants.BaseExecutablePath);
        }

        protected virtual bool VerifyFileSignature(string file)
        {
            // A DLL is loaded only when its signer subject matches this exact string, so any
            // change to the certificate subject stops every agent from loading.
            return SecurityUtils.VerifyFileSignature(file: new FileInfo(file), signItemExpectedValue: "CN=MellaDor Company, OU=IXVEVO Cyber Security, O=MellaDor Company, STREET=1 Example Street, L=Example City, S=CA, PostalCode=00000, C=US");
        }

        #endregion

        #region overrides

        /// <summary>
        /// loads all agents from the plugins directory
        /// </summary>
        /// <returns>all loaded agents</returns>
        public virtual List<Commons.Agent> LoadAgents()
        {
            string dirPath = GetAgentDirPath();

            DirectoryInfo dir = new DirectoryInfo(dirPath);

            LOG.InfoFormat("Loading agents...");

            try
            {
                //get all entries from the agents directory
                List<string> files = new List<string>(Directory.GetFiles(dir.FullName, "*.dll"));

                //now deal only with the successfully processed entries
                files.FindAll(file => (File.GetAttributes(file) & FileAttributes.Directory) != FileAttributes.Directory)
                    .ForEach(file =>
                    {
                        LOG.InfoFormat("Checking signature of file {0}", new FileInfo(file).Name);
                        if (VerifyFileSignature(file))
                        {
                            LOG.InfoFormat("Loading agents from file {0}", new FileInfo(file).Name);
                            ListAgentsFromFile(file).ForEach(agent =>
                            {
                                //if this agent wasn't loaded on a different file (by mistake)...
                                if (!_agents.Exists(existingAgent => existingAgent.GetType().FullName == agent.GetType().FullName))
                                {
                                    LOG.InfoFormat("Loaded agent {0} ({1}).", agent.Name, agent.GetType());
                                    _agents.Add(agent);
                                }
                                else
                                {
                                    LOG.DebugFormat("Agent {0} already loaded.", agent.Name);
                                }
                            });
                        }
                        else
                        {
                            LOG.WarnFormat(
                                "Unable to verify signature for file {0}, not trying to load agents from it",
                                new FileInfo(file).Name);
                        }
                    });
            }
            catch (DirectoryNotFoundException)
            {
                string message = string.Format("Plugin directory [{0}] was not found!", dir.FullName);
                LOG.Error(message);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.PluginDirectoryNotFound);
            }

            LOG.InfoFormat("{0} agents loaded.", _agents.Count);

            return _agents;
        }

        /// <summary>
        /// Search for a class declared in the dll and create an instance
        /// of this class to add in a list of agents
        /// </summary>
        private List<Commons.Agent> ListAgentsFromFile(string fileName)
        {
            List<Commons.Agent> agents = new List<Commons.Agent>();

            try
            {
                //determine the type to instantiate of agent
                Assembly assembly = Assembly.LoadFrom(fileName);

                List<Type> classes = new List<Type>(assembly.GetExportedTypes());

                //find all types that insinuate an Agent/IAgent paradigm:
                //be an implementor of Agent for ease of implementation
                foreach (Type type in classes)
                {
                    if (typeof(Commons.Agent).IsAssignableFrom(type)
                        //exclude abstract types (cannot instantiate)
                        && (type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract)
                    {
                        //choose proper activator
                        agents.Add((Commons.Agent)Activator.CreateInstance(type));
                    }
                }

            }
            catch (Exception e)
            {
                // Assembly, reflection and constructor failures are logged to the event log with
                // the AgentFailedToLoad code, and the file then yields only the agents created
                // before the failure.
                string message = string.Format("Failed loading agents from file {0}: {1}", fileName, e.ToString());
                LOG.ErrorFormat(message);
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Error, WindowsEventCodes.UnableToLoadAgentsFromFile);
            }

            return agents;
        }

        #endregion
    }
}
