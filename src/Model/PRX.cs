/*
 * Defines the PRX attachment record and PRX_ADO, which inserts one attachment with its bytes into
 * the process attachments table through the base image connection conexaoImagem. Required fields
 * are checked before the connection is opened, and database errors are rethrown to the caller.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace DeskTAD.Model
{
    class PRX
    {
        public Int32 PRD_ID { get; set; }
        public String EMP_CNPJ { get; set; }
        public String PRC_NUMERO { get; set; }
        public String TPD_CODIGO { get; set; }
        public String PRD_DESCRICAO { get; set; }
        public String USU_CODIGO { get; set; }
        public DateTime PRD_DATA { get; set; }
        public byte[] PRX_ANEXO { get; set; }

    }

    class PRX_ADO : ConexaoADO
    {
        public PRX_ADO(string servidor, string usuario, string senha) : base(servidor, usuario, senha) { }

        public void insert(PRX doc)
        {
            // Company, process number and document type must be non-null and non-empty; an empty
            // one throws before any database work.
            if (doc.EMP_CNPJ.Equals("") || doc.PRC_NUMERO.Equals("") || doc.TPD_CODIGO.Equals(""))
            {
                throw new Exception("Campos obrigatórios não informados!");
            }

            using (conexaoImagem)
            {
                StringBuilder query = new StringBuilder();
                query.Append("INSERT INTO TB_PRX_PROCESSO_ANEXOS ( ");
                // PRD_ID and PRD_DATA are not among the inserted columns.
                query.Append(" EMP_CNPJ, PRC_NUMERO, TPD_CODIGO, PRX_DESCRICAO, USU_CODIGO, PRX_ANEXO ");
                query.Append(") VALUES ( ");
                query.Append(" @EMP_CNPJ, @PRC_NUMERO, @TPD_CODIGO, @PRX_DESCRICAO, @USU_CODIGO, @PRX_ANEXO ");
                query.Append("); ");

                try
                {
                    SqlCommand cmd = new SqlCommand(query.ToString(), conexaoImagem);
                    cmd.Parameters.Add("@EMP_CNPJ", SqlDbType.VarChar).Value = doc.EMP_CNPJ;
                    cmd.Parameters.Add("@PRC_NUMERO", SqlDbType.VarChar).Value = doc.PRC_NUMERO;
                    cmd.Parameters.Add("@TPD_CODIGO", SqlDbType.VarChar).Value = doc.TPD_CODIGO;
                    // The object's PRD_DESCRICAO fills the PRX_DESCRICAO column. Unlike in
                    // PRM_ADO, the description, user and attachment are passed without DBNull
                    // mapping, so they are expected to be set.
                    cmd.Parameters.Add("@PRX_DESCRICAO", SqlDbType.VarChar).Value = doc.PRD_DESCRICAO;
                    cmd.Parameters.Add("@USU_CODIGO", SqlDbType.VarChar).Value = doc.USU_CODIGO;
                    cmd.Parameters.Add("@PRX_ANEXO", SqlDbType.Binary).Value = doc.PRX_ANEXO;
                    conexaoImagem.Open();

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
