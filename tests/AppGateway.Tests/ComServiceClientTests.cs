/*
 * Integration tests that drive ComServiceClient against ServidorAplicaciones hosted in this same
 * process on loopback net.tcp. They check how the client carries each call's arguments and
 * results, and how it turns server faults and timeouts into COMException. xUnit builds a new
 * instance for every test, so the constructor opens a fresh host on a free port and Dispose aborts
 * it. The server's users and provider rows live in static fields and outlast each host, so each
 * test writes to a provider name of its own. The helpers build on each other: Nuevo points a
 * client at the host, Conecta also logs in, ConFilas also stores rows, and Lee reads them back.
 */
using AppGateway;
using AppServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Xunit;

namespace AppGateway.Tests
{
    // Cada prueba levanta el servidor de aplicaciones (stand-in) en un puerto libre de loopback
    // y usa ComServiceClient como lo hace el cliente Delphi: Set_Appserver, ProgramLogin y la llamada.
    public class ComServiceClientTests : IDisposable
    {
        private int puerto;
        private ServiceHost host;
        /// <summary>
        /// Passed by ref to every MIDAS call here; no test inspects what comes back in it.
        /// </summary>
        private object ownerData = null;

        public ComServiceClientTests()
        {
            // The user table is static, so this entry also serves every later test and every
            // reopened host.
            ServidorAplicaciones.Usuarios["ana"] = "secreto";
            // Port 0 lets the OS pick a free loopback port; the listener is stopped first so that
            // Abrir can bind the same number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = ServidorAplicaciones.Abrir(puerto, "KNmHdncm");
        }

        public void Dispose()
        {
            // Abort tears the host down at once, without waiting for the client sessions still
            // open.
            host.Abort();
        }

        private ComServiceClient Nuevo()
        {
            ComServiceClient cliente = new ComServiceClient();
            cliente.Set_Appserver("localhost:" + puerto, "KNmHdncm");
            return cliente;
        }

        private ComServiceClient Conecta()
        {
            ComServiceClient cliente = Nuevo();
            object datos;
            string error;
            // A refused login fails the test here, not later as a puzzling "Sesión no iniciada"
            // fault.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            return cliente;
        }

        private ComServiceClient ConFilas(string proveedor, params object[][] filas)
        {
            ComServiceClient cliente = Conecta();
            int errores;
            // Each row becomes one element of the delta; the server appends every element that is
            // an object[] and creates the provider if it is absent.
            cliente.AS_ApplyUpdates(proveedor, filas.Cast<object>().ToArray(), -1, out errores, ref ownerData);
            return cliente;
        }

        private object[] Lee(ComServiceClient cliente, string proveedor, ref object parametros)
        {
            int registros;
            object[] filas = (object[])cliente.AS_GetRecords(proveedor, -1, out registros, 0, null, ref parametros, ref ownerData);
            // RecsOut must match the number of rows actually returned; Count -1 asks for all of
            // them.
            Assert.Equal(filas.Length, registros);
            return filas;
        }

        // El servidor procesa cada llamada y tarda 2 s en responder; el canal del cliente espera 1 s
        private class RespuestaLenta : IDispatchMessageInspector
        {
            /// <summary>
            /// Holds the last segment of each request's SOAP action, so a test can count how many
            /// times an operation reached the server.
            /// </summary>
            public List<string> Recibidas = new List<string>();

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                Recibidas.Add(request.Headers.Action.Split('/').Last());
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                // The operation has already run by now; the delay only holds back its reply, past
                // the client's 1 s timeout.
                Thread.Sleep(2000);
            }
        }

        private RespuestaLenta Lento(ComServiceClient cliente)
        {
            RespuestaLenta lenta = new RespuestaLenta();
            // The host has exactly one channel dispatcher, and the inspector sees every later
            // request to its first endpoint.
            host.ChannelDispatchers.Cast<ChannelDispatcher>().Single().Endpoints[0].DispatchRuntime.MessageInspectors.Add(lenta);
            // Reads the client's private field com by reflection; the shorter timeout applies only
            // to this client's channel.
            object canal = typeof(ComServiceClient).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ((IContextChannel)canal).OperationTimeout = TimeSpan.FromSeconds(1);
            return lenta;
        }

