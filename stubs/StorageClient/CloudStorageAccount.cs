// Stand-in for the Windows Azure SDK 1.x storage client (Microsoft.WindowsAzure.StorageClient),
// which NuGet does not serve: only the members that the StateMachineDAL calls. Requests are not signed.
namespace Microsoft.WindowsAzure
{
    using System;
    using System.Linq;

    using Microsoft.WindowsAzure.StorageClient;

    public class CloudStorageAccount
    {
        private static Action<string, Func<string, bool>> _configurationSettingPublisher;

        /// <summary>
        /// This stub makes only a table endpoint. The SDK's constructor also makes blob and queue
        /// endpoints.
        /// </summary>
        public CloudStorageAccount(StorageCredentials credentials, bool useHttps)
            : this(credentials, new Uri((useHttps ? "https://" : "http://") + credentials.AccountName + ".table.core.windows.net"))
        {
        }

        private CloudStorageAccount(StorageCredentials credentials, Uri tableEndpoint)
        {
            Credentials = credentials;
            TableEndpoint = tableEndpoint;
        }

        public StorageCredentials Credentials { get; private set; }

        public Uri TableEndpoint { get; private set; }

        // The host (an Azure role) tells how a setting's value is found.
        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> configurationSettingPublisher)
        {
            _configurationSettingPublisher = configurationSettingPublisher;
        }

        // The setting holds a connection string such as "AccountName=a;AccountKey=k;TableEndpoint=http://127.0.0.1:10002/a".
        public static CloudStorageAccount FromConfigurationSetting(string settingName)
        {
            if (_configurationSettingPublisher == null)
                throw new InvalidOperationException("SetConfigurationSettingPublisher must be called before FromConfigurationSetting.");

            string connectionString = null;
            _configurationSettingPublisher(settingName, value => { connectionString = value; return true; });

            var settings = connectionString.Split(';').Where(p => p.Contains("="))
                .ToDictionary(p => p.Substring(0, p.IndexOf('=')).Trim(), p => p.Substring(p.IndexOf('=') + 1).Trim());
            var credentials = new StorageCredentialsAccountAndKey(settings["AccountName"], settings["AccountKey"]);

            string tableEndpoint;
            return settings.TryGetValue("TableEndpoint", out tableEndpoint)
                ? new CloudStorageAccount(credentials, new Uri(tableEndpoint))
                : new CloudStorageAccount(credentials, true);
        }

        public CloudTableClient CreateCloudTableClient()
        {
            return new CloudTableClient(TableEndpoint, Credentials);
        }
    }

    public abstract class StorageCredentials
    {
        public abstract string AccountName { get; }
    }

    public class StorageCredentialsAccountAndKey : StorageCredentials
    {
        private readonly string _accountName;

        /// <summary>
        /// The key is dropped in this stub and never used, so nothing is signed. The SDK's class
        /// keeps the key to sign each request.
        /// </summary>
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            _accountName = accountName;
        }

        public override string AccountName { get { return _accountName; } }
    }
}
