using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DeskTAD.Model;
using Xunit;

namespace DeskTAD.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/sqlserver.py) on a free loopback port with a new data
    /// folder for the tests, and stops it after them.
    /// </summary>
    public class Banco : IDisposable
    {
        public const string Usuario = "desktad", Senha = "senha-de-teste";
        public readonly string Servidor;
        private readonly Process processo;

        public Banco()
        {
            // Port 0 lets the OS pick a free loopback port. The listener is stopped right away so
            // the script can bind that number.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "sqlserver.py");
            string pasta = Path.Combine(Path.GetTempPath(), "desktad-" + Guid.NewGuid());
            // The script and folder paths are quoted because they may contain spaces.
            processo = Process.Start(new ProcessStartInfo("python3", String.Format("\"{0}\" {1} {2} {3} \"{4}\"", script, porta, Usuario, Senha, pasta))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script writes its first line, so the constructor returns only after
            // that point.
            processo.StandardOutput.ReadLine();
            // SqlClient reads "host,port" in the data source as a TCP port.
            Servidor = "127.0.0.1," + porta;
        }

        /// <summary>
        /// Runs SQL on the main or the image database through ConexaoADO's own connections, with
        /// parameters given as name, value pairs, and returns the first row's values (null if none).
        /// </summary>
        public object[] Linha(bool imagem, string sql, params object[] parametros)
        {
            return new Consulta(Servidor).Linha(imagem, sql, parametros);
        }

        public int NovoProcesso(string cnpj, string numero)
        {
            Linha(false, "INSERT INTO TB_PRC_PROCESSO (EMP_CNPJ, PRC_NUMERO) VALUES (@cnpj, @numero)", "@cnpj", cnpj, "@numero", numero);
            return (int)Linha(false, "SELECT MAX(PRC_ID) FROM TB_PRC_PROCESSO")[0];
        }

        public int NovoPendente(string cnpj, string numero, string descricao, byte[] documento)
        {
            Linha(true, "INSERT INTO TB_PDP_PROCESSO_DOCUMENTOS_PENDENTES (EMP_CNPJ, PRC_NUMERO, PDP_DESCRICAO, PDP_DOCUMENTO) VALUES (@cnpj, @numero, @descricao, @documento)",
                "@cnpj", cnpj, "@numero", numero, "@descricao", descricao, "@documento", documento);
            return (int)Linha(true, "SELECT MAX(PDP_ID) FROM TB_PDP_PROCESSO_DOCUMENTOS_PENDENTES")[0];
        }

        public void NovoTipo(string codigo, string descricao)
        {
            Linha(false, "INSERT INTO TB_TPD_TIPO_DOCUMENTO (TPD_CODIGO, TPD_DESCRICAO) VALUES (@codigo, @descricao)", "@codigo", codigo, "@descricao", descricao);
        }

        public void Dispose()
        {
            processo.Kill();
            processo.WaitForExit();
        }

        /// <summary>
        /// Derives from ConexaoADO only to reach its protected connections. A new one is built for
        /// each call, so a disposed connection is never reused.
        /// </summary>
        private class Consulta : ConexaoADO
        {
            public Consulta(string servidor) : base(servidor, Usuario, Senha) { }

            public object[] Linha(bool imagem, string sql, object[] parametros)
            {
                // Only the chosen connection is opened and disposed; the other is never opened.
                SqlConnection conexaoUsada = imagem ? conexaoImagem : conexao;
                using (conexaoUsada)
                {
                    SqlCommand cmd = new SqlCommand(sql, conexaoUsada);
                    // Arguments come as pairs, so ("@cnpj", "111") adds one parameter. An odd
                    // count throws at parametros[i + 1].
                    for (int i = 0; i < parametros.Length; i += 2)
                    {
                        object valor = parametros[i + 1];
                        // The SQL type follows the runtime type: int maps to Int, byte[] to
                        // VarBinary, and anything else to VarChar. A boxed id read back from a row
                        // maps to Int.
                        SqlDbType tipo = valor is int ? SqlDbType.Int : valor is byte[] ? SqlDbType.VarBinary : SqlDbType.VarChar;
                        cmd.Parameters.Add((string)parametros[i], tipo).Value = valor;
                    }
                    conexaoUsada.Open();
                    SqlDataReader rdr = cmd.ExecuteReader();
                    // Statements that return no rows, such as INSERT and DELETE, give null here.
                    if (!rdr.Read())
                    {
                        return null;
                    }
                    object[] valores = new object[rdr.FieldCount];
                    rdr.GetValues(valores);
                    return valores;
                }
            }
        }
    }

    [CollectionDefinition("Banco")]
    public class ColecaoBanco : ICollectionFixture<Banco> { }
}
