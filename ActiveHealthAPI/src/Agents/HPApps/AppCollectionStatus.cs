/*
 * Pairs an application name with the date of its last collection.
 */
using System;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    public class AppCollectionStatus
    {
        public String AppName { get; set; }
        public DateTime LastCollectionDate { get; set; }
    }
}
