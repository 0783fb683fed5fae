/*
 * Wraps one StateDataServiceContext per instance to create, read, update and delete StateDataModel
 * rows in the table named by AzureTableInitialization.StateTableName, and forwards batch calls to
 * StateBatchOperation. Single-row writes attach the entity, save, and detach it again, so the
 * context does not keep tracking it between calls. Reads switch the context to NoTracking, while
 * Update, Delete and the partition delete set other merge options, and that setting stays on the
 * context for later calls.
 */
namespace InstanceController.StateMachineDAL
{
    #region using
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Client;
    using System.Linq;
    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;
    #endregion

    public class StateDataSource
    {
        private readonly StateDataServiceContext _projectDataServiceContext;

        /// <summary>
        /// Needs AzureTableInitialization configured first: a null account from GetAccount makes
        /// the next line throw.
        /// </summary>
        public StateDataSource(bool azureTableExistsFlag)
        {
            var account = AzureTableInitialization.GetAccount();

            _projectDataServiceContext = new StateDataServiceContext(account.TableEndpoint.ToString(), account.Credentials);

            // Passing false also creates the table if it is missing; the parameterless constructor
            // always does this.
            if (!azureTableExistsFlag)
            {
                // Check that the storage is initialized
                var tableClient = account.CreateCloudTableClient();

                tableClient.CreateTableIfNotExist(AzureTableInitialization.StateTableName);
            }
        }

        public StateDataSource()
        {
            var account = AzureTableInitialization.GetAccount();
            _projectDataServiceContext = new StateDataServiceContext(account.TableEndpoint.ToString(), account.Credentials);
            
            // check that the storage is initialized
            var tableClient = account.CreateCloudTableClient();
            tableClient.CreateTableIfNotExist(AzureTableInitialization.StateTableName);
        }

        /// <summary>
        /// Returns -1 when the item is already tracked, otherwise the tracked count, which stays
        /// unchanged once 100 items are queued.
        /// </summary>
        public int AddInsertToBatch(object newItem)
        {
            return StateBatchOperation.AddBatchInsertEntityItem(newItem, _projectDataServiceContext);
        }

        public int AddUpdateToBatch(object itemToUpdate)
        {
            return StateBatchOperation.AddBatchUpdateEntityItem(itemToUpdate, _projectDataServiceContext);
        }

        public int AddDeleteToBatch(object itemToDelete)
        {
            return StateBatchOperation.AddBatchDeleteEntityItem(itemToDelete, _projectDataServiceContext);
        }

        /// <summary>
        /// Saves every queued change as one batch; returns false when nothing is queued or the
        /// batch status is not 202.
        /// </summary>
        public bool CommitBatch()
        {
            return StateBatchOperation.SaveBatch(_projectDataServiceContext);
        }

        /// <summary>
        /// A failed save is not caught here, so the exception reaches the caller after the finally
        /// block detaches the item.
        /// </summary>
        public bool Create(StateDataModel newItem)
        {
            if (newItem == null) return false;

            _projectDataServiceContext.AddObject(AzureTableInitialization.StateTableName, newItem);
            try
            {
                _projectDataServiceContext.SaveChanges();
            }
            finally
            {
                _projectDataServiceContext.Detach(newItem);
            }

            return true;
        }

        public IEnumerable<StateDataModel> Read()
        {
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;
            CloudTableQuery<StateDataModel> read;

            try
            {
                var results = from c
                                  in _projectDataServiceContext.StateTable
                              select c;

                // Only building the query is guarded; errors from contacting the service come from
                // Execute or from enumerating its result, outside this catch.
                read = results.AsTableServiceQuery();
            }
            catch (Exception)
            {
                return null;
            }

            return read.Execute();
        }

        public IEnumerable<StateDataModel> Read(string partitionKey)
        {
            // An empty key gives null rather than an empty sequence.
            if (string.IsNullOrEmpty(partitionKey)) return null;
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;

            CloudTableQuery<StateDataModel> read;

            try
            {
                var results = from c
                                  in _projectDataServiceContext.StateTable
                              where c.PartitionKey == partitionKey
                              select c;

                read = results.AsTableServiceQuery();
            }
            catch (Exception)
            {
                return null;
            }

            return read.Execute();
        }

