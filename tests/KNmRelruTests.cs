/*
 * Drives one KNmRelru the way a COM client would, against the AppServer service hosted in this
 * process on a loopback port. xUnit builds a new instance for each test, so each test gets its own
 * port, host and KNmRelru, and Dispose aborts the host. Most tests log in first and build their
 * tables through EjecutarSQL. The service's SQLite connection is static, so tables outlive host
 * restarts and are shared by every test in the process; that is why each test uses a table name of
 * its own. Restart and ServeBehindAForwarder replace the host on the same port so tests can watch
 * KNmRelru reconnect, replay its login and choose which calls to resend.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmRelruBD;
using KNmRelruBD.ServiceReference;
using Xunit;

/// <summary>
/// Does the COM client's part: creates KNmRelru and calls it against the stand-in app server's
/// service, hosted in this process on a free loopback port.
/// </summary>
public class KNmRelruTests : IDisposable
{
    private readonly int port;
    private ServiceHost host;
    private readonly KNmRelru server = new KNmRelru();
    /// <summary>
    /// Volatile because the test thread sets it and the forwarder's reply thread reads and clears
    /// it; each set drops exactly one reply.
    /// </summary>
    private volatile bool dropNextReply;

    public KNmRelruTests()
    {
        port = FreePort();
        host = AppServer.Program.Start(port);
        server.Set_Appserver("localhost", port.ToString());
    }

    public void Dispose()
    {
        // Abort tears the host down at once, without waiting for the sessions KNmRelru still holds
        // open.
        host.Abort();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick a free port; stopping the listener releases it so the
        // service can bind it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    private void Restart()
    {
        // The new host's AppService instances start with no logged-in user, so KNmRelru's old
        // session is gone, but rows in the static database survive.
        host.Abort();
        host = AppServer.Program.Start(port);
    }

    /// <summary>
    /// Moves the service to another port behind a forwarder on this one. While dropNextReply is
    /// set, the forwarder cuts the connection when the service's reply arrives: the service has
    /// done the work, and the client hears nothing back.
    /// </summary>
    private void ServeBehindAForwarder()
    {
        int inner = FreePort();
        host.Abort();
        host = new ServiceHost(typeof(AppServer.AppService));
        // The endpoint keeps its address on port, so messages KNmRelru addresses there still
        // match, but it listens on inner; port is left free for the forwarder.
        host.AddServiceEndpoint(typeof(IKNmRelruWCF), new NetTcpBinding(SecurityMode.None),
            "net.tcp://localhost:" + port + "/IKNmRelruWCF", new Uri("net.tcp://localhost:" + inner + "/IKNmRelruWCF"));
        host.Open();
        TcpListener forwarder = new TcpListener(IPAddress.Loopback, port);
        forwarder.Start();
        Run(() =>
        {
            while (true)
            {
                // Each connection KNmRelru opens gets its own connection to the service, pumped in
                // both directions on background threads.
                TcpClient client = forwarder.AcceptTcpClient(), service = new TcpClient("localhost", inner);
                // Requests pass through untouched until the client side closes.
                Run(() => client.GetStream().CopyTo(service.GetStream()));
                Run(() =>
                {
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = service.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Only a chunk read after the flag is set is dropped: the service has
                        // already run the request, the client gets no reply, and both sockets
                        // close.
                        if (dropNextReply)
                        {
                            dropNextReply = false;
                            break;
                        }
                        client.GetStream().Write(buffer, 0, read);
                    }
                    client.Close();
                    service.Close();
                });
            }
        });
    }

    private static void Run(Action action)
    {
        // Background threads don't keep the process alive, and swallowing exceptions lets pumps on
        // closed sockets end quietly.
        new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    private void LogIn()
    {
        object data;
        string error;
        Assert.Equal(0, Login("ana", "clave", out data, out error));
    }

    private object[] Sql(string sql)
    {
        object data;
        string error;
        // The stub answers with the first row's values or, when no row comes back, a one-element
        // array holding RecordsAffected.
        Assert.Equal(0, server.EjecutarSQL(new object[] { sql }, out data, out error));
        return (object[])data;
    }

    private static byte[] Packet(string text)
    {
        return Encoding.UTF8.GetBytes(text);
    }

    private static string Text(object packet)
    {
        return Encoding.UTF8.GetString((byte[])packet);
    }

    private int Login(string user, string password, out object data, out string error)
    {
        return server.ProgramLogin(new object[] { user, password }, out data, out error);
    }

    [Fact]
    public void Accepted_login_returns_0_and_the_servers_data()
    {
        object data;
        string error;
        // The stub echoes the name and adds a fresh GUID string.
        Assert.Equal(0, Login("ana", "clave", out data, out error));
        object[] values = (object[])data;
        Assert.Equal("ana", values[0]);
        Assert.False(string.IsNullOrEmpty((string)values[1]));
        Assert.Equal("", error);
    }

    [Fact]
    public void Refused_login_returns_1_and_the_error_text()
    {
        object data;
        string error;
        // An empty password is what makes the stub refuse with 1.
        Assert.Equal(1, Login("ana", "", out data, out error));
        Assert.Equal("Usuario y clave son obligatorios", error);
    }

    [Fact]
    public void Login_on_a_server_that_went_away_returns_0_and_the_error_text()
    {
        object data;
        string error;
        Login("ana", "clave", out data, out error);
        host.Abort();
        // The test expects a login that cannot reach the server to give 0 with the error text set;
        // only the server's own refusal gives 1.
        Assert.Equal(0, Login("ana", "clave", out data, out error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void A_call_before_login_reaches_the_caller_as_a_COMException_with_the_faults_message()
    {
        // The stub's Check throws a FaultException; the test expects KNmRelru to surface it as a
        // COMException with the same message.
        COMException ex = Assert.Throws<COMException>(() => server.AS_GetProviderNames());
        Assert.Equal("AS_GetProviderNames: no hay sesión iniciada, llame antes a ProgramLogin", ex.Message);
    }

    [Fact]
    public void AS_GetProviderNames_lists_the_servers_tables()
    {
        LogIn();
        Sql("CREATE TABLE proveedores (codigo)");
        Assert.Contains("proveedores", ((string)server.AS_GetProviderNames()).Split('\n'));
    }

    [Fact]
    public void AS_GetRecords_returns_a_packet_and_RecsOut_and_gives_Params_back_empty()
    {
        LogIn();
        Sql("CREATE TABLE registros (codigo, nombre)");
        Sql("INSERT INTO registros VALUES (1, 'Ana'), (2, 'Luis'), (3, 'Eva')");
        int recsOut;
        object parameters = DBNull.Value, owner = null;
        // Count 2 of three rows: the stub's Packet stops after two, so RecsOut is 2. Params is
        // expected to come back as an empty string.
        object packet = server.AS_GetRecords("registros", 2, out recsOut, 0, null, ref parameters, ref owner);
        Assert.Equal("codigo\tnombre\n1\tAna\n2\tLuis", Text(packet));
        Assert.Equal(2, recsOut);
        Assert.Equal("", parameters);
    }

    [Fact]
    public void AS_GetRecords_sends_one_value_as_a_one_element_array_and_DBNull_as_an_empty_string()
    {
        LogIn();
        int recsOut;
        object owner = null, parameters = 5;
        // The single value 5 is expected to reach the server as a one-element array, bound as @p1;
        // SELECT @p1 names its column "@p1".
        Assert.Equal("@p1\n5", Text(server.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1", ref parameters, ref owner)));
        parameters = DBNull.Value;
        // With DBNull, the test expects one row whose only value is empty.
        Assert.Equal("@p1\n", Text(server.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1", ref parameters, ref owner)));
        parameters = new object[] { 1, "b" };
        Assert.Equal("@p1\t@p2\n1\tb", Text(server.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p1, @p2", ref parameters, ref owner)));
    }

    [Fact]
    public void AS_ApplyUpdates_gives_DBNull_where_the_result_is_null_and_the_ErrorCount()
    {
        LogIn();
        Sql("CREATE TABLE altas (codigo PRIMARY KEY, nombre)");
        int errors;
        object owner = null;
        // With no errors the stub returns null; the test expects KNmRelru to turn that into
        // DBNull.Value.
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("altas", Packet("codigo\tnombre\n1\tAna\n2\tLuis"), 0, out errors, ref owner));
        Assert.Equal(0, errors);
        // SQLite integers are read back as Int64, hence 2L.
        Assert.Equal(new object[] { 2L }, Sql("SELECT count(*) FROM altas"));
        // Key 1 already exists, so the stub catches the SqliteException and returns its message as
        // text, with ErrorCount 1.
        Assert.IsType<string>(server.AS_ApplyUpdates("altas", Packet("codigo\tnombre\n1\tOtra"), 0, out errors, ref owner));
        Assert.Equal(1, errors);
    }

    [Fact]
    public void AS_GetParams_returns_the_servers_answer()
    {
        LogIn();
        Sql("CREATE TABLE parametros (codigo, nombre)");
        object owner = null;
        // The stub reads zero rows here, so only the header line comes back.
        Assert.Equal("codigo\tnombre", server.AS_GetParams("parametros", ref owner));
    }

    [Fact]
    public void AS_RowRequest_returns_the_servers_answer()
    {
        LogIn();
        Sql("CREATE TABLE filas (codigo, nombre)");
        Sql("INSERT INTO filas VALUES (1, 'Ana'), (2, 'Luis')");
        object owner = null;
        // The stub takes the first value of the Row packet's second line, "2", as the key and
        // keeps only rows whose first column matches it.
        Assert.Equal("codigo\tnombre\n2\tLuis", Text(server.AS_RowRequest("filas", Packet("codigo\tnombre\n2\t"), 0, ref owner)));
    }

    [Fact]
    public void AS_DataRequest_returns_the_servers_answer()
    {
        LogIn();
        // The stub joins Data's values with tabs.
        Assert.Equal("a\t1", server.AS_DataRequest("datos", new object[] { "a", 1 }));
    }

    [Fact]
    public void AS_DataRequest_sends_DBNull_as_an_empty_string_and_reports_a_Data_that_is_no_array()
    {
        LogIn();
        Assert.Equal("", server.AS_DataRequest("datos", DBNull.Value));
        // A string is not an array, and the test expects a COMException whose message names
        // InvalidCastException.
        Assert.Contains("InvalidCastException", Assert.Throws<COMException>(() => server.AS_DataRequest("datos", "a")).Message);
    }

    [Fact]
    public void AS_Execute_runs_the_command()
    {
        LogIn();
        Sql("CREATE TABLE ejecutar (n)");
        object parameters = 7, owner = null;
        server.AS_Execute("ejecutar", "INSERT INTO ejecutar VALUES (@p1)", ref parameters, ref owner);
        Assert.Equal(new object[] { 7L }, Sql("SELECT n FROM ejecutar"));
    }

    [Fact]
    public void Generic_returns_the_servers_int_and_data_with_the_company_from_AsignaEmpresa()
    {
        LogIn();
        // AsignaEmpresa stores the company in the per-session AppService, so Generic's prefix
        // appears only if both calls reach the same session.
        server.AsignaEmpresa(new object[] { "EMP01" });
        object data;
        Assert.Equal(0, server.Generic(new object[] { "x", 2 }, out data));
        Assert.Equal(new object[] { "EMP01", "x", 2 }, data);
    }

    [Fact]
    public void BuscarFechaServidor_returns_the_servers_date()
    {
        LogIn();
        Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidas_reaches_the_server()
    {
        LogIn();
        // ActualizarSalidas returns nothing; the stub's Check prints each call to the console of
        // this same process, so capturing Console.Out shows the call arrived. The finally block
        // restores the console even if the call throws.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            server.ActualizarSalidas("NOM01");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("ActualizarSalidas(NOM01)", output.ToString());
    }

    [Fact]
    public void BuscarPathProgramaArreglo_returns_the_servers_data()
    {
        LogIn();
        object data;
        server.BuscarPathProgramaArreglo(new object[] { "NOM01", "NOM02" }, "/e", "A", "U1", out data);
        // The stub appends ".exe " and pStParams to each program name.
        Assert.Equal(new object[] { "NOM01.exe /e", "NOM02.exe /e" }, data);
    }

    [Fact]
    public void GenerarRMT_returns_the_servers_int()
    {
        LogIn();
        // The stub returns the element count, 3.
        Assert.Equal(3, server.GenerarRMT(new object[] { 2026, 12, "M" }));
    }

    [Fact]
    public void EjecutarSQL_returns_the_servers_int_data_and_error_text()
    {
        LogIn();
        object data;
        string error;
        // 2 and 3 bind to @p1 and @p2, giving 5L; the misspelled SELEC then makes the stub return
        // 1 with SQLite's message.
        Assert.Equal(0, server.EjecutarSQL(new object[] { "SELECT @p1 + @p2", 2, 3 }, out data, out error));
        Assert.Equal(new object[] { 5L }, data);
        Assert.Equal("", error);
        Assert.Equal(1, server.EjecutarSQL(new object[] { "SELEC 1" }, out data, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void After_a_restart_the_provider_reads_reconnect_replay_the_login_and_succeed()
    {
        LogIn();
        Sql("CREATE TABLE reconexion (n)");
        Sql("INSERT INTO reconexion VALUES (1)");
        int count;
        object owner = null, parameters = DBNull.Value;
        Restart();
        // The test expects KNmRelru to reconnect, log in again and repeat the read; the table is
        // still there because the database is static.
        Assert.Equal("n\n1", Text(server.AS_GetRecords("reconexion", -1, out count, 0, "", ref parameters, ref owner)));
    }

    [Fact]
    public void A_connection_dropped_after_the_server_ran_AS_ApplyUpdates_or_EjecutarSQL_is_reported_and_they_are_not_sent_again()
    {
        ServeBehindAForwarder();
        server.Set_Appserver("localhost", port.ToString());
        LogIn();
        Sql("CREATE TABLE una_vez (n)");
        int errors;
        object owner = null, data;
        string error;
        dropNextReply = true;
        // Each call's reply is dropped after the stub has inserted one row. The count of 2 then
        // shows that each ran exactly once and neither was resent.
        Assert.Throws<COMException>(() => server.AS_ApplyUpdates("una_vez", Packet("n\n1"), 0, out errors, ref owner));
        dropNextReply = true;
        Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "INSERT INTO una_vez VALUES (2)" }, out data, out error));
        Assert.Equal(new object[] { 2L }, Sql("SELECT count(*) FROM una_vez"));
    }

    [Fact]
    public void A_reconnect_whose_replayed_login_is_refused_fails_with_the_servers_error_text()
    {
        LogIn();
        object data;
        string error;
        // This refused login leaves an empty password as the last one given. The expected message,
        // which the stub gives only for an empty name or password, shows the replay uses it.
        Login("ana", "", out data, out error);
        Restart();
        Assert.Equal("Usuario y clave son obligatorios",
            Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "SELECT 1" }, out data, out error)).Message);
    }

    [Fact]
    public void After_a_restart_AS_Execute_and_Generic_are_not_retried()
    {
        LogIn();
        Sql("CREATE TABLE sin_reintento (n)");
        object parameters = 1, owner = null, data;
        Restart();
        // After this failure, a count of 0 shows the INSERT never ran on the new host.
        Assert.Throws<COMException>(() => server.AS_Execute("sin_reintento", "INSERT INTO sin_reintento VALUES (@p1)", ref parameters, ref owner));
        server.Set_Appserver("localhost", port.ToString());
        LogIn();
        Assert.Equal(new object[] { 0L }, Sql("SELECT count(*) FROM sin_reintento"));
        Restart();
        Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente",
            Assert.Throws<COMException>(() => server.Generic(new object[] { 1 }, out data)).Message);
    }

    [Fact]
    public void After_Dispose_a_call_no_longer_reaches_the_server()
    {
        LogIn();
        server.Dispose();
        object data;
        // The host is still running, yet the call is expected to fail.
        Assert.Throws<COMException>(() => server.Generic(new object[] { 1 }, out data));
    }
}
