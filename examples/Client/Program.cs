// Ejemplo: la parte del cliente Delphi (COM) contra el servidor de aplicaciones.
// mono Client.exe localhost:8733 KNmHdncm ana secreto
using AppGateway;
using System;

namespace Client
{
    class Program
    {
        static void Main(string[] args)
        {
            // Leaving the block disposes the client and closes its channel, so any later call
            // would fail.
            using (ComServiceClient cliente = new ComServiceClient())
            {
                // args[0] is host:port and args[1] the service name.
                cliente.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // A non-zero result means the login was refused, and error then holds the server's
                // text.
                if (cliente.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) != 0)
                {
                    Console.WriteLine("Login: " + error);
                    return;
                }

                // Each row is a {key, name} pair, and the key is what row lookups and deletes
                // match on.
                object delta = new object[] { new object[] { 1, "Bogotá" }, new object[] { 2, "Medellín" } };
                object ownerData = null;
                int errores;
                cliente.AS_ApplyUpdates("Ciudades", delta, -1, out errores, ref ownerData);

                object parametros = DBNull.Value;
                int registros;
                // Count -1 asks for every row; each element of the result is one row.
                object[] filas = (object[])cliente.AS_GetRecords("Ciudades", -1, out registros, 0, null, ref parametros, ref ownerData);
                foreach (object[] fila in filas)
                {
                    Console.WriteLine("{0}\t{1}", fila[0], fila[1]);
                }
                Console.WriteLine("Proveedores: " + cliente.AS_GetProviderNames());
                Console.WriteLine("Fecha del servidor: " + cliente.BuscarFechaServidor());
            }
        }
    }
}
