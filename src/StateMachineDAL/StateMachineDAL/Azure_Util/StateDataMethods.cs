using System;
using System.Collections.Generic;
using System.Linq;

namespace InstanceController.StateMachineDAL
{
    #region using
    #endregion

    public static class StateDataMethods
    {
        private static readonly StateDataSource StateDataSource = new StateDataSource(true);

        public static bool SaveState(StateDataModel theDataModel)
        {
            var results = StateDataSource.Create(theDataModel);

            return results;
        }

        public static bool UpdateState(StateDataModel theDataModel, bool overWrite)
        {
            if (theDataModel == null) return false;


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
            var results = false;

            if (asPartitionGroup)
            {
                if (StateDataSource.DeletePartitionGroupUnconditional(theDataModel) > 0) return true;
            }
            else return unConditional ? StateDataSource.DeleteUnconditional(theDataModel) : StateDataSource.Delete(theDataModel);

            return results;
        }

        public static StateDataModel ReadRow(string partitionKey, string rowKey)
        {
            var results = StateDataSource.Read(partitionKey, rowKey);
            return results;
        }

        public static List<StateDataModel> ReadRows(string subscriptionID, string actionName)
        {
            var results = StateDataSource.Read(subscriptionID + "__" + actionName).ToList();
            return results;
        }

        public static string GetLastActionTimeTick(string subscriptionID, string actionName)
        {
            StateDataModel theDateModelEntry;
            try
            {
                theDateModelEntry = StateDataSource.Read(subscriptionID + "__" + actionName).ToList().OrderByDescending(e => e.RowKey).FirstOrDefault();
                var results = theDateModelEntry.RowKey.Substring(0, 18); // remove guid 
                return results;
            }
            catch (Exception)
            {
                return "0";
            }
        }

    }
}