        public StateDataModel Read(string partitionKey, string rowKey)
        {
            if (string.IsNullOrEmpty(partitionKey) || string.IsNullOrEmpty(rowKey)) return null;
            _projectDataServiceContext.MergeOption = MergeOption.NoTracking;

            StateDataModel read;

            try
            {
                read = (
                        from c
                            in _projectDataServiceContext.StateTable
                        where c.PartitionKey == partitionKey && c.RowKey == rowKey
                        select c).FirstOrDefault();
            }
            catch (Exception)
            {
                // Any exception becomes null, so a failed query and a missing row look the same to
                // the caller.
                read = null;
            }

            return read;
        }

        public bool Update(StateDataModel itemToUpdate)
        {
            if (itemToUpdate == null) return false;

            try
            {
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;
                // No ETag is passed here, unlike UpdateUnconditional, which attaches with "*" so
                // the update matches any stored version.
                _projectDataServiceContext.AttachTo(AzureTableInitialization.StateTableName, itemToUpdate);
                _projectDataServiceContext.UpdateObject(itemToUpdate);
                _projectDataServiceContext.SaveChanges();
                // Detaching on both paths lets the same object be attached again on a later call;
                // the context refuses to attach an object it already tracks.
                _projectDataServiceContext.Detach(itemToUpdate);
            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }

            return true;
        }

        public bool UpdateUnconditional(StateDataModel itemToUpdate)
        {
            if (itemToUpdate == null) return false;

            try
            {
                _projectDataServiceContext.AttachTo(AzureTableInitialization.StateTableName, itemToUpdate, "*");
                _projectDataServiceContext.UpdateObject(itemToUpdate);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToUpdate);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToUpdate);
                return false;
            }
            return true;

        }

        public bool Delete(StateDataModel itemToDelete)
        {
            if (itemToDelete == null) return false;

            try
            {
                // Apart from this merge option, the method matches DeleteUnconditional, since both
                // attach with "*".
                _projectDataServiceContext.MergeOption = MergeOption.PreserveChanges;

                _projectDataServiceContext.AttachTo(AzureTableInitialization.StateTableName, itemToDelete, "*");

                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }

            return true;
        }

        public bool DeleteUnconditional(StateDataModel itemToDelete)
        {
            if (itemToDelete == null) return false;

            try
            {
                _projectDataServiceContext.AttachTo(AzureTableInitialization.StateTableName, itemToDelete, "*");
                
                _projectDataServiceContext.DeleteObject(itemToDelete);
                _projectDataServiceContext.SaveChanges();
                _projectDataServiceContext.Detach(itemToDelete);

            }
            catch (Exception)
            {
                _projectDataServiceContext.Detach(itemToDelete);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Deletes a whole partition in rounds of at most MaxEntityCount rows, each round sent as
        /// one batch, and returns the total deleted, or -1 for a null model. For 250 rows the
        /// rounds delete 100, 100 and 50, and the loop stops after the third because 50 &lt; 100,
        /// returning 250. A partition of exactly 100 rows needs a second, empty query to stop. Save
        /// errors are not caught.
        /// </summary>
        public int DeletePartitionGroupUnconditional(StateDataModel itemToDelete)
        {
            var countDeleted = 0;
            if (itemToDelete == null) return -1;

            // OverwriteChanges keeps the queried rows tracked, which lets DeleteObject act on them
            // without an AttachTo.
            _projectDataServiceContext.MergeOption = MergeOption.OverwriteChanges;

            // Only the partition key of the passed model is used; its other fields play no part.
            var partitionKey = itemToDelete.PartitionKey;
            while (true)
            {
                var items = from c
                                in _projectDataServiceContext.StateTable
                            where c.PartitionKey == partitionKey
                            select c;

                var query = items.AsTableServiceQuery();

                var results = query.Execute().Take(StateBatchOperation.MaxEntityCount).ToList();

                if (results.Count() == 0)
                {
                    break;
                }

                foreach (var item in results)
                { 
                    _projectDataServiceContext.DeleteObject(item);
                }

                _projectDataServiceContext.SaveChanges(SaveChangesOptions.Batch);

                countDeleted = countDeleted + results.Count();

                if (results.Count() < StateBatchOperation.MaxEntityCount) break;

            }

            return countDeleted;
        }

    }
}
