// Stand-in for the remote WCF application server, which can't be had here. It hosts
// IKBeIneduWCF where ServiceWrapper looks for it, keeps provider rows in memory, answers from
// the arguments and the session, and prints one line per call it receives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using KactusDiscovery;
using KBeIneduBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// Starts the stand-in on localhost:port when created; Close or Dispose stops it.
    /// </summary>
    public class AppServerHost : ServiceHost
    {
        public readonly string User;
        public readonly string Password;
        public readonly Dictionary<string, List<object>> Providers = new Dictionary<string, List<object>>();

        public AppServerHost(int port, string user, string password) : base(typeof(StandInService))
        {
            User = user;
            Password = password;
            ServiceEndpoint endpoint = AddServiceEndpoint(typeof(IKBeIneduWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/" + typeof(IKBeIneduWCF).Name);
            KnownTypesBehavior.Apply(endpoint);
            Open();
        }

        /// <summary>
        /// mono AppServer.exe PORT USER PASSWORD; runs until Enter or Ctrl+C.
        /// </summary>
        public static void Main(string[] args)
        {
            using (new AppServerHost(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine("Stand-in application server on port " + args[0] + "; Enter stops it.");
                Console.ReadLine();
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class StandInService : IKBeIneduWCF
    {
        private readonly AppServerHost host = (AppServerHost)OperationContext.Current.Host;
        private string user;

        private static void Print(string operation, object[] args)
        {
            Console.WriteLine(operation + "(" + string.Join(", ", args.Select(Show)) + ")");
        }

        private static string Show(object value)
        {
            if (value == null) return "null";
            if (value is string) return "\"" + value + "\"";
            if (value is object[]) return "{ " + string.Join(", ", ((object[])value).Select(Show)) + " }";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prints the call and refuses it unless this session has logged in.
        /// </summary>
        private void Call(string operation, params object[] args)
        {
            Print(operation, args);
            if (user == null)
            {
                throw new FaultException(operation + " refused: this session has not logged in");
            }
        }

        private List<object> Rows(string provider)
        {
            List<object> rows;
            if (!host.Providers.TryGetValue(provider, out rows))
            {
                throw new FaultException("Unknown provider: " + provider);
            }
            return rows;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Print("ProgramLogin", new object[] { pDataIN });
            if (host.User.Equals(pDataIN[0]) && host.Password.Equals(pDataIN[1]))
            {
                user = host.User;
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Wrong user or password for " + pDataIN[0];
            return 1;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Call("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            List<object> rows;
            if (!host.Providers.TryGetValue(ProviderName, out rows))
            {
                host.Providers[ProviderName] = rows = new List<object>();
            }
            rows.AddRange((object[])Delta);
            ErrorCount = 0;
            OwnerData = rows.Count;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Call("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            object[] records = Rows(ProviderName).Take(Count < 0 ? int.MaxValue : Count).ToArray();
            RecsOut = records.Length;
            return records;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Call("AS_DataRequest", ProviderName, Data);
            return new object[] { Rows(ProviderName).Count }.Concat(Data).ToArray();
        }

        public object AS_GetProviderNames()
        {
            Call("AS_GetProviderNames");
            return string.Join(",", host.Providers.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Call("AS_GetParams", ProviderName, OwnerData);
            return new object[] { "RecordCount", Rows(ProviderName).Count };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Call("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            return Rows(ProviderName)[Convert.ToInt32(Row)];
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Call("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            Params = Rows(ProviderName).Count;
            OwnerData = CommandText;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Call("Generic", new object[] { pDataIN });
            pDataOUT = new object[] { user }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Call("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Call("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Call("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(program => (object)string.Join("/", pStTipUsua, pStCodUsua, program, pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Call("GenerarRMT", new object[] { pDataIN });
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Call("AsignaEmpresa", new object[] { pDataIN });
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Call("EjecutarSQL", new object[] { pDataIN });
            pDataOUT = pDataIN.Select(sql => (object)(user + ": " + sql)).ToArray();
            pStError = pDataIN.Length == 0 ? "No SQL given" : "";
            return pDataIN.Length;
        }

        public int DiviPol(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            Call("DiviPol", new object[] { pDataIn });
            pDataOut = pDataIn.Select(code => (object)("Division " + code)).ToArray();
            pStError = pDataIn.Length == 0 ? "No division code given" : "";
            return pDataOut.Length;
        }
    }
}
