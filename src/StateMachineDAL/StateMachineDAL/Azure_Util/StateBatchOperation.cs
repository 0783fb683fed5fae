namespace InstanceController.StateMachineDAL
{
    #region using
    using System.Data.Services.Client;
    #endregion

    /// <summary>
    /// Queues inserts, updates and deletes on one context for a single batch save. The table
    /// service takes at most 100 entities per batch, all with one PartitionKey; the partition is
    /// not checked here.
    /// </summary>
    public static class StateBatchOperation
    {
        internal const int MaxEntityCount = 100;

        /// <summary>
        /// Returns -1 if the item is already tracked, the count unchanged when the context is full,
        /// and otherwise the count after adding.
        /// </summary>
        public static int AddBatchInsertEntityItem(object newItem, StateDataServiceContext ctx)
        {
            // Refuse to make a duplicate attempt in a batch
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(newItem))) return -1;

            // Only support a certain number of batches - so make sure there is room
            var count = ctx.Entities.Count;
            if (count < MaxEntityCount)
            {
                ctx.AddObject(AzureTableInitialization.StateTableName, newItem);
                count++;
            }

            return count;
        }

        public static int AddBatchUpdateEntityItem(object itemToUpdate, StateDataServiceContext ctx)
        {
            // Refuse to make a duplicate attempt in a batch
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToUpdate))) return -1;

            // Only support a certain number of batches - so make sure there is room
            var count = ctx.Entities.Count;
            if (count < MaxEntityCount)
            {
                ctx.AttachTo(AzureTableInitialization.StateTableName, itemToUpdate);
                ctx.UpdateObject(itemToUpdate);
                count++;
            }

            return count;
        }

        public static int AddBatchDeleteEntityItem(object itemToDelete, StateDataServiceContext ctx)
        {
            // Refuse to make a duplicate attempt in a batch
            if (ctx.Entities.Contains(ctx.GetEntityDescriptor(itemToDelete))) return -1;

            // Only support a certain number of batches - so make sure there is room
            var count = ctx.Entities.Count;

            if (count < MaxEntityCount)
            {
                // Perform the delete operation
                ctx.AttachTo(AzureTableInitialization.StateTableName, itemToDelete, "*");
                ctx.DeleteObject(itemToDelete);
                count++;
            }

            return count;
        }


        public static bool SaveBatch(StateDataServiceContext ctx)
        {
            var results = true;

            // Check whether we have any entities to save
            if (ctx.Entities.Count == 0) return false;

            // Save our entities
            DataServiceResponse response;
            try
            {
                response = ctx.SaveChanges(SaveChangesOptions.Batch);
            }
            finally
            {
                // Entities are detached even when the save throws, so a failed batch is not sent
                // again by the next save on this context.
                foreach (var entity in ctx.Entities) ctx.Detach(entity.Entity);
            }

            // Check the outcome is what is expected
            if (response.BatchStatusCode != 202)
            {
                results = false;
            }

            return results;
        }

    }
}
