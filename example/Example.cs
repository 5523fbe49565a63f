// Does what a COM client does with the class behind the ProgId KBeIneduBD.KBeInedu:
// mono Example.exe HOST PORT USER PASSWORD
using System;
using KBeIneduBD;

/// <summary>
/// The using block disposes KBeInedu, closing its channel, when Main ends, including on the early
/// return after a refused login.
/// </summary>
public static class Example
{
    public static void Main(string[] args)
    {
        using (KBeInedu server = new KBeInedu())
        {
            server.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            int code = server.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + code + " " + error);
            // Any nonzero code ends the run before the provider calls, which need a logged-in
            // session.
            if (code != 0) return;

            int errorCount, recsOut;
            // parameters is DBNull.Value and CommandText below is null;
            // DBNullAndNull_GoAsEmptyValues shows KBeInedu sending both to the server as empty
            // strings.
            object ownerData = null, parameters = DBNull.Value;
            server.AS_ApplyUpdates("Example", new object[] { new object[] { 1, "first row" } }, 0, out errorCount, ref ownerData);
            object[] rows = (object[])server.AS_GetRecords("Example", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + recsOut + " rows, the last " + string.Join(", ", (object[])rows[recsOut - 1]));
            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
        }
    }
}
