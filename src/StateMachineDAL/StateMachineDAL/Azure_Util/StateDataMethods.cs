/*
 * Static entry point for saving, updating, deleting and reading state rows through one shared
 * StateDataSource. Rows for an action are grouped under a partition key built as subscription ID,
 * "__", action name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstanceController.StateMachineDAL
{
    public static class StateDataMethods
    {
        /// <summary>
        /// Built on first use of this class with the table assumed to exist, so the settings in
        /// AzureTableInitialization must be set beforehand; with no connection setting GetAccount
        /// returns null and construction fails.
        /// </summary>
        private static readonly StateDataSource StateDataSource = new StateDataSource(true);

        public static bool SaveState(StateDataModel theDataModel)
        {
            return StateDataSource.Create(theDataModel);
        }

        public static bool UpdateState(StateDataModel theDataModel, bool overWrite)
        {
            if (theDataModel == null) return false;


            // Either update path falls back to inserting the row when the update fails for any
            // reason; overwrite picks the variant that attaches with the "*" ETag.
            if (overWrite)
            {
                if (!StateDataSource.UpdateUnconditional(theDataModel))
                {
                    return StateDataSource.Create(theDataModel);
                }
            }
            else
            {
                if (!StateDataSource.Update(theDataModel))
                {
                    return StateDataSource.Create(theDataModel);
                }
            }

            return true;
        }

        public static bool DeleteState(StateDataModel theDataModel, bool unConditional, bool asPartitionGroup)
        {
            if (asPartitionGroup)
            {
                // Only a positive count gives true: -1 for a null model and 0 for an empty
                // partition both end as false.
                if (StateDataSource.DeletePartitionGroupUnconditional(theDataModel) > 0) return true;
            }
            else return unConditional ? StateDataSource.DeleteUnconditional(theDataModel) : StateDataSource.Delete(theDataModel);

            return false;
        }

        public static StateDataModel ReadRow(string partitionKey, string rowKey)
        {
            return StateDataSource.Read(partitionKey, rowKey);
        }

        public static List<StateDataModel> ReadRows(string subscriptionID, string actionName)
        {
            return StateDataSource.Read(subscriptionID + "__" + actionName).ToList();
        }

        public static string GetLastActionTimeTick(string subscriptionID, string actionName)
        {
            try
            {
                // RowKeys compare as strings, so the largest key wins; an empty partition, a null
                // query result or a key shorter than 18 characters throws and yields "0".
                var theDataModelEntry = StateDataSource.Read(subscriptionID + "__" + actionName).OrderByDescending(e => e.RowKey).FirstOrDefault();
                return theDataModelEntry.RowKey.Substring(0, 18); // remove guid
            }
            catch (Exception)
            {
                return "0";
            }
        }

    }
}