        [Fact]
        public void ProgramLogin_IniciaSesionYDevuelveElErrorDelServidor()
        {
            ComServiceClient cliente = Nuevo();
            object datos;
            string error;
            // A wrong password gives 1 and the server's text, and does not block a later login on
            // the same client.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "otra" }, out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, (object[])datos);
        }

        [Fact]
        public void AS_GetRecords_EnviaParamsYCommandTextVaciosYDevuelveLasFilas()
        {
            ComServiceClient cliente = ConFilas("Registros", new object[] { 1, "uno" }, new object[] { 2, "dos" });
            object parametros = DBNull.Value;
            object[] filas = Lee(cliente, "Registros", ref parametros);
            Assert.Equal(new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, filas);
            // The DBNull params reach the server as {""}, which AS_GetParams then reports, and the
            // ref value comes back as "".
            Assert.Equal("", parametros);
            Assert.Equal(new object[] { "" }, (object[])cliente.AS_GetParams("Registros", ref ownerData));
        }

        [Fact]
        public void AS_ApplyUpdates_DevuelveDBNullSinErroresYLosRechazadosConErrores()
        {
            ComServiceClient cliente = Conecta();
            int errores;
            object delta = new object[] { new object[] { 1, "uno" } };
            // The server returns null when nothing is rejected; the client must turn that into
            // DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("Aplicar", delta, -1, out errores, ref ownerData));
            Assert.Equal(0, errores);
            delta = new object[] { new object[] { 2, "dos" }, "malo" };
            // "malo" is not a row, so it is rejected and returned, while {2, "dos"} is still
            // stored.
            Assert.Equal(new object[] { "malo" }, (object[])cliente.AS_ApplyUpdates("Aplicar", delta, -1, out errores, ref ownerData));
            Assert.Equal(1, errores);

            RespuestaLenta lenta = Lento(cliente);
            Assert.Throws<COMException>(() => cliente.AS_ApplyUpdates("Aplicar", delta, -1, out errores, ref ownerData));
            // Exactly one receipt on the server shows that the client did not resend the update
            // after its timeout.
            Assert.Equal(1, lenta.Recibidas.Count(a => a == "AS_ApplyUpdates"));
        }

