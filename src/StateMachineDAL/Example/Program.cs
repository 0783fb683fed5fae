// Does the part of the Azure role that loads the StateMachineDAL: it publishes the configuration setting
// that holds the storage connection string, then saves, reads, updates and deletes state entries.
// Run: mono Example.exe "AccountName=devstoreaccount1;AccountKey=a2V5;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1"
namespace InstanceController.StateMachineDAL.Example
{
    using System;
    using System.Collections.Generic;

    using Microsoft.WindowsAzure;

    public static class Program
    {
        /// <summary>
        /// The publisher below answers only this name, and the DAL is told to look up its
        /// connection string under the same name.
        /// </summary>
        private const string SettingName = "DataConnectionString";

        public static void Main(string[] args)
        {
            // The lambda reads args[0] only when the publisher is called, so a missing argument
            // fails at that point and not on this line. Any setting name other than SettingName
            // gets null.
            CloudStorageAccount.SetConfigurationSettingPublisher((name, setValue) => setValue(name == SettingName ? args[0] : null));
            // Like the test class, this sets the defaults before InitializeTables and before any
            // StateDataMethods call.
            AzureTableInitialization.SetAzureTableContextDefaults(SettingName, "StateMachine");
            Console.WriteLine("InitializeTables: " + AzureTableInitialization.InitializeTables());

            const string subscription = "subscription1", action = "ScaleOut";
            var saved = new List<StateDataModel>();
            for (var i = 0; i < 3; i++)
            {
                // The PartitionKey is "subscription1__ScaleOut". The RowKey is the current tick
                // padded to 18 digits, followed by a GUID, for example "639000000000000001" plus a
                // GUID. Because the width is fixed, string order follows time order, and the GUID
                // keeps two entries saved in the same tick apart.
                var entry = new StateDataModel(subscription + "__" + action, DateTime.UtcNow.Ticks.ToString("D18") + Guid.NewGuid())
                    { Action = action, RoleName = "WebRole", CurrentMetricValue = (70 + i).ToString(), ActionResult = "Started" };
                saved.Add(entry);
                Console.WriteLine("SaveState " + entry.RowKey + ": " + StateDataMethods.SaveState(entry));
            }

            // Every RowKey begins with its tick, so rows that come back in key order also come
            // back in save order.
            foreach (var row in StateDataMethods.ReadRows(subscription, action))
                Console.WriteLine("ReadRows: " + row.RowKey + " " + row.CurrentMetricValue + " " + row.ActionResult);
            Console.WriteLine("ReadRow: " + StateDataMethods.ReadRow(saved[1].PartitionKey, saved[1].RowKey).CurrentMetricValue);
            Console.WriteLine("GetLastActionTimeTick: " + StateDataMethods.GetLastActionTimeTick(subscription, action));

            // saved[1] still carries the keys it was saved with, so the update below targets that
            // stored row.
            saved[1].ActionResult = "Succeeded";
            Console.WriteLine("UpdateState: " + StateDataMethods.UpdateState(saved[1], false));
            Console.WriteLine("ReadRow after update: " + StateDataMethods.ReadRow(saved[1].PartitionKey, saved[1].RowKey).ActionResult);
            Console.WriteLine("DeleteState: " + StateDataMethods.DeleteState(saved[0], true, false));
            // After one of the three rows is deleted, the count should be 2.
            Console.WriteLine("ReadRows after delete: " + StateDataMethods.ReadRows(subscription, action).Count);
        }
    }
}
