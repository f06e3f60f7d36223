using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmRelruBD;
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

    public KNmRelruTests()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        host = AppServer.Program.Start(port);
        server.Set_Appserver("localhost", port.ToString());
    }

    public void Dispose()
    {
        host.Abort();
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
        Assert.Equal(0, Login("ana", "clave", out data, out error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void A_call_before_login_reaches_the_caller_as_a_COMException_with_the_faults_message()
    {
        COMException ex = Assert.Throws<COMException>(() => server.AS_GetProviderNames());
        Assert.Equal("AS_GetProviderNames: no hay sesión iniciada, llame antes a ProgramLogin", ex.Message);
    }
}
