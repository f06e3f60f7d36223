// A plain stand-in for the payroll app server, not the real server. It hosts one service that
// implements the library's IKNmRelruWCF over net.tcp, keeps its data in one in-memory SQLite
// database, and computes every answer from what it is sent. A data packet is a byte[] of UTF-8
// text: a line of column names, then a line a row, values separated by tabs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using KNmRelruBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]));
            Console.WriteLine("AppServer listening on " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(AppService));
            host.AddServiceEndpoint(typeof(IKNmRelruWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmRelruWCF");
            host.Open();
            return host;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppService : IKNmRelruWCF
    {
        private static readonly SqliteConnection db = Open();
        private string user;
        private object company;

        private static SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            return connection;
        }

        /// <summary>Prints the call, and refuses it on a session that has not logged in.</summary>
        private void Check(string call, params object[] args)
        {
            Console.WriteLine(call + "(" + string.Join(", ", args) + ")");
            if (user == null)
                throw new FaultException(call + ": no hay sesión iniciada, llame antes a ProgramLogin");
        }

        private static SqliteCommand Command(string sql, IEnumerable<object> values)
        {
            SqliteCommand command = new SqliteCommand(sql, db);
            int i = 1;
            foreach (object value in values ?? new object[0])
                command.Parameters.AddWithValue("@p" + i++, value);
            return command;
        }

        private static string Table(string provider)
        {
            return "\"" + provider.Replace("\"", "\"\"") + "\"";
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string[][] Rows(object packet)
        {
            return Encoding.UTF8.GetString((byte[])packet).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t')).ToArray();
        }

        /// <summary>At most count rows (-1: all) whose first value is key (null: any) as a packet.</summary>
        private static byte[] Packet(SqliteCommand command, int count, string key, out int rows)
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                StringBuilder text = new StringBuilder(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
                rows = 0;
                while ((count < 0 || rows < count) && reader.Read())
                {
                    if (key != null && Text(reader.GetValue(0)) != key)
                        continue;
                    text.Append('\n').Append(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => Text(reader.GetValue(i)))));
                    rows++;
                }
                return Encoding.UTF8.GetBytes(text.ToString());
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Console.WriteLine("ProgramLogin(" + (pDataIN == null || pDataIN.Length == 0 ? "" : pDataIN[0]) + ")");
            string name = pDataIN != null && pDataIN.Length > 0 ? pDataIN[0] as string : null;
            string password = pDataIN != null && pDataIN.Length > 1 ? pDataIN[1] as string : null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            {
                pDataOUT = null;
                pStError = "Usuario y clave son obligatorios";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { name, Guid.NewGuid().ToString() };
            pStError = "";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            Check("AS_GetProviderNames");
            lock (db)
                using (SqliteCommand command = Command("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    List<string> names = new List<string>();
                    while (reader.Read())
                        names.Add(reader.GetString(0));
                    return string.Join("\n", names);
                }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Check("AS_GetRecords", ProviderName, Count, CommandText);
            lock (db)
                using (SqliteCommand command = Command(CommandText != "" ? CommandText : "SELECT * FROM " + Table(ProviderName), Params))
                    return Packet(command, Count, null, out RecsOut);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Check("AS_ApplyUpdates", ProviderName);
            string[][] rows = Rows(Delta);
            string sql = "INSERT INTO " + Table(ProviderName) + " (" + string.Join(", ", rows[0].Select(Table)) + ") VALUES ("
                + string.Join(", ", rows[0].Select((column, i) => "@p" + (i + 1))) + ")";
            List<string> errors = new List<string>();
            lock (db)
                foreach (string[] row in rows.Skip(1))
                    try
                    {
                        using (SqliteCommand command = Command(sql, row))
                            command.ExecuteNonQuery();
                    }
                    catch (SqliteException ex)
                    {
                        errors.Add(ex.Message);
                    }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : string.Join("\n", errors);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Check("AS_GetParams", ProviderName);
            int rows;
            lock (db)
                using (SqliteCommand command = Command("SELECT * FROM " + Table(ProviderName), null))
                    return Encoding.UTF8.GetString(Packet(command, 0, null, out rows));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Check("AS_RowRequest", ProviderName, RequestType);
            int rows;
            lock (db)
                using (SqliteCommand command = Command("SELECT * FROM " + Table(ProviderName), null))
                    return Packet(command, -1, Rows(Row)[1][0], out rows);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Check("AS_DataRequest", ProviderName);
            return string.Join("\t", Data.Select(Text));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Check("AS_Execute", ProviderName, CommandText);
            lock (db)
                using (SqliteCommand command = Command(CommandText, Params as object[] ?? new[] { Params }))
                    command.ExecuteNonQuery();
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Check("Generic", pDataIN);
            pDataOUT = new[] { company }.Concat(pDataIN).ToArray();
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Check("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Check("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Check("BuscarPathProgramaArreglo", pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(program => (object)(program + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Check("GenerarRMT");
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Check("AsignaEmpresa", pDataIN[0]);
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Check("EjecutarSQL", pDataIN[0]);
            pStError = "";
            try
            {
                lock (db)
                    using (SqliteCommand command = Command((string)pDataIN[0], pDataIN.Skip(1)))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        pDataOUT = reader.Read()
                            ? Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray()
                            : new object[] { reader.RecordsAffected };
                        return 0;
                    }
            }
            catch (SqliteException ex)
            {
                pDataOUT = null;
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
