using System;
using IXVEVO.ActiveHealth.API.History;
using IXVEVO.ActiveHealth.Commons.Objects;
using System.Collections.ObjectModel;
using IXVEVO.ActiveHealth.Commons;


namespace IXVEVO.ActiveHealth.API
{
    /// <summary>
    /// <para>This class facilitates the process of retrieving DataClasses from saved history.</para>
    /// <para>Usage: Instantiate it with the proper Agent and DataClass. T</para>
    /// </summary>
    public class DataSource<A, DC> : Collection<DC> where A : Agent where DC : DataClass
    {

        /// <summary>
        /// Create a new instance and load a list with all DataClasses available on save history.
        /// </summary>
        /// <param name="loadFromOldHistory">If TRUE will load all avaivable history dataclasses otherwise will load only active file dataclasses.</param>
        public DataSource(bool loadFromOldHistory = true, Func<DC, bool> listingCriteria = null)
        {
            // Needs a public parameterless constructor on A, otherwise Activator throws. The
            // instance is used only to locate its history file.
            Agent agent = (Agent)Activator.CreateInstance(typeof(A));
            HistoryFile historyFile = HistoryFile.FileForAgent(agent, HistoryFile.DEFAULT_HISTORY_FILE_SIZE);

            // listingCriteria filters while loading. When null, every stored item is loaded.
            historyFile.LoadFromFile<DC>(loadFromOldHistory, listingCriteria);
            foreach (DC dataClass in historyFile.DeserializedList)
            {
                Items.Add(dataClass);
            }

        }



    }

}
