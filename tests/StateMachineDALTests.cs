// Each job of the StateMachineDAL, through its public calls, against the table service stand-in.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

using InstanceController.StateMachineDAL;
using Microsoft.WindowsAzure;
using TableServiceStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The static constructor runs once, before the first test instance is made, so all tests share one
/// in-memory service and one StateMachine table. Each test keeps its rows apart by using a fresh
/// subscription. Tests that change static settings of AzureTableInitialization restore them in
/// finally blocks, because the assembly attribute runs tests one at a time and they share that
/// state.
/// </summary>
public class StateMachineDALTests
{
    private const string Setting = "DataConnectionString";

    /// <summary>
    /// The account URL has no trailing slash. The service is started on it with "/" added, because
    /// HttpListener prefixes must end in "/".
    /// </summary>
    private static readonly string Endpoint;

    // Starts the table service stand-in, then does what the Azure role does: publishes the setting and initializes the table.
    static StateMachineDALTests()
    {
        // Binding to port 0 lets the OS choose a free port. The probe is stopped so that
        // HttpListener can listen on that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Endpoint = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/devstoreaccount1";
        probe.Stop();
        TableService.Start(Endpoint + "/");

        // Any setting name other than Setting gets null. So the test that passes "" as the setting
        // name expects InitializeTables to return false and GetAccount to return null instead of
        // throwing.
        CloudStorageAccount.SetConfigurationSettingPublisher((name, setValue) =>
            setValue(name == Setting ? "AccountName=devstoreaccount1;AccountKey=a2V5;TableEndpoint=" + Endpoint : null));
        AzureTableInitialization.SetAzureTableContextDefaults(Setting, "StateMachine");
        AzureTableInitialization.InitializeTables();
    }

    private static StateDataModel NewEntry(string subscription, string action, string tick = null)
    {
        // The RowKey is a tick followed by a GUID. If a tick is given, the order is fixed:
        // "639000000000000003" plus a GUID sorts after "639000000000000002" plus a GUID.
        return new StateDataModel(subscription + "__" + action, (tick ?? DateTime.UtcNow.Ticks.ToString("D18")) + Guid.NewGuid())
        {
            // All nine fields are filled in so that a row read back can be compared with the saved
            // one field by field.
            CounterName = "% Processor Time", ProcessName = "WaWorkerHost", CurrentMetricValue = "85", CommandTimeStamp = "2026-12-10T22:00:00",
            Tag = "t", Action = action, RoleName = "WorkerRole", DeploymentSlot = "Production", ActionResult = "Started"
        };
    }

    private static string NewSubscription()
    {
        // The "N" format gives 32 hex digits with no hyphens. A fresh subscription means this
        // test's partitions hold none of the rows other tests write to the shared table.
        return Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void InitializeTables_CreatesStateMachineWhateverTheName_AndFailsWithoutSetting()
    {
        try
        {
            // Even with "OtherName" set as the table name, the test expects the StateMachine table
            // to exist and no OtherName table to be created.
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "OtherName");
            Assert.True(AzureTableInitialization.InitializeTables());
            Assert.True(AzureTableInitialization.InitializeTables(Setting, "OtherName"));
            Assert.Contains("StateMachine", AzureTableInitialization.GetListOfAzureTables());
            Assert.DoesNotContain("OtherName", AzureTableInitialization.GetListOfAzureTables());

            Assert.False(AzureTableInitialization.InitializeTables("", "StateMachine"));
            AzureTableInitialization.SetAzureTableContextDefaults("", "StateMachine");
            Assert.False(AzureTableInitialization.InitializeTables());
            Assert.Null(AzureTableInitialization.GetAccount());
        }
        finally
        {
            // The defaults are restored because later tests read the same static settings.
            AzureTableInitialization.SetAzureTableContextDefaults(Setting, "StateMachine");
        }
    }

    [Fact]
    public void GetAccount_FromTheSetting_OrFromAccountNameAndKey()
    {
        Assert.Equal(new Uri(Endpoint), AzureTableInitialization.GetAccount().TableEndpoint);
        try
        {
            AzureTableInitialization.IsCloudApplication = false;
            AzureTableInitialization.AccountName = "tenant";
            AzureTableInitialization.AccountKey = "a2V5";
            Assert.Equal(new Uri("https://tenant.table.core.windows.net"), AzureTableInitialization.GetAccount().TableEndpoint);
        }
        finally
        {
            AzureTableInitialization.IsCloudApplication = true;
        }
    }

    [Fact]
    public void DeleteAzureTable_RemovesItFromTheList()
    {
        Assert.True(AzureTableInitialization.DeleteAzureTable("StateMachine"));
        Assert.DoesNotContain("StateMachine", AzureTableInitialization.GetListOfAzureTables());
        // A second delete is expected to give false, because the service now answers 404.
        Assert.False(AzureTableInitialization.DeleteAzureTable("StateMachine"));

        // The table is created again so that tests run after this one find it.
        Assert.True(AzureTableInitialization.InitializeTables());
        Assert.Contains("StateMachine", AzureTableInitialization.GetListOfAzureTables());
    }

