/*
 * Table service context for the state table. Its settings properties read and write the static
 * fields of AzureTableInitialization, so every context instance shares one connection setting and
 * table name.
 */
namespace InstanceController.StateMachineDAL
{
    #region using
    using System;
    using System.Data.Services.Client;
    using System.Linq;

    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;
    #endregion

    #region IAzureSettings
    internal interface IAzureSettings
    {
        string AzureTableDataConnectionString { get; set; }
        string StateTableName { get; set; }
    }
    #endregion

    public class StateDataServiceContext : TableServiceContext, IAzureSettings
    {
        public StateDataServiceContext(String baseAddress, StorageCredentials credentials)
            : base(baseAddress, credentials)
        {
        }

        /// <summary>
        /// Setting this on any context changes the value seen by GetAccount and by every other
        /// context.
        /// </summary>
        public string AzureTableDataConnectionString
        {
            get
            {
                return AzureTableInitialization.AzureTableDataConnectionString;
            }

            set
            {
                AzureTableInitialization.AzureTableDataConnectionString = value;
            }
        }

        public string StateTableName
        {
            get
            {
                return AzureTableInitialization.StateTableName;
            }

            set
            {
                AzureTableInitialization.StateTableName = value;
            }
        }

        /// <summary>
        /// Each read builds a fresh query against the table name current at that moment.
        /// </summary>
        public IQueryable<StateDataModel> StateTable
        {
            get
            {
                return CreateQuery<StateDataModel>(AzureTableInitialization.StateTableName);
            }
        }
    }
}
