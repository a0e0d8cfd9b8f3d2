/*
 * Sync first checks the licence and, when it fails, logs the reason and skips the run.
 * SyncContactsAsync then opens one MySQL connection and loads every Kontakte row with ToSync = 1
 * into DbEntry objects. Only if there are rows does it log in to the PBX for a token. Each row
 * goes through SendAsync, which picks delete, update or create from Removed and YeastarID and
 * writes the outcome back over the same connection. Any exception from a run reaches Sync, which
 * logs only its message and lets the timer carry on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SYRINEX.Common;

namespace GarmeMex
{
    /// <summary>
    /// Syncs the contacts marked ToSync in the database to the Yeastar PBX, every SyncInterval
    /// minutes and, when asked, once right at the start.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Read only by OnStart, to decide on one extra run that does not wait for the first
        /// interval.
        /// </summary>
        private readonly bool _syncOnStart;
        /// <summary>
        /// Created in OnStart; OnStop uses ?. so a stop before any start does not throw.
        /// </summary>
        private Timer _timer;

        public Service1(bool syncOnStart)
        {
            ServiceName = "GarmeMex";
            _syncOnStart = syncOnStart;
        }

        protected override void OnStart(string[] args)
        {
            Logger.WriteLine("Dienst gestartet.");
            // The invariant culture makes "1.5" mean 90 seconds on any system locale; the default
            // 5 gives 300000 ms. A non-number throws out of OnStart, and zero or less makes the
            // Timer constructor throw.
            double minutes = double.Parse(Logger.Get_INI("Settings", "SyncInterval", "5"), CultureInfo.InvariantCulture);
            _timer = new Timer(minutes * 60 * 1000);
            // Elapsed is raised on a thread-pool thread after every interval, because AutoReset
            // defaults to true.
            _timer.Elapsed += (s, e) => Sync();
            _timer.Start();
            // Task.Run lets OnStart return at once instead of waiting for this first run.
            if (_syncOnStart)
                Task.Run(() => Sync());
        }

        protected override void OnStop()
        {
            _timer?.Stop();
            Logger.WriteLine("Dienst gestoppt.");
        }

        /// <summary>
        /// The licence is checked before every run, not once at start. GetAwaiter().GetResult()
        /// blocks this thread and rethrows the original exception, which the catch reduces to its
        /// message.
        /// </summary>
        private void Sync()
        {
            try
            {
                if (!Licensing.IsLicenseValid(out string reason))
                {
                    Logger.WriteLine("Lizenz ungültig: " + reason);
                    return;
                }
                SyncContactsAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Fehler beim Abgleich: " + ex.Message);
            }
        }

        /// <summary>
        /// Does no licence check of its own; only Sync adds it.
        /// </summary>
        internal async Task SyncContactsAsync()
        {
            using (var connection = new MySqlConnection(Logger.Get_INI("Database", "ConnectionString", "")))
            {
                await connection.OpenAsync();
                List<DbEntry> entries = await ReadEntriesAsync(connection);
                int sent = 0;
                // With no pending rows there is no HTTP call at all, and the log reads "0 von 0".
                if (entries.Count > 0)
                {
                    using (var http = new HttpClient())
                    {
                        // Sent on every request of this run.
                        http.DefaultRequestHeaders.Add("User-Agent", "OpenAPI");
                        string api = Logger.Get_INI("Yeastar", "Url", "").TrimEnd('/') + "/openapi/v1.0/";
                        JObject login = await CallAsync(http, api + "get_token", new
                        {
                            username = Logger.Get_INI("Yeastar", "Username", ""),
                            password = Logger.Get_INI("Yeastar", "Password", "")
                        });
                        // A refused login returns before the summary line, so every row keeps
                        // ToSync = 1 and is tried again next run.
                        if ((int)login["errcode"] != 0)
                        {
                            Logger.WriteLine("Anmeldung an der Yeastar fehlgeschlagen: " + login["errmsg"]);
                            return;
                        }
                        string token = (string)login["access_token"];
                        // Rows are sent one at a time in read order. An exception from one row
                        // ends the run: earlier rows stay marked as synced and later ones stay
                        // pending.
                        foreach (DbEntry entry in entries)
                        {
                            if (await SendAsync(http, api, token, entry, connection))
                                sent++;
                        }
                    }
                }
                Logger.WriteLine($"{sent} von {entries.Count} Kontakten an die Yeastar übertragen.");
            }
        }

        /// <summary>
        /// Copies each column into the DbEntry property of exactly the same name. Columns with no
        /// such property are skipped, and so are NULL values, which leaves the property at its
        /// default. The whole result is read into a list and the reader closed before the caller
        /// runs its UPDATEs on the same connection.
        /// </summary>
        private static async Task<List<DbEntry>> ReadEntriesAsync(MySqlConnection connection)
        {
            var entries = new List<DbEntry>();
            using (var command = new MySqlCommand("SELECT * FROM Kontakte WHERE ToSync = 1", connection))
            using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var entry = new DbEntry();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var property = typeof(DbEntry).GetProperty(reader.GetName(i));
                        if (property != null && !reader.IsDBNull(i))
                            property.SetValue(entry, Convert.ChangeType(reader.GetValue(i),
                                Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
                    }
                    entries.Add(entry);
                }
            }
            return entries;
        }

        /// <summary>
        /// Sends one row to the PBX and marks it synced; a row the PBX refuses keeps ToSync = 1.
        /// </summary>
        private static async Task<bool> SendAsync(HttpClient http, string api, string token, DbEntry entry, MySqlConnection connection)
        {
            // Stays null for a removed row that never reached the PBX. That skips the errcode
            // check, and the row is still marked done.
            JObject answer = null;
            string sql = "UPDATE Kontakte SET ToSync = 0 WHERE ID = @ID";
            // A NULL Removed counts as 0, and Removed wins over YeastarID.
            if ((entry.Removed ?? 0) == 1)
            {
                if (entry.YeastarID.HasValue)
                    answer = await CallAsync(http, $"{api}company_contact/delete?id={entry.YeastarID}&access_token={token}", null);
                // Clearing YeastarID means that if this row is later pending again with Removed =
                // 0, it is created anew.
                sql = "UPDATE Kontakte SET YeastarID = NULL, ToSync = 0 WHERE ID = @ID";
            }
            else if (entry.YeastarID.HasValue)
            {
                answer = await CallAsync(http, $"{api}company_contact/update?access_token={token}", ToContact(entry));
            }
            else
            {
                answer = await CallAsync(http, $"{api}company_contact/create?access_token={token}", ToContact(entry));
                // Only the create branch uses @YeastarID, filled from the "id" of the PBX answer.
                sql = "UPDATE Kontakte SET YeastarID = @YeastarID, ToSync = 0 WHERE ID = @ID";
            }

            // A refusal leaves the row untouched, so it is retried on every later run until the
            // PBX accepts it.
            if (answer != null && (int)answer["errcode"] != 0)
            {
                Logger.WriteLine($"Kontakt {entry.ID} nicht übertragen: {answer["errmsg"]}");
                return false;
            }
            using (var command = new MySqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@ID", entry.ID);
                // The parameter is added for all three statements; the ones without @YeastarID
                // ignore it.
                command.Parameters.AddWithValue("@YeastarID", (int?)answer?["id"]);
                await command.ExecuteNonQueryAsync();
            }
            return true;
        }

        /// <summary>
        /// Contact_name is trimmed, so a row without Vorname gives "Muster" rather than " Muster".
        /// </summary>
        private static Contact ToContact(DbEntry entry) => new Contact
        {
            Company = entry.Firma,
            first_name = entry.Vorname,
            last_name = entry.Name,
            Contact_name = (entry.Vorname + " " + entry.Name).Trim(),
            street = entry.Strasse,
            zip_code = entry.PLZ,
            city = entry.Ort,
            Email = entry.EMail,
            Business = entry.Telefon_Geschaeft,
            Home = entry.Telefon_Privat,
            Mobile = entry.Mobiltelefon1,
            Mobile2 = entry.Mobiltelefon2,
            Business2 = entry.Extra1,
            Other = entry.Extra2,
            // DbEntry.ID is the database key; the PBX knows the contact by YeastarID.
            Id = entry.YeastarID ?? 0
        };

        /// <summary>
        /// GETs the URL, or POSTs the body as JSON when there is one, and returns the JSON answer.
        /// </summary>
        private static async Task<JObject> CallAsync(HttpClient http, string url, object body)
        {
            // The HTTP status is not checked. Any body is parsed as JSON, and a non-JSON body
            // throws from JObject.Parse, which ends the run.
            HttpResponseMessage response = body == null
                ? await http.GetAsync(url)
                : await http.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
