/*
 * Holds one state record as a table-storage entity with string fields, and serializes it by
 * property name. GetObjectData writes every public instance property, including PartitionKey,
 * RowKey and Timestamp inherited from TableServiceEntity. The serialization constructor writes
 * each stored entry back through reflection under the same name.
 */
namespace InstanceController.StateMachineDAL
{
    #region using
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;

    using Microsoft.WindowsAzure.StorageClient;
    #endregion
    [Serializable]
    public class StateDataModel: TableServiceEntity, ISerializable
    {
        #region Constructors

        public StateDataModel(string partitionKey, string rowKey) : base(partitionKey, rowKey)
        {
        }

        public StateDataModel()
        {
        }

        #endregion

        #region primary Fields
        public string CounterName { get; set; }

        public string ProcessName { get; set; }

        public string CurrentMetricValue { get; set; }

        public string CommandTimeStamp { get; set; }

        public string Tag { get; set; }

        public string Action { get; set; }

        public string RoleName { get; set; }
        
        public string DeploymentSlot { get; set; }
        #endregion

        public string ActionResult { get; set; }

        public StateDataModel(SerializationInfo info, StreamingContext ctxt)
        {
            // Get the set of serialized members.  Since our class is data only serialization is easy.
            SerializationInfoEnumerator numEnum = info.GetEnumerator();
            while (numEnum.MoveNext())
            {
                SerializationEntry entry = numEnum.Current;
                // GetType() resolves names on the runtime type, so every entry name must match a
                // public settable property there; GetProperty returns null for an unknown name,
                // and the following SetValue then throws.
                PropertyInfo property = GetType().GetProperty(entry.Name);
                property.SetValue(this, entry.Value, null);
            }
        }

        // ISerializable.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only serialize the properties.
            PropertyInfo[] properties = typeof(StateDataModel).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in properties)
            {
                // Each value is keyed by its property's own name, which is what the serialization
                // constructor above relies on to restore it.
                info.AddValue(p.Name, p.GetValue(this, null));
            }
        }
    }
}