    [Fact]
    public void SaveState_ThenReadRowReadRowsAndReadAll()
    {
        var subscription = NewSubscription();
        var first = NewEntry(subscription, "ScaleOut");
        var second = NewEntry(subscription, "ScaleOut");
        var otherAction = NewEntry(subscription, "ScaleIn");
        // Three rows go into two partitions: two into subscription__ScaleOut and one into
        // subscription__ScaleIn.
        Assert.True(StateDataMethods.SaveState(first) && StateDataMethods.SaveState(second) && StateDataMethods.SaveState(otherAction));

        var read = StateDataMethods.ReadRow(first.PartitionKey, first.RowKey);
        Assert.Equal(new[] { first.CounterName, first.ProcessName, first.CurrentMetricValue, first.CommandTimeStamp, first.Tag, first.Action, first.RoleName, first.DeploymentSlot, first.ActionResult },
            new[] { read.CounterName, read.ProcessName, read.CurrentMetricValue, read.CommandTimeStamp, read.Tag, read.Action, read.RoleName, read.DeploymentSlot, read.ActionResult });
        // The service writes a Timestamp on every save, so a non-default value shows the row
        // really came from the service.
        Assert.NotEqual(default(DateTime), read.Timestamp);

        // Only the two ScaleOut rows are expected, with first before second. The ScaleIn row lives
        // in another partition.
        Assert.Equal(new[] { first.RowKey, second.RowKey }, StateDataMethods.ReadRows(subscription, "ScaleOut").Select(e => e.RowKey));
        // Read returns rows from the whole shared table, so only partitions that begin with this
        // test's subscription are counted, which gives 3.
        Assert.Equal(3, new StateDataSource(true).Read().Count(e => e.PartitionKey.StartsWith(subscription)));

        // A null entry is expected to give false, and an empty or unknown RowKey to give null.
        Assert.False(StateDataMethods.SaveState(null));
        Assert.Null(StateDataMethods.ReadRow(first.PartitionKey, ""));
        Assert.Null(StateDataMethods.ReadRow(first.PartitionKey, "missing"));
        // Saving the same keys a second time makes the service answer 409 EntityAlreadyExists, and
        // the test expects an exception.
        Assert.ThrowsAny<Exception>(() => StateDataMethods.SaveState(first));
        // A later save to a new partition is still expected to work after that failure.
        Assert.True(StateDataMethods.SaveState(NewEntry(subscription, "ScaleUp")));
        Assert.Single(StateDataMethods.ReadRows(subscription, "ScaleUp"));
    }

    [Fact]
    public void UpdateState_ChangesAStoredRow_AndCreatesAMissingOne()
    {
        var subscription = NewSubscription();
        var entry = NewEntry(subscription, "ScaleOut");
        StateDataMethods.SaveState(entry);

        entry.ActionResult = "Succeeded";
        Assert.True(StateDataMethods.UpdateState(entry, false));
        Assert.Equal("Succeeded", StateDataMethods.ReadRow(entry.PartitionKey, entry.RowKey).ActionResult);
        entry.ActionResult = "Failed";
        // The update is expected to change the stored row whether the flag is false or true.
        Assert.True(StateDataMethods.UpdateState(entry, true));
        Assert.Equal("Failed", StateDataMethods.ReadRow(entry.PartitionKey, entry.RowKey).ActionResult);

        // Entries that were never saved are expected to be created by either flag value, which
        // gives two ScaleIn rows.
        Assert.True(StateDataMethods.UpdateState(NewEntry(subscription, "ScaleIn"), true));
        Assert.True(StateDataMethods.UpdateState(NewEntry(subscription, "ScaleIn"), false));
        Assert.Equal(2, StateDataMethods.ReadRows(subscription, "ScaleIn").Count);

        Assert.False(StateDataMethods.UpdateState(null, true));
    }

