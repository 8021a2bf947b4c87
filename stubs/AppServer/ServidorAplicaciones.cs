// Stand-in for the Kactus application server, the WCF service behind IAppServerService, which is not here.
// It keeps its providers in memory, answers from what it receives and listens on localhost only.
// Start: mono AppServer.exe PUERTO NOMBRE usuario=clave ...   (Enter stops it)
using AppGateway.ServiceReference;
using KactusDiscovery;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;

namespace AppServer
{
    // Mono solo envia el texto de una FaultException con IncludeExceptionDetailInFaults
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorAplicaciones : IAppServerService
    {
        public static Dictionary<string, string> Usuarios = new Dictionary<string, string>();
        private static Dictionary<string, List<object[]>> proveedores = new Dictionary<string, List<object[]>>();
        private static Dictionary<string, object> parametros = new Dictionary<string, object>();

        private string usuario;
        private string empresa = "";

        static void Main(string[] args)
        {
            foreach (string par in args.Skip(2))
            {
                string[] partes = par.Split('=');
                Usuarios[partes[0]] = partes[1];
            }
            ServiceHost host = Abrir(int.Parse(args[0]), args[1]);
            Console.WriteLine("Escuchando en net.tcp://localhost:{0}/{1}", args[0], args[1]);
            Console.ReadLine();
            host.Close();
        }

        public static ServiceHost Abrir(int puerto, string nombre)
        {
            ServiceHost host = new ServiceHost(typeof(ServidorAplicaciones));
            // Mono escucha en todas las interfaces con "localhost": la direccion de escucha es la de loopback
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + puerto + "/" + nombre, new Uri("net.tcp://" + IPAddress.Loopback + ":" + puerto + "/" + nombre));
            ServiceWrapper<IAppServerService>.AplicaTiposConocidos(endpoint);
            host.Open();
            return host;
        }

        private void Registra(string operacion, object argumento)
        {
            Console.WriteLine("{0} [{1}] {2} {3}", usuario, empresa, operacion, Texto(argumento));
            if (usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        private static string Texto(object valor)
        {
            object[] arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "{" + string.Join(", ", arreglo.Select(Texto)) + "}";
        }

        private static List<object[]> Filas(string proveedor)
        {
            if (!proveedores.ContainsKey(proveedor))
            {
                throw new FaultException("Proveedor desconocido: " + proveedor);
            }
            return proveedores[proveedor];
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Registra("AS_ApplyUpdates", ProviderName);
            lock (proveedores)
            {
                if (!proveedores.ContainsKey(ProviderName))
                {
                    proveedores[ProviderName] = new List<object[]>();
                }
                List<object> rechazados = new List<object>();
                foreach (object elemento in (object[])Delta)
                {
                    if (elemento is object[])
                        proveedores[ProviderName].Add((object[])elemento);
                    else
                        rechazados.Add(elemento);
                }
                ErrorCount = rechazados.Count;
                return rechazados.Count > 0 ? rechazados.ToArray() : null;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Registra("AS_GetRecords", ProviderName);
            lock (proveedores)
            {
                List<object[]> filas = Filas(ProviderName);
                object[] datos = (Count < 0 ? filas : filas.Take(Count)).ToArray<object>();
                RecsOut = datos.Length;
                parametros[ProviderName] = Params;
                return datos;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Registra("AS_DataRequest", ProviderName);
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Registra("AS_GetProviderNames", "");
            lock (proveedores)
            {
                return string.Join(",", proveedores.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Registra("AS_GetParams", ProviderName);
            lock (proveedores)
            {
                object valor;
                parametros.TryGetValue(ProviderName, out valor);
                return valor;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Registra("AS_RowRequest", Row);
            lock (proveedores)
            {
                return Filas(ProviderName).FirstOrDefault(f => Equals(f[0], ((object[])Row)[0]));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Registra("AS_Execute", CommandText);
            if (CommandText != "DELETE")
            {
                throw new FaultException("Comando no soportado: " + CommandText);
            }
            lock (proveedores)
            {
                object clave = ((object[])Params)[0];
                Filas(ProviderName).RemoveAll(f => Equals(f[0], clave));
                parametros[ProviderName] = Params;
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string nombre = Convert.ToString(pDataIN[0]);
            string clave;
            pDataOUT = null;
            pStError = "Usuario o clave incorrectos";
            bool correcto = Usuarios.TryGetValue(nombre, out clave) && clave == Convert.ToString(pDataIN[1]);
            if (correcto)
            {
                usuario = nombre;
                pDataOUT = new object[] { nombre };
                pStError = "";
            }
            Console.WriteLine("{0} [{1}] ProgramLogin {2}", nombre, empresa, pStError);
            return correcto ? 0 : 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Registra("Generic", pDataIN);
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Registra("BuscarFechaServidor", "");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Registra("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Registra("BuscarPathProgramaArreglo", pArrPrograma);
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(Environment.CurrentDirectory, p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Registra("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Registra("AsignaEmpresa", pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Registra("EjecutarSQL", pDataIN);
            Match sql = Regex.Match(Convert.ToString(pDataIN[0]), @"^SELECT \* FROM (\w+)$", RegexOptions.IgnoreCase);
            pDataOUT = null;
            pStError = "Sentencia no soportada";
            if (!sql.Success)
            {
                return 1;
            }
            lock (proveedores)
            {
                pDataOUT = Filas(sql.Groups[1].Value).ToArray<object>();
            }
            pStError = "";
            return 0;
        }
    }
}
