using System;
using System.Data.SqlClient;

namespace DeskTAD.Model
{
    /// <summary>
    /// Base of the *_ADO classes: conexao reaches the main database (cases, movements, document
    /// types) and conexaoImagem the image database (attachments, pending documents).
    /// </summary>
    class ConexaoADO
    {
        protected SqlConnection conexao;
        protected SqlConnection conexaoImagem;

        public ConexaoADO(string servidor, string usuario, string senha)
        {
            conexao = new SqlConnection(StringConexao(servidor, "DESKTAD", usuario, senha));
            conexaoImagem = new SqlConnection(StringConexao(servidor, "DESKTAD_IMAGEM", usuario, senha));
        }

        private static String StringConexao(string servidor, string banco, string usuario, string senha)
        {
            SqlConnectionStringBuilder dados = new SqlConnectionStringBuilder();
            dados.DataSource = servidor;
            dados.InitialCatalog = banco;
            dados.UserID = usuario;
            dados.Password = senha;
            return dados.ConnectionString;
        }
    }
}
