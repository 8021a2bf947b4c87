/*
 * Exposes a remote application-server service to COM clients: each public method forwards its
 * arguments to a service channel and hands the result back in COM-friendly form. Set_Appserver
 * must run first, because it builds the channel that every other call uses and stores the server
 * and service names. ProgramLogin stores its input so that InicializaServer can later rebuild the
 * channel and replay the login. Service exceptions come back as COMException, and several methods
 * reconnect and retry once after a CommunicationException. Dispose closes or aborts only the
 * channel that is current at that moment.
 */
using Midas;
using AppGateway.ServiceReference;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace AppGateway
{
    /// <summary>
    /// Contract that COM clients bind to. The fixed Guid is the identity registered clients use, so
    /// changing it or reordering members breaks existing COM callers.
    /// </summary>
    [ComVisible(true)]
    [Guid("D7AA885F-82CB-4CC6-B8EF-B7F08F8305ED")]
    public interface IComServiceClient
    {
        /// <summary>
        /// Must be called before any other member, because until then the channel is null and every
        /// forwarded call fails.
        /// </summary>
        void Set_Appserver(string servidor, string servicio);

        /// <summary>
        /// A return of 1 means the login failed; InicializaServer turns that result into a
        /// COMException carrying p_txtError.
        /// </summary>
        int ProgramLogin(
           object p_data_in,
           out Object p_data_out,
           out string p_txtError
       );

        int Generic(
            Object pDataIN,
            out Object pDataOUT
        );

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(
            object pArrPrograma,
            string pStParams,
            string pStTipUsua,
            string pStCodUsua,
            out object pDataOUT
        );

        int GenerarRMT(
            Object pDataIN
        );

        void AsignaEmpresa(
            Object pDataIN
        );

        /// <summary>
        /// Returns the service's result code and passes its error text back through pStError.
        /// </summary>
        int EjecutarSQL(
           Object pDataIN,
           out Object pDataOUT,
           out string pStError
       );
    }

    /// <summary>
    /// AutoDual exposes the class's own members to both late-bound and early-bound COM clients, and
    /// the ProgId lets script-style clients create it by name. The AS_ methods implement
    /// Midas.IAppServer by forwarding to the same channel.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("BE3C1B3D-914C-4E8B-B94F-53E704368B1C")]
    [ProgId("KNmHdncmBD.KNmHdncm")]
    [ComVisible(true)]
    public class ComServiceClient : Midas.IAppServer, IDisposable, IComServiceClient
    {
        /// <summary>
        /// Appended to the exception type name for timeout and transport errors. Some methods join
        /// the two directly and others put two spaces between them, so the COM error text differs
        /// slightly from method to method.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// FaultException derives from CommunicationException, so it must be caught first.
        /// Otherwise a server-side fault would be treated as a lost connection and the call would
        /// be retried.
        /// </summary>
        public object AS_ApplyUpdates(
             string ProviderName,
             object Delta,
             int MaxErrors,
             out int ErrorCount,
             ref object OwnerData
             )
        {
            object ldataOut;
            try
            {
                ldataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result becomes DBNull.Value, so the COM caller receives an empty variant
                // rather than a null reference.
                if (ldataOut == null) { return DBNull.Value; }
                else { return ldataOut; }
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and replays the login, then retries once. If the retry throws, that
                // exception leaves this catch block unwrapped, because sibling catch clauses do
                // not handle it.
                InicializaServer();
                ldataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (ldataOut == null) { return DBNull.Value; }
                else { return ldataOut; }
            }
            catch (TimeoutException e)
            {
                // The channel is rebuilt so the next call can succeed, but this call still fails
                // and is not retried.
                InicializaServer();
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Normalizes COM inputs before forwarding. A null CommandText becomes "". Params is
        /// wrapped in a one-element array unless it already is an object[]. For example, Params = 5
        /// sends {5}, and Params = DBNull sends {""}.
        /// </summary>
        public object AS_GetRecords(
           string ProviderName,
           int Count,
           out int RecsOut,
           int Options,
           string CommandText,
           ref object Params,
           ref object OwnerData
       )
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }

            object[] lparams;

            if (Params is object[] && !(Params is DBNull))
                lparams = (object[])Params;
            else
            {
                lparams = new object[1];
                lparams[0] = Params;
            }

            object ldataOut;

            try
            {
                ldataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lparams, ref OwnerData);
                // The caller's Params is cleared to "" after a successful call; any parameter
                // array the service returned through lparams is not copied back.
                Params = "";
                return ldataOut;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                ldataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lparams, ref OwnerData);
                Params = "";
                return ldataOut;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                ldataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lparams, ref OwnerData);
                Params = "";
                return ldataOut;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// The cast to object[] happens before the try, so a Data value that is neither DBNull nor
        /// an array throws InvalidCastException to the caller without COMException wrapping. DBNull
        /// is replaced by {""}.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] ldata;

            if (!(Data is DBNull))
                ldata = (object[])Data;
            else
            {
                ldata = new object[1];
                ldata[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, ldata);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, ldata);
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
        /// On a transport failure it reconnects and retries once; on a timeout it throws without
        /// reconnecting.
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
        /// Follows the same pattern as AS_GetProviderNames: one retry after reconnecting on a
        /// CommunicationException, and a plain COMException on a timeout.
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
        /// Follows the same pattern: one reconnect-and-retry on a CommunicationException, and no
        /// retry on a timeout.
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
        /// Never reconnects or retries; a transport failure surfaces as a COMException carrying the
        /// original message.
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

        /// <summary>
        /// Remote channel. It is null until Set_Appserver and replaced by every reconnect, and
        /// Dispose casts it to IClientChannel to close it.
        /// </summary>
        private AppGateway.ServiceReference.IAppServerService com;

        /// <summary>
        /// The last login input, which ProgramLogin saves so InicializaServer can replay it.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the login output from a replayed login; callers never read it back.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Saved by Set_Appserver so that InicializaServer can rebuild the channel with the same
        /// endpoint names.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        /// <summary>
        /// COM activation uses this public parameterless constructor, so nothing is connected until
        /// Set_Appserver is called.
        /// </summary>
        public ComServiceClient()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the saved names and replays the saved login. Only a result of
        /// 1 throws. A transport failure during the replayed login returns 0 from ProgramLogin, so
        /// the caller's retry then proceeds on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string servidor, string servicio)
        {
            g_servidor = servidor;
            g_servicio = servicio;
            // A new channel is created on every call; the previous one is not closed here.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAppServerService>(servidor, servicio).Channel;
        }

        /// <summary>
        /// On transport failures or timeouts the method reports the error without throwing: it
        /// returns 0, sets p_data_out to 0 and puts the message in p_txtError. Other failures
        /// become a COMException.
        /// </summary>
        public int ProgramLogin(
            Object p_data_in,
            out Object p_data_out,
            out string p_txtError)
        {
            try
            {
                // The input is saved before the cast, so even a login that then fails is the one
                // InicializaServer will replay.
                g_data_in = p_data_in;
                object[] lData_in = (object[])p_data_in;
                object[] lData_out;
                int lResul = com.ProgramLogin(lData_in, out lData_out, out p_txtError);
                p_data_out = lData_out;
                return lResul;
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
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as {""}. The cast of any other input happens before the try, so a
        /// non-array input raises InvalidCastException unwrapped. This method never reconnects;
        /// transport errors and timeouts both become COMException.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            object[] lpData;
            if (pDataIN is DBNull)
            {
                lpData = new object[1];
                lpData[0] = "";
            }
            else
            {
                lpData = (object[])pDataIN;
            }
            try
            {
                object[] lData_out;
                int lResul = com.Generic(lpData, out lData_out);
                pDataOUT = lData_out;
                return lResul;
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
        /// Never reconnects. Every error becomes a COMException whose text is the exception type
        /// name plus either the inactivity message or the original message.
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
        /// The array cast is inside the try, so a non-array pArrPrograma comes back as a
        /// COMException that names InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(
           object pArrPrograma,
           string pStParams,
           string pStTipUsua,
           string pStCodUsua,
           out object pDataOUT)
        {
            try
            {
                object[] lData_in = (object[])pArrPrograma;
                object[] lpData_out;
                com.BuscarPathProgramaArreglo(lData_in, pStParams, pStTipUsua, pStCodUsua, out lpData_out);
                pDataOUT = lpData_out;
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
        /// Returns the service's integer result unchanged. The array cast is inside the try, so bad
        /// input is wrapped as a COMException.
        /// </summary>
        public int GenerarRMT(
            object pDataIN
        )
        {
            try
            {
                object[] lData_in = (object[])pDataIN;
                return com.GenerarRMT(lData_in);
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
        /// Never reconnects. Any failure, including a bad cast of pDataIN, becomes a COMException.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                object[] lData_in = (object[])pDataIN;
                com.AsignaEmpresa(lData_in);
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
        /// On a transport failure it reconnects and retries once. On a timeout it reconnects but
        /// still throws, so only the next call benefits.
        /// </summary>
        public int EjecutarSQL(
            Object pDataIN,
            out object pDataOUT,
            out string pStError
        )
        {
            try
            {
                object[] lData_in = (object[])pDataIN;
                object[] lData_out;
                int lResult = com.EjecutarSQL(lData_in, out lData_out, out pStError);
                pDataOUT = lData_out;
                return lResult;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                // The input is cast again because the first cast's variable is scoped to the try
                // block.
                object[] lData_in = (object[])pDataIN;
                object[] lData_out;
                int lResult = com.EjecutarSQL(lData_in, out lData_out, out pStError);
                pDataOUT = lData_out;
                return lResult;
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted WCF channel throws if closed, so it is aborted instead; any other state gets a
        /// graceful Close.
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
