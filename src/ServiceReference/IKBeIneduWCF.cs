using System;
using System.ServiceModel;
using System.CodeDom.Compiler;

namespace KBeIneduBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKBeIneduWCF", SessionMode = SessionMode.Required)]
    public interface IKBeIneduWCF
    {
        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKBeIneduWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_GetRecords", ReplyAction = "http://kactus/IKBeIneduWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_DataRequest", ReplyAction = "http://kactus/IKBeIneduWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKBeIneduWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_GetParams", ReplyAction = "http://kactus/IKBeIneduWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_RowRequest", ReplyAction = "http://kactus/IKBeIneduWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AS_Execute", ReplyAction = "http://kactus/IKBeIneduWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/ProgramLogin", ReplyAction = "http://kactus/IKBeIneduWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBeIneduWCF/Generic", ReplyAction = "http://kactus/IKBeIneduWCF/GenericResponse")]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKBeIneduWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKBeIneduWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKBeIneduWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKBeIneduWCF/GenerarRMT", ReplyAction = "http://kactus/IKBeIneduWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKBeIneduWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/EjecutarSQL", ReplyAction = "http://kactus/IKBeIneduWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKBeIneduWCF/DiviPol", ReplyAction = "http://kactus/IKBeIneduWCF/DiviPolResponse")]
        [ServiceKnownType(typeof(object[]))]
        int DiviPol(object[] pDataIn, out object[] pDataOut, out string pStError);
    }
}
