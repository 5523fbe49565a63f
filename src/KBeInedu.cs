/*
 * Exposes a session-based WCF service to COM clients: Set_Appserver builds the channel held in
 * com, and the other members convert COM variants such as DBNull or boxed arrays into object[]
 * arguments, forward the call, and box array results back into object out parameters. Service
 * faults surface as COMException carrying the fault text; most other failures become COMException
 * prefixed with the exception type name. Several members reconnect through InicializaServer and
 * retry once, reusing the saved host and port and replaying the most recent ProgramLogin input.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KBeIneduBD.ServiceReference;
using KactusDiscovery;

namespace KBeIneduBD
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("7576B461-2834-4C9A-AE94-581CB944106D")]
    [ProgId("KBeIneduBD.KBeInedu")]
    public class KBeInedu : IKBeInedu, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed text reported after the exception type name for timeouts and, in most members,
        /// communication failures, in place of the exception's own message.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Service proxy; null until Set_Appserver runs, so an earlier call fails with
        /// NullReferenceException, which the generic handlers wrap into COMException.
        /// InicializaServer replaces it on reconnect.
        /// </summary>
        private IKBeIneduWCF com;

        /// <summary>
        /// Input of the last ProgramLogin call, stored before the cast so it is kept even when the
        /// cast fails, and replayed by InicializaServer.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receive the outputs of the replayed login; g_Txterror becomes the COMException text when
        /// that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Saved by Set_Appserver so InicializaServer can rebuild the channel to the same endpoint.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// COM creation by ProgId needs a public parameterless constructor; no channel exists until
        /// Set_Appserver is called.
        /// </summary>
        public KBeInedu()
        {
        }


        /// <summary>
        /// Rebuilds the channel and logs in again with the saved input. Only a return of 1 is
        /// treated as failure, and ProgramLogin returns 0 on communication or timeout errors, so
        /// such a failed login lets the caller go on to its retry. It runs inside catch blocks, so
        /// its exceptions and those of the retried call leave the caller without reaching the later
        /// catch clauses.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        #region Miembros de IKBeInedu

        /// <summary>
        /// Must be called before any other member, since every call goes through com. Calling it
        /// again aborts the old channel and replaces it.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Abort rather than Close, because Close throws on a channel already in the Faulted
            // state.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new ServiceWrapper<IKBeIneduWCF>(host, port).Channel;
        }

        #endregion

        #region IAppServer Members

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object obj_resultado;
            // FaultException derives from CommunicationException, so its handler must stay first;
            // otherwise a server fault would trigger a reconnect and a second attempt of the
            // update.
            try
            {
                obj_resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM interop marshals as VT_NULL
                // instead of VT_EMPTY.
                if (obj_resultado == null)
                {
                    return DBNull.Value;
                }
                return obj_resultado;
            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                // One reconnect and one retry; a second failure is not caught here and leaves the
                // method as the raw exception.
                InicializaServer();

                obj_resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj_resultado == null)
                {
                    return DBNull.Value;
                }
                return obj_resultado;
            }

            catch (TimeoutException)
            {
                InicializaServer();
                obj_resultado = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (obj_resultado == null)
                {
                    return DBNull.Value;
                }
                return obj_resultado;
            }

            catch (Exception e)
            {
                // The type name is joined to the message with no separator, e.g.
                // System.InvalidCastException followed directly by the message text.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Normalizes COM arguments the service contract cannot accept: a null CommandText, a
        /// DBNull Params, and a single value where object[] is expected.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // Example: DBNull becomes "" and then the one-element array {""}; a boxed 5 becomes
            // {5}; an object[] is passed through as the same array.
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] p_params;
            if (Params is object[])
                p_params = (object[])Params;
            else
            {
                p_params = new object[1];
                p_params[0] = Params;
            }

            object objToRetorno;


            try
            {
                objToRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
                // Params is reset to an empty string after each call, so values the service writes
                // back into p_params never reach the caller.
                Params = "";
                return objToRetorno;

            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                objToRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
                Params = "";
                return objToRetorno;
            }

            catch (TimeoutException)
            {
                InicializaServer();
                objToRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p_params, ref OwnerData);
                Params = "";
                return objToRetorno;
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// DBNull is replaced by {""}; any other value must already be object[]. The cast runs
        /// before the try, so a wrong type escapes as a plain InvalidCastException rather than
        /// being wrapped by the handlers below. Only communication failures are retried; a timeout
        /// is reported with the fixed Message.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] p_data;

            if (!(Data is DBNull))
                p_data = (object[])Data;
            else
            {
                p_data = new object[1];
                p_data[0] = "";
            }


            try
            {
                return com.AS_DataRequest(ProviderName, p_data);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, p_data);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Takes no arguments; reconnects and retries once on a communication failure, and reports
        /// a timeout with the fixed Message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// OwnerData is passed by reference, so whatever the service writes into it reaches the COM
        /// caller, including on the retried call.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is forwarded as is, without the DBNull normalization used elsewhere; the error
        /// handling matches AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ members, a communication failure here is not retried but reported
        /// with the exception's own message, and Params and OwnerData are forwarded unchanged.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }

            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Returns the service's result code; on a communication or timeout failure it does not
        /// throw but returns 0 with the error text in p_txtError and a boxed 0 in p_data_out.
        /// InicializaServer calls it too, overwriting g_data_in with the same value.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] p_arreglo = (object[])p_data_in;
                object[] p_arreglo_salida;
                int intRetorno = com.ProgramLogin(p_arreglo, out p_arreglo_salida, out p_txtError);
                p_data_out = p_arreglo_salida;//doble conversion pues no se permite out object[]
                return intRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Unlike other members, the type name is not prefixed here.
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull is replaced by the one-element array {""}; the cast for other values runs outside
        /// the try, so a non-array escapes as InvalidCastException. No failure is retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] p_arrDataIN;

            if (pDataIN is DBNull)
            {
                p_arrDataIN = new object[1];
                p_arrDataIN[0] = "";
            }
            else
                p_arrDataIN = (object[])pDataIN;

            try
            {
                object[] p_arrDataOUT;
                int intRetorno = com.Generic(p_arrDataIN, out p_arrDataOUT);

                pDataOUT = p_arrDataOUT;
                return intRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }


        }

        /// <summary>
        /// From here to DiviPol, messages join type name and text with two spaces, and no failure
        /// triggers a reconnect except in EjecutarSQL.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {

            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The cast is inside the try, so a non-array pArrPrograma becomes a COMException naming
        /// InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {

            try
            {
                object[] arrPrograma = (object[])pArrPrograma;
                object[] arr_DataOUT;
                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out arr_DataOUT);
                pDataOUT = arr_DataOUT;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer unchanged; a null pDataIN casts to a null array and is
        /// forwarded as null.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] p_arrDataIN = (object[])pDataIN;
                return com.GenerarRMT(p_arrDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Nothing is returned to the caller, so failures surface only as COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] objArrDataIn = (object[])pDataIN;
                com.AsignaEmpresa(objArrDataIn);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        /// <summary>
        /// Returns the service's count and copies the output array and error text; on a
        /// communication or timeout failure it reconnects and repeats the whole call once.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] arrDataIN;
            object[] arrDataOUT;
            int intTotalSQL;
            try
            {
                arrDataIN = (object[])pDataIN;
                intTotalSQL = com.EjecutarSQL(arrDataIN, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return intTotalSQL;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();

                // Repeating the cast is harmless: reaching this handler means the first cast
                // succeeded, since a failed cast goes to the generic catch.
                arrDataIN = (object[])pDataIN;
                intTotalSQL = com.EjecutarSQL(arrDataIN, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return intTotalSQL;
            }

            catch (TimeoutException)
            {
                InicializaServer();

                arrDataIN = (object[])pDataIN;
                intTotalSQL = com.EjecutarSQL(arrDataIN, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return intTotalSQL;
            }

            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Forwards the array and copies back the result array and error text; failures are
        /// converted to COMException without a retry.
        /// </summary>
        public int DiviPol(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                Int32 IntRetorno;
                object[] objArrDataIn = (object[])pDataIn;
                object[] objArrDataOut;
                IntRetorno = com.DiviPol(objArrDataIn, out objArrDataOut, out pStError);
                pDataOut = objArrDataOut;
                return IntRetorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }

            catch (Exception e)
            {

                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        #endregion

        #region Métodos Privados

        /// <summary>
        /// Empty handler, and nothing attaches it to the channel.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// Closes the channel gracefully unless it is Faulted, where Close would throw, so Abort is
        /// used instead; com is not cleared, so Set_Appserver can still replace it afterwards.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }
    }
}
