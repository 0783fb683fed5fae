/*
 * Holds the process-wide storage settings in static fields and uses them to build a storage
 * account, create the state table, delete a table or list tables. A caller first sets the
 * connection setting and table name, through SetAzureTableContextDefaults or the two-argument
 * InitializeTables. GetAccount and everything built on it, including StateDataSource, read those
 * statics afterwards. With IsCloudApplication false, the account comes from AccountName and
 * AccountKey instead, which must be set before GetAccount runs.
 */
namespace InstanceController.StateMachineDAL
{
    #region using
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;
    #endregion

    public class AzureTableInitialization
    {
        /// <summary>
        /// Being a non-empty constant, this name replaces whatever table name a caller passes, so
        /// StateTableName always ends up as "StateMachine" after either setter runs.
        /// </summary>
        internal const string HardCodeTableName = "StateMachine";

        internal static string AzureTableDataConnectionString;

        internal static string StateTableName;

        // special accound settings for single tenant apps

        public static bool IsCloudApplication { get { return _isCloudApplication; } set { _isCloudApplication = value; } }

        public static string AccountName { get; set; }

        public static string AccountKey { get; set; }

        private static bool _isCloudApplication = true;

        public static void SetAzureTableContextDefaults(string azureDataConnectionString, string azureTableName)
        {
            try
            {
                AzureTableDataConnectionString = azureDataConnectionString;
                StateTableName = azureTableName;

                if (!string.IsNullOrEmpty(HardCodeTableName)) StateTableName = HardCodeTableName;

                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(StateTableName))
                {
                    // The exception is caught just below, so this method never reports missing
                    // settings; the fields simply keep what was assigned.
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }
            }
            catch (NullReferenceException)
            {
                return;
            }
        }

        /// <summary>
        /// Uses the statics already set; any exception, from the validation or from the storage
        /// call, turns into false.
        /// </summary>
        public static bool InitializeTables()
        {
            try
            {

                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(StateTableName))
                {
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                var account = GetAccount();

                var tableClient = account.CreateCloudTableClient();

                tableClient.CreateTableIfNotExist(StateTableName);

                return true;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the arguments in the shared statics before validating, so they stay set even when
        /// this returns false.
        /// </summary>
        public static bool InitializeTables(string azureDataConnectionString, string azureTableName)
        {
            AzureTableDataConnectionString = azureDataConnectionString;
            StateTableName = azureTableName;

            if (!string.IsNullOrEmpty(HardCodeTableName)) StateTableName = HardCodeTableName;

            try
            {

                if (string.IsNullOrEmpty(AzureTableDataConnectionString) || string.IsNullOrEmpty(StateTableName))
                {
                    throw new NullReferenceException(
                        "The azure DataConnectionString is missing or there is no table name given. Additionally the DataConnectionString must match your service configuration.");
                }

                var account = GetAccount();

                var tableClient = account.CreateCloudTableClient();

                tableClient.CreateTableIfNotExist(StateTableName);

                return true;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static CloudStorageAccount GetAccount()
        {
            // Without a connection setting no account is built; DeleteAzureTable and
            // GetListOfAzureTables check for this null.
            if (string.IsNullOrEmpty(AzureTableDataConnectionString)) return null;

            if (_isCloudApplication)
                return CloudStorageAccount.FromConfigurationSetting(AzureTableDataConnectionString);

            // Reached only when the connection setting is non-empty, even though that value is not
            // used on this path.
            var credentials = new StorageCredentialsAccountAndKey(AccountName, AccountKey);
            return new CloudStorageAccount(credentials, true); // true is saying https connection, not http
        }

        /// <summary>
        /// Works on the given name rather than StateTableName; DeleteTableIfExist gives false when
        /// no such table existed.
        /// </summary>
        public static bool DeleteAzureTable (string azureTableName)
        {
            var account = GetAccount();

            if (account == null) return false;

            var tableClient = account.CreateCloudTableClient();

            return tableClient.DeleteTableIfExist(azureTableName);
        }

        public static List<string> GetListOfAzureTables()
        {
            var account = GetAccount();
            // Returns null, not an empty list, when no connection setting is present.
            if (account == null) return null;

            var tableClient = account.CreateCloudTableClient();

            return tableClient.ListTables().ToList();
        }

    }
}
