using System;
using System.ServiceModel;

namespace AppGateway.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(SessionMode = SessionMode.Required, Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmHdncmWCF")]
    public interface IAppServerService
    {

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, Object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AS_Execute", ReplyAction = "http://kactus/IKNmHdncmWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmHdncmWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(
            Object[] pDataIN,
            out object[] pDataOUT,
            out string pStError);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/Generic", ReplyAction = "http://kactus/IKNmHdncmWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(
            Object[] pDataIN,
            out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmHdncmWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmHdncmWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmHdncmWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(
            object[] pArrPrograma,
            string pStParams,
            string pStTipUsua,
            string pStCodUsua,
            out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmHdncmWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(Object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmHdncmWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(Object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmHdncmWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmHdncmWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(
            Object[] pDataIN,
            out object[] pDataOUT,
            out string pStError);
    }
}
