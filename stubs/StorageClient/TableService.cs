// Stand-in for the Windows Azure SDK 1.x storage client (Microsoft.WindowsAzure.StorageClient),
// which NuGet does not serve: the table service classes that the StateMachineDAL calls,
// on top of System.Data.Services.Client.
namespace Microsoft.WindowsAzure.StorageClient
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Client;
    using System.Data.Services.Common;
    using System.Linq;

    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity(string partitionKey, string rowKey)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
        }

        protected TableServiceEntity()
        {
        }

        public virtual string PartitionKey { get; set; }

        public virtual string RowKey { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public class TableServiceContext : DataServiceContext
    {
        /// <summary>
        /// The credentials are ignored here, so requests go out unsigned. The SDK's context uses
        /// them to sign each request.
        /// </summary>
        public TableServiceContext(string baseAddress, StorageCredentials credentials)
            : base(new Uri(baseAddress))
        {
        }
    }

    public class CloudTableQuery<TElement>
    {
        private readonly DataServiceQuery<TElement> _query;

        public CloudTableQuery(DataServiceQuery<TElement> query)
        {
            _query = query;
        }

        public IEnumerable<TElement> Execute()
        {
            // This sends one query and follows no continuation token, so at most one page of
            // results comes back. The SDK's Execute follows the tokens and returns every result.
            return _query.Execute();
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<TElement> AsTableServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            return new CloudTableQuery<TElement>((DataServiceQuery<TElement>)query);
        }
    }

    // The service lists its tables as the entity set "Tables", keyed by TableName.
    [DataServiceKey("TableName")]
    public class TableServiceTable
    {
        public string TableName { get; set; }
    }

    public class CloudTableClient
    {
        private const string TablesSetName = "Tables";

        private readonly Uri _baseAddress;

        private readonly StorageCredentials _credentials;

        public CloudTableClient(Uri baseAddress, StorageCredentials credentials)
        {
            _baseAddress = baseAddress;
            _credentials = credentials;
        }

        public bool CreateTableIfNotExist(string tableName)
        {
            var context = NewContext();
            context.AddObject(TablesSetName, new TableServiceTable { TableName = tableName });
            return SaveUnless(context, 409);
        }

        public bool DeleteTableIfExist(string tableName)
        {
            var context = NewContext();
            var table = new TableServiceTable { TableName = tableName };
            context.AttachTo(TablesSetName, table, "*");
            context.DeleteObject(table);
            return SaveUnless(context, 404);
        }

        public IEnumerable<string> ListTables()
        {
            var context = NewContext();
            return context.CreateQuery<TableServiceTable>(TablesSetName).Execute().Select(t => t.TableName);
        }

        private TableServiceContext NewContext()
        {
            return new TableServiceContext(_baseAddress.ToString(), _credentials);
        }

        // Saves the change; false when the service answers the expected status.
        private static bool SaveUnless(DataServiceContext context, int expectedStatusCode)
        {
            try
            {
                context.SaveChanges();
                return true;
            }
            catch (DataServiceRequestException e)
            {
                var clientException = e.InnerException as DataServiceClientException;
                if (clientException == null || clientException.StatusCode != expectedStatusCode) throw;
                return false;
            }
        }
    }
}
