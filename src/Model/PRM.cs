/*
 * Defines the PRM process movement record and PRM_ADO, which adds and removes movement rows
 * through the base connection conexao. Insert checks the three key fields first, then writes six
 * columns in one parameterised statement, and delete removes a row by PRM_ID. Both rethrow any
 * database error to the caller.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace DeskTAD.Model
{
    class PRM
    {
        public Int32 PRM_ID { get; set; }
        public String EMP_CNPJ { get; set; }
        public Int32 PRC_ID { get; set; }
        public String PRC_NUMERO { get; set; }
        public String PRS_CODIGO { get; set; }
        public DateTime PRM_DATA { get; set; }
        public String ORG_CODIGO { get; set; }
        public String PRM_DESCRICAO { get; set; }
        public String USU_CODIGO { get; set; }
    }

    class PRM_ADO : ConexaoADO
    {
        public PRM_ADO(string servidor, string usuario, string senha) : base(servidor, usuario, senha) { }

        public void insert(PRM mov)
        {
            // EMP_CNPJ and PRC_NUMERO must be non-null, since Equals is called on them. An empty
            // string in either, or a PRC_ID of 0, stops the insert before any connection is
            // opened.
            if (mov.EMP_CNPJ.Equals("") || mov.PRC_ID.Equals(0) || mov.PRC_NUMERO.Equals(""))
            {
                throw new Exception("Campos obrigatórios não informados! (PRM_CLASS)");
            }

            using (conexao)
            {
                StringBuilder query = new StringBuilder();
                query.Append("INSERT INTO TB_PRM_PROCESSO_MOVIMENTO ( ");
                // Only these six columns are written, so PRM_ID and PRM_DATA from the object are
                // not sent.
                query.Append(" EMP_CNPJ, PRC_ID, PRC_NUMERO, PRS_CODIGO, PRM_DESCRICAO, USU_CODIGO ");
                query.Append(") VALUES ( ");
                query.Append(" @EMP_CNPJ, @PRC_ID, @PRC_NUMERO, @PRS_CODIGO, @PRM_DESCRICAO, @USU_CODIGO ");
                query.Append("); ");

                try
                {
                    SqlCommand cmd = new SqlCommand(query.ToString(), conexao);
                    cmd.Parameters.Add("@EMP_CNPJ", SqlDbType.VarChar).Value = mov.EMP_CNPJ;
                    cmd.Parameters.Add("@PRC_ID", SqlDbType.Int).Value = mov.PRC_ID;
                    cmd.Parameters.Add("@PRC_NUMERO", SqlDbType.VarChar).Value = mov.PRC_NUMERO;
                    // The movement code is fixed here, so any PRS_CODIGO set on the object is
                    // ignored.
                    cmd.Parameters.Add("@PRS_CODIGO", SqlDbType.VarChar).Value = "08";
                    // A null description or user code is sent as DBNull, so the column gets SQL
                    // NULL instead of the command failing for a missing parameter value.
                    cmd.Parameters.Add("@PRM_DESCRICAO", SqlDbType.VarChar).Value = (object)mov.PRM_DESCRICAO ?? DBNull.Value;
                    cmd.Parameters.Add("@USU_CODIGO", SqlDbType.VarChar).Value = (object)mov.USU_CODIGO ?? DBNull.Value;
                    conexao.Open();

                    cmd.ExecuteNonQuery();
                }
                catch (Exception erro)
                {
                    throw erro;
                }

            }

        }

        /// <summary>
        /// Deletes without checking the id, so an id with no matching row deletes nothing and
        /// raises no error.
        /// </summary>
        public void excluir(int id)
        {
            using (conexao)
            {
                StringBuilder query = new StringBuilder();

                query.Append("DELETE FROM TB_PRM_PROCESSO_MOVIMENTO WHERE PRM_ID = @PRM_ID ;");

                try
                {
                    SqlCommand cmd = new SqlCommand(query.ToString(), conexao);
                    cmd.Parameters.Add("@PRM_ID", SqlDbType.Int).Value = id;
                    conexao.Open();

                    cmd.ExecuteNonQuery();


                }
                catch (Exception erro)
                {
                    throw erro;
                }
            }
        }
    }
}
