// Stand-in for the Azure Table service: a loopback HTTP server that keeps its tables in memory and
// answers the Atom requests that System.Data.Services.Client sends (see ../shared/table-protocol.md).
// Run: mono TableService.exe http://127.0.0.1:10002/devstoreaccount1/
namespace TableServiceStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public class TableService
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private readonly string _prefix;

        // Table name -> (PartitionKey, RowKey) -> entity.
        private Dictionary<string, Dictionary<Tuple<string, string>, Entity>> _tables = new Dictionary<string, Dictionary<Tuple<string, string>, Entity>>();

        private DateTime _lastWrite;

        private TableService(string prefix)
        {
            _prefix = prefix;
        }

        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Table service stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves the given prefix (ending in '/') on a background thread, one request at a time.
        public static void Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var service = new TableService(prefix);
            new Thread(() => { while (true) service.Serve(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// No Authorization header is checked, so unsigned requests are served. The Azure Table
        /// service rejects any request it cannot authenticate.
        /// </summary>
        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var path = PathOf(request.Url);

            string contentType;
            string text;
            if (path == "$batch")
            {
                var batch = "batchresponse_" + Guid.NewGuid();
                contentType = "multipart/mixed; boundary=" + batch;
                text = Batch(body, batch);
                context.Response.StatusCode = 202;
            }
            else
            {
                var reply = Handle(request.HttpMethod, path, request.QueryString["$filter"], request.Headers["If-Match"], body);
                context.Response.StatusCode = reply.Status;
                if (reply.ETag != null) context.Response.AddHeader("ETag", reply.ETag);
                if (reply.Location != null) context.Response.AddHeader("Location", reply.Location);
                contentType = reply.ContentType;
                text = reply.Text;
            }

            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.AddHeader("DataServiceVersion", "1.0;");
            if (bytes.Length > 0) context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // The request's path after the served prefix, such as "StateMachine(PartitionKey='p',RowKey='r')".
        private string PathOf(Uri url)
        {
            return Uri.UnescapeDataString(url.AbsolutePath).Substring(new Uri(_prefix).AbsolutePath.Length);
        }

        // One changeset, all or nothing: on the first failure the tables are put back and only that error is answered.
        private string Batch(string body, string batch)
        {
            // The operations in the changeset are not checked for a shared PartitionKey or for a
            // limit of 100. The Azure service requires both of a batch.
            var changeset = Regex.Match(body, @"boundary=(changeset_[^\s;]+)").Groups[1].Value;
            var snapshot = _tables.ToDictionary(t => t.Key, t => new Dictionary<Tuple<string, string>, Entity>(t.Value));
            var answers = new List<string>();

            foreach (var part in body.Split(new[] { "--" + changeset }, StringSplitOptions.None).Skip(1).Where(p => !p.StartsWith("--")))
            {
                var sections = new Regex(@"\r?\n\r?\n").Split(part.Trim(), 3);
                var head = sections[1].Split('\n').Select(l => l.Trim()).ToList();
                var requestLine = head[0].Split(' ');
                var headers = head.Skip(1).Where(l => l.Contains(":")).ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1).Trim());

                string ifMatch, contentId;
                headers.TryGetValue("If-Match", out ifMatch);
                headers.TryGetValue("Content-ID", out contentId);
                var path = PathOf(new Uri(requestLine[1]));
                var reply = Handle(requestLine[0], path, null, ifMatch, sections.Length > 2 ? sections[2] : "");

                var answer = "Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\nHTTP/1.1 " + reply.Status + " "
                    + Regex.Replace(((HttpStatusCode)reply.Status).ToString(), @"\B([A-Z])", " $1") + "\r\nContent-ID: " + contentId
                    + (reply.ETag == null ? "" : "\r\nETag: " + reply.ETag)
                    + (reply.Location == null ? "" : "\r\nLocation: " + reply.Location)
                    + (reply.Text == "" ? "" : "\r\nContent-Type: " + reply.ContentType) + "\r\n\r\n" + reply.Text + "\r\n";

                if (reply.Status >= 400)
                {
                    _tables = snapshot;
                    answers = new List<string> { answer };
                    break;
                }

                answers.Add(answer);
            }

            var changesetResponse = "changesetresponse_" + Guid.NewGuid();
            return "--" + batch + "\r\nContent-Type: multipart/mixed; boundary=" + changesetResponse + "\r\n\r\n"
                + string.Concat(answers.Select(a => "--" + changesetResponse + "\r\n" + a))
                + "--" + changesetResponse + "--\r\n--" + batch + "--\r\n";
        }

        private Reply Handle(string method, string path, string filter, string ifMatch, string body)
        {
            var target = Regex.Match(path, @"^([^(]+)(?:\((.*)\))?$");
            var set = target.Groups[1].Value;
            var keys = Regex.Matches(target.Groups[2].Value, "'((?:[^']|'')*)'").Cast<Match>().Select(k => k.Groups[1].Value.Replace("''", "'")).ToArray();
            var properties = body.Trim() == "" ? null : XElement.Parse(body).Descendants(M + "properties").First();

            if (set == "Tables") return HandleTables(method, keys, properties);

            Dictionary<Tuple<string, string>, Entity> table;
            if (!_tables.TryGetValue(set, out table)) return Error(404, "TableNotFound");

            var key = keys.Length == 2 ? Tuple.Create(keys[0], keys[1])
                : properties == null ? null : Tuple.Create((string)properties.Element(D + "PartitionKey"), (string)properties.Element(D + "RowKey"));
            Entity old = null;
            if (key != null) table.TryGetValue(key, out old);

            switch (method)
            {
                case "GET":
                    if (key != null)
                    {
                        return old == null ? Error(404, "ResourceNotFound") : EntryReply(200, set, key, old);
                    }

                    // Only terms of the form name eq 'value' are matched, and all of them as if
                    // joined by "and"; any other operator is ignored. The Azure service evaluates
                    // the full OData filter syntax, including ne, gt, lt, or and not.
                    var conditions = Regex.Matches(filter ?? "", @"(\w+) eq '((?:[^']|'')*)'").Cast<Match>().ToList();
                    var found = table.Where(e => conditions.All(c => (string)e.Value.Properties.Element(D + c.Groups[1].Value) == c.Groups[2].Value.Replace("''", "'")))
                        .OrderBy(e => e.Key.Item1, StringComparer.Ordinal).ThenBy(e => e.Key.Item2, StringComparer.Ordinal);
                    // Every match goes into one feed with no continuation token. The Azure service
                    // returns at most 1000 entities per response.
                    return FeedReply(found.Select(e => Entry(set, e.Key, e.Value)));

                case "POST":
                    if (old != null) return Error(409, "EntityAlreadyExists");
                    return EntryReply(201, set, key, table[key] = Write(properties));

                case "MERGE":
                case "PUT":
                    if (old == null && ifMatch != null) return Error(404, "ResourceNotFound");
                    if (old != null && ifMatch != null && ifMatch != "*" && ifMatch != old.ETag) return Error(412, "UpdateConditionNotSatisfied");
                    if (method == "MERGE" && old != null)
                    {
                        properties = new XElement(M + "properties", old.Properties.Elements().Where(p => properties.Element(p.Name) == null), properties.Elements());
                    }

                    return new Reply(204, (table[key] = Write(properties)).ETag);

                case "DELETE":
                    if (old == null) return Error(404, "ResourceNotFound");
                    if (ifMatch != "*" && ifMatch != old.ETag) return Error(412, "UpdateConditionNotSatisfied");
                    table.Remove(key);
                    return new Reply(204, null);
            }

            return Error(405, "MethodNotAllowed");
        }

        private Reply HandleTables(string method, string[] keys, XElement properties)
        {
            var name = keys.Length == 1 ? keys[0] : properties == null ? null : (string)properties.Element(D + "TableName");
            switch (method)
            {
                case "GET":
                    return FeedReply(_tables.Keys.OrderBy(n => n, StringComparer.Ordinal).Select(n => Entry("Tables", null, TableEntity(n))));

                case "POST":
                    // Any name is accepted here. The Azure service requires table names of 3 to 63
                    // alphanumeric characters that do not begin with a digit.
                    if (_tables.ContainsKey(name)) return Error(409, "TableAlreadyExists");
                    _tables[name] = new Dictionary<Tuple<string, string>, Entity>();
                    return EntryReply(201, "Tables", null, TableEntity(name));

                case "DELETE":
                    // The name is freed at once. After a real delete, the Azure service keeps the
                    // table marked for deletion for a while and answers 409 Conflict to requests
                    // against it during that time.
                    if (!_tables.Remove(name)) return Error(404, "ResourceNotFound");
                    return new Reply(204, null);
            }

            return Error(405, "MethodNotAllowed");
        }

        // Stores the properties with a new Timestamp and ETag, as the service does on each write.
        private Entity Write(XElement properties)
        {
            var now = DateTime.UtcNow;
            _lastWrite = now > _lastWrite ? now : _lastWrite.AddTicks(1);
            var timestamp = XmlConvert.ToString(_lastWrite, XmlDateTimeSerializationMode.Utc);
            var stored = new XElement(M + "properties", properties.Elements().Where(p => p.Name != D + "Timestamp"),
                new XElement(D + "Timestamp", new XAttribute(M + "type", "Edm.DateTime"), timestamp));
            return new Entity { Properties = stored, ETag = "W/\"datetime'" + Uri.EscapeDataString(timestamp) + "'\"" };
        }

        private static Entity TableEntity(string name)
        {
            return new Entity { Properties = new XElement(M + "properties", new XElement(D + "TableName", name)) };
        }

        private string KeyText(Tuple<string, string> key, Entity entity)
        {
            return key == null ? "(" + Literal((string)entity.Properties.Element(D + "TableName")) + ")"
                : "(PartitionKey=" + Literal(key.Item1) + ",RowKey=" + Literal(key.Item2) + ")";
        }

        private static string Literal(string value)
        {
            return "'" + Uri.EscapeDataString(value.Replace("'", "''")) + "'";
        }

        private XElement Entry(string set, Tuple<string, string> key, Entity entity)
        {
            var link = set + KeyText(key, entity);
            return new XElement(Atom + "entry", entity.ETag == null ? null : new XAttribute(M + "etag", entity.ETag),
                new XElement(Atom + "id", _prefix + link),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", link)),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), entity.Properties));
        }

        private Reply EntryReply(int status, string set, Tuple<string, string> key, Entity entity)
        {
            var entry = Entry(set, key, entity);
            return new Reply(status, entity.ETag)
                { ContentType = "application/atom+xml;type=entry", Text = Document(entry), Location = status == 201 ? (string)entry.Element(Atom + "id") : null };
        }

        private Reply FeedReply(IEnumerable<XElement> entries)
        {
            return new Reply(200, null) { ContentType = "application/atom+xml;type=feed", Text = Document(new XElement(Atom + "feed", entries)) };
        }

        private static Reply Error(int status, string code)
        {
            var error = new XElement(M + "error", new XElement(M + "code", code), new XElement(M + "message", code));
            return new Reply(status, null) { ContentType = "application/xml", Text = Document(error) };
        }

        private static string Document(XElement root)
        {
            root.Add(new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            return "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>" + root.ToString(SaveOptions.DisableFormatting);
        }

        private class Entity
        {
            public XElement Properties;

            public string ETag;
        }

        private class Reply
        {
            public readonly int Status;

            public readonly string ETag;

            public string ContentType;

            public string Location;

            public string Text = "";

            public Reply(int status, string etag)
            {
                Status = status;
                ETag = etag;
            }
        }
    }
}
