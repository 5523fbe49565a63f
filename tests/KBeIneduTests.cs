/*
 * Runs every public call of KBeInedu against an AppServerHost started in the same process over
 * net.tcp on loopback, so both client and server code take part. xUnit builds a new instance for
 * each test, so each test gets its own port and host and a session that the constructor has
 * already logged in. Console output is captured so tests can check the lines the host prints.
 * Restart closes and reopens the host, which drops the session. Logins then counts ProgramLogin
 * lines to show whether KBeInedu replayed the login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppServer;
using KBeIneduBD;
using Xunit;

/// <summary>
/// Each test starts the stand-in application server on a free loopback port and goes through
/// KBeInedu as a COM client does: Set_Appserver, ProgramLogin, then the call. What reached the
/// server is read from the lines the stand-in prints.
/// </summary>
public class KBeIneduTests : IDisposable
{
    /// <summary>
    /// Collects everything the process writes to the console once the constructor redirects it,
    /// including the host's one line per received call.
    /// </summary>
    private readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Chosen once per instance and kept, so Restart reopens the host on the address that KBeInedu
    /// was already given.
    /// </summary>
    private readonly int port = FreePort();
    private readonly KBeInedu server = new KBeInedu();
    private AppServerHost host;
    private object dataOut;
    private string error;

    public KBeIneduTests()
    {
        // Synchronized because the host's operations may print from WCF threads while the test
        // reads log.
        Console.SetOut(TextWriter.Synchronized(log));
        // The host must be listening before Set_Appserver and ProgramLogin below, and Restart also
        // fills the "Alumnos" rows most tests read.
        Restart();
        server.Set_Appserver("localhost", port.ToString());
        // This login writes the first ProgramLogin line, which the dropped-connection tests count
        // as 1.
        Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
    }

    public void Dispose()
    {
        server.Dispose();
        host.Close();
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped right away so
        // AppServerHost can bind the same number.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    /// <summary>
    /// Stops the stand-in, which drops every session, and starts it again on the same port with
    /// two rows held by the provider "Alumnos".
    /// </summary>
    private void Restart()
    {
        // Closing the old host ends its sessions, so KBeInedu's next call meets a dropped
        // connection.
        if (host != null) host.Close();
        // The new host has no logged-in session, so later calls succeed only if KBeInedu logs in
        // again.
        host = new AppServerHost(port, "ana", "secreto");
        host.Providers["Alumnos"] = new List<object> { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } };
    }

    private int Logins()
    {
        // Counts only the host's printed ProgramLogin calls: the constructor gives 1, and each
        // replayed login adds 1.
        return log.ToString().Split('\n').Count(line => line.StartsWith("ProgramLogin"));
    }

    [Fact]
    public void Set_Appserver_ConnectsToTheHostAndPortGiven()
    {
        int otherPort = FreePort();
        int errorCount;
        object ownerData = null;
        using (AppServerHost other = new AppServerHost(otherPort, "ana", "secreto"))
        {
            server.Set_Appserver("localhost", otherPort.ToString());
            server.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error);
            // The host's AS_ApplyUpdates creates a missing provider even for an empty delta, so
            // the key marks which server got the call.
            server.AS_ApplyUpdates("Otro", new object[0], 0, out errorCount, ref ownerData);
            server.Dispose();
            Assert.True(other.Providers.ContainsKey("Otro"));
            // The fixture's host must not have the key, which shows that the second Set_Appserver
            // switched the address.
            Assert.False(host.Providers.ContainsKey("Otro"));
        }
    }

    [Fact]
    public void ProgramLogin_ReturnsTheServersAnswer()
    {
        // Still the constructor's login: the host answers with { user } and an empty error.
        Assert.Equal(new object[] { "ana" }, dataOut);
        Assert.Equal("", error);
        // A wrong password gives code 1, and the error text is built from the user name sent.
        Assert.Equal(1, server.ProgramLogin(new object[] { "ana", "malo" }, out dataOut, out error));
        Assert.Equal("Wrong user or password for ana", error);
    }

    [Fact]
    public void ProviderReads_ReturnTheServersAnswer()
    {
        int recsOut;
        object parameters = new object[] { "p" }, ownerData = null;
        Assert.Equal("Alumnos", server.AS_GetProviderNames());
        // RecordCount is 2 because Restart loads two rows.
        Assert.Equal(new object[] { "RecordCount", 2 }, server.AS_GetParams("Alumnos", ref ownerData));
        // Count 1 takes only the first row, so RecsOut is 1.
        Assert.Equal(new object[] { new object[] { 1, "Ana" } }, server.AS_GetRecords("Alumnos", 1, out recsOut, 0, "SELECT", ref parameters, ref ownerData));
        Assert.Equal(1, recsOut);
        // Row 1 is used as a list index, giving the second row.
        Assert.Equal(new object[] { 2, "Luis" }, server.AS_RowRequest("Alumnos", 1, 0, ref ownerData));
        // The host puts the row count, 2, before the data it was sent.
        Assert.Equal(new object[] { 2, "x" }, server.AS_DataRequest("Alumnos", new object[] { "x" }));
    }

    [Fact]
    public void ProviderSaves_ReachTheServer()
    {
        int errorCount;
        object parameters = null, ownerData = null;
        // The host returns null, which arrives as DBNull.Value; OwnerData comes back as the new
        // row count, 1.
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("Notas", new object[] { new object[] { 7, "Ana" } }, 0, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
        Assert.Equal(1, ownerData);
        Assert.Equal(new object[] { 7, "Ana" }, host.Providers["Notas"].Single());
        // The host sets Params to the row count (1) and OwnerData to CommandText.
        server.AS_Execute("Notas", "UPDATE", ref parameters, ref ownerData);
        Assert.Equal(1, parameters);
        Assert.Equal("UPDATE", ownerData);
    }

    [Fact]
    public void Generic_ReturnsTheServersCodeAndArray()
    {
        // Code 2 is the input length, and the session user "ana" goes before the input.
        Assert.Equal(2, server.Generic(new object[] { "a", "b" }, out dataOut));
        Assert.Equal(new object[] { "ana", "a", "b" }, dataOut);
    }

    [Fact]
    public void BuscarFechaServidor_AsksTheServer()
    {
        // A one-minute window, since the host reads the same machine clock.
        Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Contains("BuscarFechaServidor()", log.ToString());
    }

    [Fact]
    public void ActualizarSalidas_SendsTheProgramCode()
    {
        server.ActualizarSalidas("NOMINA");
        Assert.Contains("ActualizarSalidas(\"NOMINA\")", log.ToString());
    }

    [Fact]
    public void BuscarPathProgramaArreglo_ReturnsTheServersArray()
    {
        server.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "x", "ADM", "ana", out dataOut);
        // The host joins type, user, program and params with "/" for each program.
        Assert.Equal(new object[] { "ADM/ana/P1/x", "ADM/ana/P2/x" }, dataOut);
    }

    [Fact]
    public void GenerarRMT_ReturnsTheServersCode()
    {
        Assert.Equal(3, server.GenerarRMT(new object[] { 1, 2, 3 }));
    }

    [Fact]
    public void AsignaEmpresa_SendsTheArray()
    {
        server.AsignaEmpresa(new object[] { "EMP01" });
        // Strings are printed in quotes and arrays in braces.
        Assert.Contains("AsignaEmpresa({ \"EMP01\" })", log.ToString());
    }

    [Fact]
    public void EjecutarSQL_ReturnsCountArrayAndError()
    {
        Assert.Equal(1, server.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Assert.Equal(new object[] { "ana: SELECT 1" }, dataOut);
        Assert.Equal("", error);
    }

    [Fact]
    public void DiviPol_ReturnsCodeArrayAndError()
    {
        // Empty input gives count 0, an empty array and an error text.
        Assert.Equal(0, server.DiviPol(new object[0], out dataOut, out error));
        Assert.Empty((object[])dataOut);
        Assert.Equal("No division code given", error);
    }

    [Fact]
    public void DBNullAndNull_GoAsEmptyValues()
    {
        int recsOut, errorCount;
        object parameters = DBNull.Value, ownerData = null;
        Assert.Equal(2, ((object[])server.AS_GetRecords("Alumnos", -1, out recsOut, 0, null, ref parameters, ref ownerData)).Length);
        // The null CommandText reached the host as "", DBNull Params as { "" }, and null OwnerData
        // stayed null.
        Assert.Contains("AS_GetRecords(\"Alumnos\", -1, 0, \"\", { \"\" }, null)", log.ToString());
        Assert.Equal("", parameters);
        // The host returned { 2 } followed by Data, so the DBNull Data arrived as { "" }.
        Assert.Equal(new object[] { 2, "" }, server.AS_DataRequest("Alumnos", DBNull.Value));
        server.Generic(DBNull.Value, out dataOut);
        Assert.Equal(new object[] { "ana", "" }, dataOut);
        // An empty delta still gets the host's null result, which comes back as DBNull.Value.
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("Alumnos", new object[0], 0, out errorCount, ref ownerData));
    }

    [Fact]
    public void DroppedConnection_RetryingCallsReconnectReplayLoginAndAnswer()
    {
        int count;
        object parameters = DBNull.Value, ownerData = null;
        // Each call runs after its own Restart, so each one meets a dropped connection.
        Func<object>[] calls =
        {
            () => server.AS_ApplyUpdates("Alumnos", new object[0], 0, out count, ref ownerData),
            () => server.AS_GetRecords("Alumnos", -1, out count, 0, null, ref parameters, ref ownerData),
            () => server.AS_DataRequest("Alumnos", DBNull.Value),
            () => server.AS_GetProviderNames(),
            () => server.AS_GetParams("Alumnos", ref ownerData),
            () => server.AS_RowRequest("Alumnos", 0, 0, ref ownerData),
            () => server.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error),
        };
        foreach (Func<object> call in calls)
        {
            Restart();
            Assert.NotNull(call());
        }
        // One login from the constructor plus one replay per call: 1 + 7 = 8.
        Assert.Equal(1 + calls.Length, Logins());
    }

    [Fact]
    public void DroppedConnection_OtherCallsRaiseComException()
    {
        Restart();
        // Generic does not retry and raises a COMException whose message asks the user to log in
        // again.
        COMException generic = Assert.Throws<COMException>(() => server.Generic(DBNull.Value, out dataOut));
        Assert.Contains("por favor ingrese nuevamente", generic.Message);
        object parameters = null, ownerData = null;
        COMException execute = Assert.Throws<COMException>(() => server.AS_Execute("Alumnos", "", ref parameters, ref ownerData));
        // AS_Execute fails with a different message.
        Assert.DoesNotContain("ingrese nuevamente", execute.Message);
        // Neither call replayed the login.
        Assert.Equal(1, Logins());
    }

    [Fact]
    public void ServerFault_ReachesTheCallerWithItsMessage()
    {
        object ownerData = null;
        // The FaultException text from the host's Rows reaches the caller unchanged as the
        // COMException message.
        Assert.Equal("Unknown provider: Nadie", Assert.Throws<COMException>(() => server.AS_GetParams("Nadie", ref ownerData)).Message);
    }

    [Fact]
    public void Dispose_ClosesTheChannelAndReleasesADroppedOne()
    {
        server.Dispose();
        // After Dispose, calls fail with a COMException whose message names
        // ObjectDisposedException.
        Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => server.Generic(DBNull.Value, out dataOut)).Message);

        // The same object can be pointed at the host and logged in again after Dispose.
        server.Set_Appserver("localhost", port.ToString());
        server.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error);
        Restart();
        // Restart dropped that new session, so the non-retrying Generic fails, and the Dispose
        // below must still succeed on the dropped channel.
        Assert.Throws<COMException>(() => server.Generic(DBNull.Value, out dataOut));
        server.Dispose();
    }
}