        [Fact]
        public void AS_GetProviderNames_DevuelveLosProveedores()
        {
            ComServiceClient cliente = ConFilas("Nombres", new object[] { 1 });
            // The check uses Contains, not equality, because the static table also holds other
            // tests' providers.
            Assert.Contains("Nombres", ((string)cliente.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLosDatosYEnviaDBNullComoVacio()
        {
            ComServiceClient cliente = Conecta();
            Assert.Equal(new object[] { 7, "x" }, (object[])cliente.AS_DataRequest("Datos", new object[] { 7, "x" }));
            // DBNull data also travels as {""}, which the server echoes.
            Assert.Equal(new object[] { "" }, (object[])cliente.AS_DataRequest("Datos", DBNull.Value));
        }

        [Fact]
        public void AS_GetParams_DevuelveLosParamsQueNoSonArregloEnvueltos()
        {
            ComServiceClient cliente = ConFilas("Parametros", new object[] { 1 });
            object parametros = 5;
            Lee(cliente, "Parametros", ref parametros);
            // The server stores the scalar 5 wrapped as {5}.
            Assert.Equal(new object[] { 5 }, (object[])cliente.AS_GetParams("Parametros", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest_DevuelveLaFilaPedida()
        {
            ComServiceClient cliente = ConFilas("Filas", new object[] { 1, "uno" }, new object[] { 2, "dos" });
            // A row is found by comparing its first element with Row[0]; here 2 matches {2,
            // "dos"}.
            Assert.Equal(new object[] { 2, "dos" }, (object[])cliente.AS_RowRequest("Filas", new object[] { 2 }, 0, ref ownerData));
        }

        [Fact]
        public void AS_Execute_EjecutaElComandoYConvierteLaFaltaEnCOMException()
        {
            ComServiceClient cliente = ConFilas("Ejecutar", new object[] { 1, "uno" }, new object[] { 2, "dos" });
            object parametros = new object[] { 1 };
            // DELETE removes every row whose key equals Params[0], here 1.
            cliente.AS_Execute("Ejecutar", "DELETE", ref parametros, ref ownerData);
            parametros = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 2, "dos" } }, Lee(cliente, "Ejecutar", ref parametros));

            parametros = new object[] { 2 };
            COMException e = Assert.Throws<COMException>(() => cliente.AS_Execute("Ejecutar", "TRUNCATE", ref parametros, ref ownerData));
            // The server faults on any command other than DELETE, and its text must become the
            // COMException message.
            Assert.Equal("Comando no soportado: TRUNCATE", e.Message);
        }

        [Fact]
        public void Generic_DevuelveLaRespuestaDelServidor()
        {
            ComServiceClient cliente = Conecta();
            object salida;
            Assert.Equal(0, cliente.Generic(new object[] { "a", 1 }, out salida));
            Assert.Equal(new object[] { "a", 1 }, (object[])salida);
            cliente.Generic(DBNull.Value, out salida);
            Assert.Equal(new object[] { "" }, (object[])salida);
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            Assert.InRange(Conecta().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresaYActualizarSalidas_LleganAlServidor()
        {
            ComServiceClient cliente = Conecta();
            TextWriter consola = Console.Out;
            StringWriter registro = new StringWriter();
            // The host logs with Console.WriteLine in this process, so this redirect captures its
            // lines; finally restores the console even if a call throws.
            Console.SetOut(registro);
            try
            {
                cliente.AsignaEmpresa(new object[] { "EMP01" });
                cliente.ActualizarSalidas("KNM001");
            }
            finally
            {
                Console.SetOut(consola);
            }
            // The log line is user [company] operation argument. It shows ana from the login and
            // EMP01 from AsignaEmpresa, which the session's server instance kept.
            Assert.Contains("ana [EMP01] ActualizarSalidas KNM001", registro.ToString());
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveUnaRutaPorPrograma()
        {
            object rutas;
            Conecta().BuscarPathProgramaArreglo(new object[] { "KNM001", "KNM002" }, "", "U", "ana", out rutas);
            // The server joins its current directory, which it shares with this process, with each
            // name plus ".exe", in order.
            Assert.Equal(new object[] { Path.Combine(Environment.CurrentDirectory, "KNM001.exe"), Path.Combine(Environment.CurrentDirectory, "KNM002.exe") }, (object[])rutas);
        }

        [Fact]
        public void GenerarRMT_DevuelveLaRespuestaDelServidor()
        {
            Assert.Equal(3, Conecta().GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSQL_DevuelveLasFilasOElError()
        {
            ComServiceClient cliente = ConFilas("Consulta", new object[] { 1, "uno" });
            object salida;
            string error;
            // Only "SELECT * FROM name" is understood, in any case; the name picks the provider.
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT * FROM Consulta" }, out salida, out error));
            Assert.Equal(new object[] { new object[] { 1, "uno" } }, (object[])salida);
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "DROP TABLE Consulta" }, out salida, out error));
            Assert.Equal("Sentencia no soportada", error);

            RespuestaLenta lenta = Lento(cliente);
            // As with AS_ApplyUpdates, the timed-out statement must reach the server only once.
            Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT * FROM Consulta" }, out salida, out error));
            Assert.Equal(1, lenta.Recibidas.Count(a => a == "EjecutarSQL"));
        }

        [Fact]
        public void SinLogin_LaFaltaDelServidorEsCOMException()
        {
            ComServiceClient cliente = Nuevo();
            // A session with no login has no user, so every logged operation faults with this
            // text.
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void SesionPerdida_AS_GetRecordsReconectaEIniciaSesionDeNuevo()
        {
            ComServiceClient cliente = ConFilas("Reconectar", new object[] { 1, "uno" });
            // Restarting the host drops the client's session, while the static rows survive; the
            // read only succeeds if the client reconnects and logs in again.
            host.Close();
            host = ServidorAplicaciones.Abrir(puerto, "KNmHdncm");
            object parametros = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 1, "uno" } }, Lee(cliente, "Reconectar", ref parametros));
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            ComServiceClient cliente = Conecta();
            cliente.Dispose();
            // Once the client is disposed, calls must fail as COMException.
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
        }
    }
}
