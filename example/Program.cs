// Does the payroll client's part through COM: creates KNmRelru, connects, logs in, writes two
// rows and reads them back. Run: mono example/bin/Debug/net48/Example.exe HOST PORT USER PASSWORD
using System;
using System.Text;
using KNmRelruBD;

public static class Example
{
    public static void Main(string[] args)
    {
        KNmRelru server = new KNmRelru();
        server.Set_Appserver(args[0], args[1]);
        object data;
        string error;
        if (server.ProgramLogin(new object[] { args[2], args[3] }, out data, out error) == 1)
        {
            Console.WriteLine("Login refused: " + error);
            return;
        }
        server.EjecutarSQL(new object[] { "DROP TABLE IF EXISTS empleados; CREATE TABLE empleados (codigo INTEGER, nombre TEXT)" }, out data, out error);
        int errors;
        object owner = null;
        server.AS_ApplyUpdates("empleados", Encoding.UTF8.GetBytes("codigo\tnombre\n1\tAna Pérez\n2\tLuis Soto"), 0, out errors, ref owner);
        Console.WriteLine("Providers: " + server.AS_GetProviderNames());
        int rows;
        object parameters = DBNull.Value;
        byte[] packet = (byte[])server.AS_GetRecords("empleados", -1, out rows, 0, null, ref parameters, ref owner);
        Console.WriteLine(rows + " rows:\n" + Encoding.UTF8.GetString(packet));
        Console.WriteLine("Server date: " + server.BuscarFechaServidor());
        server.Dispose();
    }
}
