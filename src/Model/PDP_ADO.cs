/*
 * Reads and deletes rows of the pending-documents table through the image connection
 * conexaoImagem, held by the ConexaoADO base class that the constructor fills from server, user
 * and password. The query method builds its SQL by appending an optional PDP_ID condition, adds
 * the matching parameter under the same flag, and maps each row to a PDP that includes its
 * document bytes. The delete method refuses id 0 before touching the database and rethrows any
 * database error to its caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace DeskTAD.Model
{
    class PDP_ADO : ConexaoADO
    {
        public PDP_ADO(string servidor, string usuario, string senha) : base(servidor, usuario, senha) { }

        /// <summary>
        /// Returns the pending documents for the given company tax number, narrowed to one PDP_ID
        /// when one is set. Returns an empty list when nothing matches.
        /// </summary>
        public List<PDP> selProcesso(PDP anexo)
        {
            List<PDP> retorno = new List<PDP>();
            using (conexaoImagem)
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT * FROM TB_PDP_PROCESSO_DOCUMENTOS_PENDENTES where EMP_CNPJ = @emp_cnpj ");

                // One flag drives both the SQL text and the parameter list, so they stay in step.
                // For example, PDP_ID 0 sends only @emp_cnpj and returns every pending document of
                // that company, while PDP_ID 7 also adds @pdp_id = 7.
                bool filtraId = !anexo.PDP_ID.Equals(0);
                if (filtraId)
                {
                    query.Append(" AND PDP_ID = @pdp_id; ");
                }


                SqlCommand cmd = new SqlCommand(query.ToString(), conexaoImagem);
                // String.Format turns a null EMP_CNPJ into an empty string, so the parameter
                // always has a value.
                cmd.Parameters.Add("@emp_cnpj", SqlDbType.VarChar).Value = String.Format("{0}", anexo.EMP_CNPJ);
                if (filtraId)
                {
                    cmd.Parameters.Add("@pdp_id", SqlDbType.Int).Value = anexo.PDP_ID;
                }

                conexaoImagem.Open();

                SqlDataReader rdr = cmd.ExecuteReader();

                if(rdr.HasRows)
                {
                    while(rdr.Read())
                    {
                        PDP novo = new PDP();

                        novo.EMP_CNPJ = rdr["EMP_CNPJ"].ToString();
                        novo.PRC_NUMERO = rdr["PRC_NUMERO"].ToString();
                        novo.PDP_ID = Int32.Parse(rdr["PDP_ID"].ToString());
                        novo.PDP_DESCRICAO = rdr["PDP_DESCRICAO"].ToString();
                        // The column value is cast straight to a byte array, so the column is
                        // expected to hold binary data on every row.
                        novo.PDP_DOCUMENTO = (byte[])rdr["PDP_DOCUMENTO"];

                        retorno.Add(novo);
                    }
                }
            }
            return retorno;
        }
        /// <summary>
        /// Removes one pending document by id; an id that is not set (0) is refused. Any other id
        /// with no row affects nothing and raises no error here.
        /// </summary>
        public void delete(int doc)
        {
            if (doc.Equals(0))
            {
                throw new Exception("Campos obrigatórios não informados!");
            }

            using (conexaoImagem)
            {
                StringBuilder query = new StringBuilder();
                query.Append("DELETE FROM TB_PDP_PROCESSO_DOCUMENTOS_PENDENTES WHERE PDP_ID = @PDP_ID; ");

                try
                {
                    SqlCommand cmd = new SqlCommand(query.ToString(), conexaoImagem);
                    cmd.Parameters.Add("@PDP_ID", SqlDbType.Int).Value = doc;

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
