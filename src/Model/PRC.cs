/*
 * Defines the PRC process record and PRC_ADO, which lists the processes of one company through the
 * base connection conexao, optionally narrowed to one process number. The SQL text and the
 * parameter set are both driven by one flag, and each row becomes a PRC.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace DeskTAD.Model
{
    class PRC
    {
        public String EMP_CNPJ { get; set; }
        public String PRC_NUMERO { get; set; }
        public Int32 PRC_ID { get; set; }
    }

    class PRC_ADO : ConexaoADO
    {
        public PRC_ADO(string servidor, string usuario, string senha) : base(servidor, usuario, senha) { }

        public List<PRC> selProcesso(PRC processo)
        {
            List<PRC> processos = new List<PRC>();
            using (conexao)
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT * FROM TB_PRC_PROCESSO where EMP_CNPJ = @emp_cnpj ");
                // Only an exact empty string skips the number filter. A null PRC_NUMERO still adds
                // it, and String.Format below turns null into an empty string, so the query then
                // matches rows whose number is empty.
                bool filtraNumero = processo.PRC_NUMERO != "";
                if (filtraNumero)
                {
                    query.Append(" AND PRC_NUMERO = @prc_numero; ");
                }

                SqlCommand cmd = new SqlCommand(query.ToString(), conexao);
                cmd.Parameters.Add("@emp_cnpj", SqlDbType.VarChar).Value = String.Format("{0}", processo.EMP_CNPJ);
                if (filtraNumero)
                {
                    cmd.Parameters.Add("@prc_numero", SqlDbType.VarChar).Value = String.Format("{0}", processo.PRC_NUMERO);
                }

                conexao.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        PRC novo = new PRC();
                        novo.EMP_CNPJ = rdr["EMP_CNPJ"].ToString();
                        novo.PRC_NUMERO = rdr["PRC_NUMERO"].ToString();
                        novo.PRC_ID = Int32.Parse(rdr["PRC_ID"].ToString());

                        processos.Add(novo);
                    }
                }
            }
            // When nothing matches, an empty list is returned, not null.
            return processos;
        }
    }
}
