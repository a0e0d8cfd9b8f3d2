/*
 * GarmeMexTest saves the config, starts each test with no log and restores the config afterwards.
 * WriteConfig copies the config.ini from the working folder, switching logging and the PBX URL.
 * ServiceTests drive Service1 against the MySQL database named in that config. The PBX is either
 * the in-memory one at StandIns.PbxUrl, which really creates, updates and deletes, or a Recorder
 * that answers every request with one fixed text and records what it got. Rows are written and
 * read back through Sql, Insert and State.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using GarmeMex;
using MySqlConnector;
using Xunit;

// Writes the shipped config.ini to its fixed path, starts a fresh log, and puts the old config back after.
public abstract class GarmeMexTest : IDisposable
{
    protected static readonly string LogPath = Path.Combine(StandIns.DataFolder, "application.log");
    protected static readonly string ConfigPath = Path.Combine(StandIns.DataFolder, "config.ini");
    /// <summary>
    /// Read when the test object is built, before any WriteConfig. Null means there was no config,
    /// so Dispose deletes the one the test wrote.
    /// </summary>
    readonly string oldConfig = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;

    protected GarmeMexTest()
    {
        Directory.CreateDirectory(StandIns.DataFolder);
        // A fresh log lets LogText and the assertions see only this test's lines.
        if (File.Exists(LogPath)) File.Delete(LogPath);
    }

    // Without a PBX URL the shipped one stays; the Logger tests call no PBX.
    protected static void WriteConfig(string pbxUrl = null, string loggingEnabled = "1")
    {
        string config = File.ReadAllText("config.ini").Replace("LoggingEnabled=1", "LoggingEnabled=" + loggingEnabled);
        File.WriteAllText(ConfigPath, pbxUrl == null ? config : config.Replace("http://127.0.0.1:8092", pbxUrl));
    }

    protected static string LogText()
    {
        if (!File.Exists(LogPath)) return "";
        // FileShare.ReadWrite lets the read succeed while another handle may have the log open for
        // writing.
        using (var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd();
    }

    public void Dispose()
    {
        if (oldConfig == null) File.Delete(ConfigPath);
        else File.WriteAllText(ConfigPath, oldConfig);
    }
}

public class ServiceTests : GarmeMexTest
{
    // A recording PBX of the test's own, for what the stand-in does not show.
    const string RecorderUrl = "http://127.0.0.1:18094";

    [Fact]
    public void StartedServiceRefusesToSyncWithoutLicence()
    {
        StandIns.RemoveLicense();
        using (var pbx = new Recorder(RecorderUrl + "/", "{}"))
        {
            WriteConfig(RecorderUrl);
            Sql("DELETE FROM Kontakte");
            long row = Insert(null, 1, null);
            // true makes OnStart also start an immediate run, so no timer interval has to pass.
            var service = new Service1(true);

            // Calls the protected OnStart by reflection, without the service control manager.
            Host(service, "OnStart", new object[] { new string[0] });
            // Waits up to 100 × 100 ms = 10 s for the run to log its licence failure.
            for (int i = 0; i < 100 && !LogText().Contains("Lizenz ungültig: Keine Lizenzdatei gefunden."); i++)
                Thread.Sleep(100);
            Host(service, "OnStop", null);

            Assert.Contains("Lizenz ungültig: Keine Lizenzdatei gefunden.", LogText());
            // An empty list shows the licence check stops the run before the PBX login.
            Assert.Empty(pbx.Requests);
            Assert.Equal("NULL 1", State(row));
        }
    }

    [Fact]
    public async Task SyncCreatesUpdatesAndDeletesContactsAndKeepsRefusedRows()
    {
        WriteConfig(StandIns.PbxUrl);
        Sql("DELETE FROM Kontakte");
        // kept and removed are new contacts (Removed = 0 still means create). untouched has ToSync
        // = 0 and is never read. refused points at contact 999, which the in-memory PBX does not
        // hold, so its update is answered with errcode 2.
        long kept = Insert(null, 1, null), removed = Insert(null, 1, 0), untouched = Insert(null, 0, null), refused = Insert(999, 1, null);
        var service = new Service1(true);

        // Called directly, so no licence is needed.
        await service.SyncContactsAsync();
        string keptState = State(kept);
        Assert.Matches("^[0-9]+ 0$", keptState);
        Assert.Matches("^[0-9]+ 0$", State(removed));
        // The in-memory PBX counts ids up, so two creates get different ids.
        Assert.NotEqual(keptState, State(removed));
        Assert.Equal("NULL 0", State(untouched));
        Assert.Equal("999 1", State(refused));

        // Second run: kept is updated under its existing id, removed is deleted and its YeastarID
        // cleared, and refused fails again.
        Sql("UPDATE Kontakte SET ToSync = 1, Name = @p0 WHERE ID = @p1", "Neu", kept);
        Sql("UPDATE Kontakte SET ToSync = 1, Removed = 1 WHERE ID = @p0", removed);
        await service.SyncContactsAsync();
        Assert.Equal(keptState, State(kept));
        Assert.Equal("NULL 0", State(removed));
        Assert.Equal("999 1", State(refused));
        Assert.Contains($"Kontakt {refused} nicht übertragen", LogText());
    }

    [Fact]
    public async Task ContactsReachThePbxAsMappedAndAFailedLoginEndsTheRun()
    {
        WriteConfig(RecorderUrl);
        Sql("DELETE FROM Kontakte");
        long created = Convert.ToInt64(Sql("INSERT INTO Kontakte (Firma, Vorname, Name, Mobiltelefon1, Extra1, ToSync) VALUES (@p0, @p1, @p2, @p3, @p4, 1); SELECT LAST_INSERT_ID()",
            "ACME", "Max", "Mustermann", "0170 1", "Zweitnummer"));
        Insert(5, 1, 1);
        Insert(6, 1, null);

        // The same answer serves every call: the login yields token "T" and each create gets id 7.
        using (var pbx = new Recorder(RecorderUrl + "/", "{\"errcode\":0,\"errmsg\":\"SUCCESS\",\"access_token\":\"T\",\"id\":7}"))
        {
            await new Service1(true).SyncContactsAsync();
            // Four requests: get_token, the create, the update for id 6 and the delete for id 5.
            Assert.Equal(4, pbx.Requests.Count);
            // The "api"/"api" credentials come from the shipped config.
            Assert.Contains("POST /openapi/v1.0/get_token OpenAPI {\"username\":\"api\",\"password\":\"api\"}", pbx.Requests);
            // A new contact is sent with Id 0, and Contact_name joins Vorname and Name.
            Assert.Contains(pbx.Requests, r => r.StartsWith("POST /openapi/v1.0/company_contact/create?access_token=T OpenAPI ")
                && r.Contains("\"Business2\":\"Zweitnummer\"") && r.Contains("\"Company\":\"ACME\",\"Contact_name\":\"Max Mustermann\"") && r.Contains("\"Id\":0,") && r.Contains("\"Mobile\":\"0170 1\""));
            Assert.Contains(pbx.Requests, r => r.StartsWith("POST /openapi/v1.0/company_contact/update?access_token=T ") && r.Contains("\"Id\":6,"));
            Assert.Contains("GET /openapi/v1.0/company_contact/delete?id=5&access_token=T OpenAPI ", pbx.Requests);
        }
        Assert.Equal("7 0", State(created));

        // Makes every row pending again. With the login refused, only get_token is sent and the
        // created row keeps ToSync = 1.
        Sql("UPDATE Kontakte SET ToSync = 1");
        using (var pbx = new Recorder(RecorderUrl + "/", "{\"errcode\":1,\"errmsg\":\"LOGIN FAILED\"}"))
        {
            await new Service1(true).SyncContactsAsync();
            Assert.Single(pbx.Requests);
        }
        Assert.Contains("Anmeldung an der Yeastar fehlgeschlagen: LOGIN FAILED", LogText());
        Assert.Equal("7 1", State(created));
    }

    static void Host(ServiceBase service, string method, object[] args) =>
        typeof(ServiceBase).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

    /// <summary>
    /// The SELECT in the same command returns the new row's ID.
    /// </summary>
    static long Insert(int? yeastarId, int toSync, int? removed) =>
        Convert.ToInt64(Sql("INSERT INTO Kontakte (Vorname, Name, YeastarID, ToSync, Removed) VALUES (@p0, @p1, @p2, @p3, @p4); SELECT LAST_INSERT_ID()",
            "Erika", "Muster", yeastarId, toSync, removed));

    // "YeastarID ToSync" of one row, NULL spelled out.
    static string State(long id) =>
        (string)Sql("SELECT CONCAT(IFNULL(YeastarID, 'NULL'), ' ', ToSync) FROM Kontakte WHERE ID = @p0", id);

    static object Sql(string sql, params object[] values)
    {
        using (var connection = new MySqlConnection(Logger.Get_INI("Database", "ConnectionString", "")))
        using (var command = new MySqlCommand(sql, connection))
        {
            connection.Open();
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command.ExecuteScalar();
        }
    }
}
