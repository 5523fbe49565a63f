/*
 * Declares the COM-visible contract, with a fixed interface GUID, that KBeInedu implements to
 * relay calls to the WCF service.
 */
using System;
using System.Runtime.InteropServices;

namespace KBeIneduBD
{
    [ComVisible(true)]
    [Guid("864B9AE6-F305-4298-94BD-6122E07D8CC4")]
    public interface IKBeInedu
    {
        void Set_Appserver(string host, string port);

        /// <summary>
        /// Arguments are object so COM variants pass through; the implementation casts them to
        /// object[] and returns arrays boxed in object.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int DiviPol(object pDataIn, out object pDataOut, out string pStError);
    }
}