    [Fact]
    public void DeleteState_OneRow_OrTheWholePartition()
    {
        var subscription = NewSubscription();
        var entries = Enumerable.Range(0, 3).Select(i => NewEntry(subscription, "ScaleOut")).ToList();
        entries.ForEach(e => StateDataMethods.SaveState(e));

        Assert.True(StateDataMethods.DeleteState(entries[0], false, false));
        Assert.True(StateDataMethods.DeleteState(entries[1], true, false));
        // entries[1] is already gone, so deleting it again is expected to give false.
        Assert.False(StateDataMethods.DeleteState(entries[1], true, false));
        Assert.Equal(new[] { entries[2].RowKey }, StateDataMethods.ReadRows(subscription, "ScaleOut").Select(e => e.RowKey));

        var group = Enumerable.Range(0, 3).Select(i => NewEntry(subscription, "ScaleIn")).ToList();
        group.ForEach(e => StateDataMethods.SaveState(e));
        // The call is expected to return the number of rows removed from group[0]'s partition,
        // here 3, and -1 for a null entry.
        Assert.Equal(3, new StateDataSource(true).DeletePartitionGroupUnconditional(group[0]));
        Assert.Empty(StateDataMethods.ReadRows(subscription, "ScaleIn"));
        Assert.Equal(-1, new StateDataSource(true).DeletePartitionGroupUnconditional(null));

        Assert.True(StateDataMethods.DeleteState(entries[2], true, true));
        Assert.Empty(StateDataMethods.ReadRows(subscription, "ScaleOut"));
        Assert.False(StateDataMethods.DeleteState(entries[2], true, true));
    }

    [Fact]
    public void GetLastActionTimeTick_GivesTheNewestTick_OrZero()
    {
        var subscription = NewSubscription();
        // The ticks are saved out of order. The result is expected to be the highest tick,
        // 639000000000000003, not the last one saved. An action with no rows gives "0".
        foreach (var tick in new[] { "639000000000000001", "639000000000000003", "639000000000000002" })
            StateDataMethods.SaveState(NewEntry(subscription, "ScaleOut", tick));

        Assert.Equal("639000000000000003", StateDataMethods.GetLastActionTimeTick(subscription, "ScaleOut"));
        Assert.Equal("0", StateDataMethods.GetLastActionTimeTick(subscription, "ScaleIn"));
    }

    [Fact]
    public void Batch_InsertsUpdatesAndDeletes_AndRefusesDuplicates()
    {
        var subscription = NewSubscription();
        var source = new StateDataSource(true);
        var kept = NewEntry(subscription, "ScaleOut");
        var removed = NewEntry(subscription, "ScaleOut");

        // Each Add call is expected to return how many operations are now queued, 1 and then 2.
        // Queuing an entity that is already queued gives -1.
        Assert.Equal(1, source.AddInsertToBatch(kept));
        Assert.Equal(2, source.AddInsertToBatch(removed));
        Assert.Equal(-1, source.AddInsertToBatch(kept));
        Assert.True(source.CommitBatch());
        Assert.Equal(2, StateDataMethods.ReadRows(subscription, "ScaleOut").Count);

        kept.ActionResult = "Succeeded";
        // After a commit the count starts again at 1. kept, already queued for update, cannot also
        // be queued for delete, so that call gives -1.
        Assert.Equal(1, source.AddUpdateToBatch(kept));
        Assert.Equal(-1, source.AddDeleteToBatch(kept));
        Assert.Equal(2, source.AddDeleteToBatch(removed));
        Assert.True(source.CommitBatch());
        Assert.Equal(new[] { "Succeeded" }, StateDataMethods.ReadRows(subscription, "ScaleOut").Select(e => e.ActionResult));

        // Committing with nothing queued is expected to give false.
        Assert.False(source.CommitBatch());
        // The last of 101 queued inserts returns 100, so the count never goes past 100, which is
        // the Azure limit for one batch.
        Assert.Equal(100, Enumerable.Range(0, 101).Select(i => source.AddInsertToBatch(NewEntry(subscription, "ScaleIn"))).ToList().Last());
        Assert.True(source.CommitBatch());
        Assert.Equal(1, source.AddInsertToBatch(kept));
        // kept is already stored, so the service answers 409, rolls the changeset back, and the
        // commit throws.
        Assert.ThrowsAny<Exception>(() => source.CommitBatch());
        // The count is back at 1, so the queue is expected to be empty even after a commit that
        // failed.
        Assert.Equal(1, source.AddInsertToBatch(NewEntry(subscription, "ScaleUp")));
    }

    [Fact]
    public void StateDataModel_SurvivesBinarySerialization()
    {
        var entry = NewEntry(NewSubscription(), "ScaleOut");
        // The Timestamp is set to a non-default value so that the round trip compares a real time.
        entry.Timestamp = new DateTime(2026, 12, 10, 22, 0, 0, DateTimeKind.Utc);
        var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, entry);
        // The stream is rewound so that Deserialize reads from the start of what was written.
        stream.Position = 0;

        var copy = (StateDataModel)new BinaryFormatter().Deserialize(stream);
        Assert.Equal(new object[] { entry.PartitionKey, entry.RowKey, entry.Timestamp, entry.CounterName, entry.ActionResult, entry.DeploymentSlot },
            new object[] { copy.PartitionKey, copy.RowKey, copy.Timestamp, copy.CounterName, copy.ActionResult, copy.DeploymentSlot });
    }
}
